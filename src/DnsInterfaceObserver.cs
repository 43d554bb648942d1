/*
 * Captures DNS traffic through the Npcap packet driver and works out which local adapter carried
 * each Windows DNS query's request and reply. Start requires Npcap to be running and its registry
 * AdminOnly value to be 0, loads Packet.dll once per process, records the local unicast addresses
 * of every active adapter, and opens up to 16 of them with a compiled filter. Finish drains each
 * open adapter once, discards everything if any adapter failed or dropped packets, and keeps only
 * packets whose client address is local. Match then pairs those packets with the answers by host
 * slot, exact query spelling and time. Dispose closes the capture handles.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;

namespace GuardDesk
{
    internal sealed class DnsInterfaceObserver : IDisposable
    {
        /// <summary>
        /// Size of both the driver buffer and the user buffer that Drain reads into; Drain also
        /// rejects a read that comes within 192 bytes of it.
        /// </summary>
        const int BufferBytes = 32768;
        /// <summary>
        /// Capture headers stamp packets as seconds since this Unix epoch plus microseconds.
        /// </summary>
        static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        /// <summary>
        /// Adapters whose Configure succeeded; this object owns their handles until Dispose.
        /// </summary>
        readonly List<Device> devices = new List<Device>();
        /// <summary>
        /// Addresses of every active non-loopback adapter, including adapters that are never
        /// opened; the zone suffix is cut, so "fe80::1%12" is stored as "fe80::1".
        /// </summary>
        readonly HashSet<string> local = new HashSet<string>();
        /// <summary>
        /// Default reason given to each host that gets no attribution; Start and Finish replace it
        /// as capture state changes.
        /// </summary>
        string reason = "本机无可读取的限定范围 Npcap 网卡观测";
        /// <summary>
        /// Resolved once; a null value means no usable Npcap DLL was found, and Start then returns
        /// an observer with no devices.
        /// </summary>
        static readonly Lazy<PacketApi> Native = new Lazy<PacketApi>(PacketApi.Load);

        [DllImport("kernel32.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
        static extern IntPtr LoadLibraryExW(string name, IntPtr reserved, uint flags);
        [DllImport("kernel32.dll", ExactSpelling = true, CharSet = CharSet.Ansi)]
        static extern IntPtr GetProcAddress(IntPtr lib, string name);
        [DllImport("kernel32.dll")] static extern bool FreeLibrary(IntPtr lib);
        [DllImport("kernel32.dll")] static extern void GetSystemTimePreciseAsFileTime(out long time);

        /// <summary>
        /// Managed signatures for Packet.dll exports; a byte result of 0 signals failure.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        delegate IntPtr OpenAdapter([MarshalAs(UnmanagedType.LPStr)] string name);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate void Release(IntPtr ptr);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate IntPtr Allocate();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate byte AttachFilter(IntPtr a, ref Filter filter);
        /// <summary>
        /// Instruction count plus a pointer to the instruction array, passed by reference to
        /// SetBpf.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] struct Filter { internal uint Count; internal IntPtr Instructions; }
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate byte NumberOption(IntPtr a, int value);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate void InitPacket(IntPtr packet, IntPtr bytes, uint size);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate byte ReceivePacket(IntPtr a, IntPtr packet, byte synchronous);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate byte GetTypeOfAdapter(IntPtr a, IntPtr info);

        /// <summary>
        /// Uses the precise system clock when kernel32 exports it and otherwise falls back to
        /// DateTime.UtcNow.
        /// </summary>
        internal static DateTime UtcNow()
        {
            try { GetSystemTimePreciseAsFileTime(out long time); return DateTime.FromFileTimeUtc(time); }
            catch (EntryPointNotFoundException) { return DateTime.UtcNow; }
        }

        /// <summary>
        /// These exception types mean capture is unavailable rather than a fault. Anything else,
        /// including OperationCanceledException from the token, propagates.
        /// </summary>
        static bool Recoverable(Exception ex)
        {
            return ex is NetworkInformationException || ex is IOException || ex is UnauthorizedAccessException
                || ex is SecurityException || ex is Win32Exception || ex is NotSupportedException
                || ex is DllNotFoundException || ex is BadImageFormatException
                || ex is EntryPointNotFoundException;
        }

        /// <summary>
        /// Always returns an observer unless an exception that is not recoverable occurs. A missing
        /// AdminOnly value, a non-integer value or a nonzero value yields an observer with no
        /// devices and the default reason.
        /// </summary>
        internal static DnsInterfaceObserver Start(CancellationToken token)
        {
            var result = new DnsInterfaceObserver();
            try
            {
                token.ThrowIfCancellationRequested();
                var mode = Microsoft.Win32.Registry.GetValue(
                    @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\npcap\Parameters",
                    "AdminOnly", null);
                if (!(mode is int) || (int)mode != 0 || LocalAudit.ServiceState("npcap") != "运行中"
                    || Native.Value == null)
                    return result;
                foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    token.ThrowIfCancellationRequested();
                    if (nic.OperationalStatus != OperationalStatus.Up
                        || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    try
                    {
                        var addresses = nic.GetIPProperties().UnicastAddresses;
                        if (addresses.Count == 0) continue;
                        foreach (var address in addresses)
                            result.local.Add(address.Address.ToString().Split('%')[0]);
                        // Devices are capped at 16, but address collection continues for later
                        // adapters. The device path uses the braced GUID form.
                        if (!Guid.TryParse(nic.Id, out Guid id) || result.devices.Count >= 16) continue;
                        IntPtr handle = Native.Value.Open("\\Device\\NPF_" + id.ToString("B"));
                        // A null handle or a handle of -1 means the adapter could not be opened.
                        if (handle == IntPtr.Zero || handle == new IntPtr(-1)) continue;
                        var device = new Device(Native.Value, handle, nic);
                        // A device that returns false or throws in Configure is closed here, so a
                        // half-configured handle is never kept.
                        bool configured = false;
                        try { configured = device.Configure(); }
                        finally { if (!configured) device.Dispose(); }
                        if (configured) result.devices.Add(device);
                    }
                    catch (Exception ex)
                    {
                        // One unreadable adapter may not erase others' already-opened capture handles.
                        if (!Recoverable(ex)) throw;
                    }
                }
                // Once at least one adapter is capturing, the reason shifts from "no capture" to
                // "no attributable reply".
                if (result.devices.Count != 0)
                    result.reason = "Npcap 可观测网卡中未取得可归属本次查询的应答";
                return result;
            }
            catch (Exception ex)
            {
                // Every handle opened so far is closed before the exception is rethrown or
                // swallowed. The returned observer keeps its collected addresses but has no
                // devices.
                result.Dispose();
                if (!Recoverable(ex)) throw;
                return result;
            }
        }

        /// <summary>
        /// Drains each device once and combines the results.
        /// </summary>
        internal DnsInterfaceObservation[] Finish(FakeIpAnswer[] answers, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            var packets = new List<DnsCaptureFilter.Packet>();
            bool complete = true;
            foreach (var device in devices)
            {
                token.ThrowIfCancellationRequested();
                // The & in &= does not short-circuit, so every device is still drained after one
                // reports an incomplete window.
                try { complete &= device.Drain(packets); }
                catch (Exception ex)
                {
                    if (!Recoverable(ex)) throw;
                    complete = false;
                }
            }
            // A partial view cannot prove that only one adapter saw the exchange, so all packets
            // are dropped and every host gets this reason.
            if (!complete) { packets.Clear(); reason = "Npcap 应答观察窗口不完整，无法唯一归属网卡"; }
            // Match runs even with no packets, so each host still receives a specific reason.
            return Match(packets.Where(p => local.Contains(p.Client)).ToList(), answers, reason);
        }

        /// <summary>
        /// Produces one observation per DnsCaptureFilter.Hosts slot, with answers aligned by index.
        /// A slot that is skipped by continue without a new reason keeps the unavailable text; this
        /// happens on a spelling mismatch, bad timestamps or no paired reply.
        /// </summary>
        internal static DnsInterfaceObservation[] Match(List<DnsCaptureFilter.Packet> packets,
            FakeIpAnswer[] answers, string unavailable)
        {
            var result = new DnsInterfaceObservation[DnsCaptureFilter.Hosts.Length];
            for (int i = 0; i < result.Length; i++)
            {
                var observed = result[i] = new DnsInterfaceObservation { Source = "Npcap", Reason = unavailable };
                FakeIpAnswer answer = answers != null && i < answers.Length ? answers[i] : null;
                if (answer == null) { observed.Reason = "本次 Windows DNS 查询未返回记录"; continue; }
                if (answer.Code != 0)
                {
                    // Code 1460 is reported as a timeout; any other nonzero code is shown with its
                    // number.
                    observed.Reason = answer.Code == 1460 ? "本次 Windows DNS 查询超时"
                        : "本次 Windows DNS 查询未成功（" + answer.Code + "）";
                    continue;
                }
                // Only protocol 1 proceeds to packet matching; the other values explain why UDP
                // capture does not apply.
                if (answer.Protocol != 1)
                {
                    observed.Reason = answer.Protocol == 2 ? "本次响应使用 TCP DNS，UDP 网卡观测不适用"
                        : answer.Protocol == 3 ? "本次响应使用 DoH，UDP 网卡观测不适用"
                        : answer.Protocol == 4 ? "本次响应使用 DoT，UDP 网卡观测不适用"
                        : answer.Protocol == 5 ? "Windows 返回本地应答，本次没有线路包"
                        : "Windows 没有报告本次响应协议";
                    continue;
                }
                // The answer's spelling must equal the host name ignoring case. Packets must then
                // carry that exact spelling, so the letter case ties packets to this one query.
                if (string.IsNullOrEmpty(answer.QuerySpelling)
                    || !string.Equals(answer.QuerySpelling, DnsCaptureFilter.Hosts[i], StringComparison.OrdinalIgnoreCase))
                    continue;
                // A missing start time or a finish earlier than the start makes the time window
                // meaningless, so the slot is skipped.
                if (answer.QueryStartedUtc == default(DateTime)
                    || answer.QueryFinishedUtc < answer.QueryStartedUtc) continue;
                // The window is widened by 20000 ticks, or 2 ms, on each side. A query running
                // from T to T+15 ms accepts packets from T−2 ms to T+17 ms.
                var found = packets.Where(p => p.Host == i && p.Spelling == answer.QuerySpelling
                    && p.Time.Ticks >= answer.QueryStartedUtc.Ticks - 20000L
                    && p.Time.Ticks <= answer.QueryFinishedUtc.Ticks + 20000L).ToList();
                // A reply counts only if a request at the same time or earlier matches it on
                // interface, transaction id, port, client and server.
                var replies = found.Where(r => r.Reply
                    && found.Any(q => !q.Reply && q.Time <= r.Time && q.Index == r.Index && q.Id == r.Id
                        && q.Port == r.Port && q.Client == r.Client && q.Server == r.Server)).ToList();
                if (replies.Count == 0) continue;
                // Multiple matching identities or both endpoint families are not a best-effort pick.
                if (found.Any(r => r.Id != replies[0].Id || r.Port != replies[0].Port
                    || r.Client != replies[0].Client || r.Server != replies[0].Server
                    || r.Index != replies[0].Index))
                {
                    observed.Reason = "本次采样存在多个匹配的 DNS 事务或接收接口";
                    continue;
                }
                // With one consistent identity, the first reply supplies the interface index, name
                // and tunnel flag.
                var packet = replies[0];
                observed.Index = packet.Index; observed.Name = packet.Name; observed.Tunnel = packet.Tunnel;
                observed.Reason = "同一网卡实见本次随机大小写的 DNS 请求和应答，双方地址、端口和线路事务号均匹配";
            }
            return result;
        }

        /// <summary>
        /// Clearing the list means a second Dispose does not close any handle again.
        /// </summary>
        public void Dispose() { foreach (var device in devices) device.Dispose(); devices.Clear(); }

        /// <summary>
        /// Delegates into the loaded Packet.dll; the library stays loaded after success because
        /// these delegates point into it.
        /// </summary>
        sealed class PacketApi
        {
            internal OpenAdapter Open;
            internal Release Close, Free;
            internal Allocate Allocate;
            internal NumberOption Buffer, Timeout, MinCopy, TimestampMode;
            internal GetTypeOfAdapter NetType, Stats;
            internal AttachFilter SetFilter;
            internal InitPacket Init;
            internal ReceivePacket Receive;

            /// <summary>
            /// Export names are the given name prefixed with "Packet". A missing export throws so
            /// that Load can move on to the next candidate.
            /// </summary>
            static T Entry<T>(IntPtr lib, string name) where T : class
            {
                IntPtr address = GetProcAddress(lib, "Packet" + name);
                if (address == IntPtr.Zero) throw new EntryPointNotFoundException();
                return Marshal.GetDelegateForFunctionPointer(address, typeof(T)) as T;
            }

            /// <summary>
            /// Accepts a candidate only if it exists and its version info names the product Npcap.
            /// It returns the first DLL that exports every required entry point, or null.
            /// </summary>
            internal static PacketApi Load()
            {
                foreach (var candidate in new[] {
                    Path.Combine(Environment.SystemDirectory, "Npcap", "Packet.dll"),
                    Path.Combine(Environment.SystemDirectory, "Packet.dll") })
                {
                    if (!File.Exists(candidate)
                        || !string.Equals(FileVersionInfo.GetVersionInfo(candidate).ProductName,
                            "Npcap", StringComparison.OrdinalIgnoreCase)) continue;
                    IntPtr library = LoadLibraryExW(candidate, IntPtr.Zero, 0x900);
                    if (library == IntPtr.Zero) continue;
                    try
                    {
                        // Every export is required except the timestamp-mode setter, which stays
                        // null when the export is absent.
                        return new PacketApi {
                            Open = Entry<OpenAdapter>(library, "OpenAdapter"),
                            Close = Entry<Release>(library, "CloseAdapter"),
                            Free = Entry<Release>(library, "FreePacket"),
                            Allocate = Entry<Allocate>(library, "AllocatePacket"),
                            Buffer = Entry<NumberOption>(library, "SetBuff"),
                            Timeout = Entry<NumberOption>(library, "SetReadTimeout"),
                            MinCopy = Entry<NumberOption>(library, "SetMinToCopy"),
                            NetType = Entry<GetTypeOfAdapter>(library, "GetNetType"),
                            TimestampMode = GetProcAddress(library, "PacketSetTimestampMode") == IntPtr.Zero
                                ? null : Entry<NumberOption>(library, "SetTimestampMode"),
                            Stats = Entry<GetTypeOfAdapter>(library, "GetStats"),
                            SetFilter = Entry<AttachFilter>(library, "SetBpf"),
                            Init = Entry<InitPacket>(library, "InitPacket"),
                            Receive = Entry<ReceivePacket>(library, "ReceivePacket")
                        };
                    }
                    catch (EntryPointNotFoundException)
                    {
                        // Keep scanning in the same call; later trusted roots may provide a compatible DLL.
                        FreeLibrary(library);
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// One open adapter handle, plus the interface indices and tunnel flag stamped onto its
        /// packets.
        /// </summary>
        sealed class Device : IDisposable
        {
            readonly PacketApi api; readonly IntPtr handle; readonly NetworkInterface nic;
            int medium, v4, v6; bool tun;
            internal Device(PacketApi api, IntPtr handle, NetworkInterface nic)
            { this.api = api; this.handle = handle; this.nic = nic; }
            /// <summary>
            /// Interface indices are 0 when the protocol is unsupported, and Drain drops packets
            /// for such a family. Only link types 0 and 19 are accepted. The timestamp-mode result
            /// is ignored. The setup chain short-circuits, so the first failing call ends it with
            /// false.
            /// </summary>
            internal bool Configure()
            {
                var props = nic.GetIPProperties();
                v4 = nic.Supports(NetworkInterfaceComponent.IPv4) ? props.GetIPv4Properties().Index : 0;
                v6 = nic.Supports(NetworkInterfaceComponent.IPv6) ? props.GetIPv6Properties().Index : 0;
                tun = LocalAudit.IsTunnel(nic);
                IntPtr info = Marshal.AllocHGlobal(24);
                try
                {
                    if (api.NetType(handle, info) == 0) return false;
                    medium = Marshal.ReadInt32(info);
                }
                finally { Marshal.FreeHGlobal(info); }
                if (medium != 0 && medium != 19) return false;
                if (api.TimestampMode != null) api.TimestampMode(handle, 4);
                var program = DnsCaptureFilter.Compile(medium);
                GCHandle pinned = GCHandle.Alloc(program, GCHandleType.Pinned);
                try
                {
                    var filter = new Filter { Count = (uint)program.Length, Instructions = pinned.AddrOfPinnedObject() };
                    return api.SetFilter(handle, ref filter) != 0
                        && api.Buffer(handle, BufferBytes) != 0
                        && api.MinCopy(handle, 1) != 0
                        && api.Timeout(handle, -1) != 0;
                }
                finally { pinned.Free(); }
            }
            /// <summary>
            /// Fails when the stats call fails or when the second 32-bit field of the statistics
            /// block is nonzero.
            /// </summary>
            bool NoDrops()
            {
                IntPtr stats = Marshal.AllocHGlobal(16);
                try { return api.Stats(handle, stats) != 0 && Marshal.ReadInt32(stats, 4) == 0; }
                finally { Marshal.FreeHGlobal(stats); }
            }
            /// <summary>
            /// Performs a single receive into a fresh buffer and treats that read as the whole
            /// capture window. Any malformed record makes the entire drain fail rather than return
            /// partial data.
            /// </summary>
            internal bool Drain(List<DnsCaptureFilter.Packet> packets)
            {
                IntPtr packet = api.Allocate();
                if (packet == IntPtr.Zero) return false;
                IntPtr bytes = IntPtr.Zero;
                try
                {
                    bytes = Marshal.AllocHGlobal(BufferBytes);
                    api.Init(packet, bytes, (uint)BufferBytes);
                    if (api.Receive(handle, packet, 1) == 0 || !NoDrops()) return false;
                    // The byte count follows a pointer, an OVERLAPPED, another pointer and a
                    // 4-byte length inside the packet structure; on 64-bit this is 8+32+8+4,
                    // giving offset 52.
                    int lengthOffset = IntPtr.Size * 2 + Marshal.SizeOf(typeof(System.Threading.NativeOverlapped)) + 4;
                    int used = Marshal.ReadInt32(packet, lengthOffset);
                    // A read of 32576 bytes or more is treated as possibly incomplete.
                    if (used < 0 || used >= BufferBytes - 192) return false;
                    int offset = 0;
                    while (offset < used)
                    {
                        // Each record header holds seconds at offset 0, microseconds at 4,
                        // captured length at 8, and header length at 16, which is read as pad.
                        if (used - offset < 16 + 2) return false;
                        int seconds = Marshal.ReadInt32(bytes, offset);
                        int fraction = Marshal.ReadInt32(bytes, offset + 4);
                        int captured = Marshal.ReadInt32(bytes, offset + 8);
                        int pad = (ushort)Marshal.ReadInt16(bytes, offset + 16);
                        if (captured <= 0 || captured > 160 || pad < 18 || pad > used - offset
                            || captured > used - offset - pad || fraction < 0 || fraction >= 1000000) return false;
                        var raw = new byte[captured];
                        Marshal.Copy(IntPtr.Add(bytes, offset + pad), raw, 0, captured);
                        var decoded = DnsCaptureFilter.Decode(raw, medium);
                        if (decoded != null)
                        {
                            decoded.Index = decoded.IPv6 ? v6 : v4; decoded.Name = nic.Name; decoded.Tunnel = tun;
                            // Microseconds times 10 gives ticks, so 250000 µs adds 2,500,000
                            // ticks, or 0.25 s.
                            decoded.Time = Epoch.AddSeconds(seconds).AddTicks(fraction * 10L);
                            if (decoded.Index > 0) packets.Add(decoded);
                        }
                        // The + operators bind before &, so the next record starts at pad +
                        // captured rounded up to a multiple of 4; for example, 20 + 75 = 95
                        // advances by 96.
                        offset += pad + captured + 3 & ~3;
                    }
                    return true;
                }
                finally { Marshal.FreeHGlobal(bytes); api.Free(packet); }
            }
            /// <summary>
            /// Closes the adapter handle opened in Start.
            /// </summary>
            public void Dispose() { api.Close(handle); }
        }
    }
}
