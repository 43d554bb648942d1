/*
 * Runs one asynchronous A-record query (Type 1) through the native raw DNS API and reports the
 * parsed answer together with the protocol and server that answered it. Resolve pins a
 * TaskCompletionSource with a GCHandle, passes it as the callback context, and waits up to five
 * seconds for Complete to deliver the native result pointer. Read copies the result struct, hands
 * its records to FakeIpDns.Read, and always frees the native result. The handle and unmanaged
 * buffers stay allocated until the native side has reported back, even after a timeout or
 * cancellation.
 */
using System;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace GuardDesk
{
    // Windows DnsQueryRaw：同次解析的应答协议与响应服务器。系统缺少此接口时抛出 EntryPointNotFoundException，
    // 由 FakeIpDns.ResolveWithFallback 改用 DnsQueryEx。
    internal static class NetworkEvidenceRawDns
    {
        [DllImport("dnsapi.dll", ExactSpelling = true)] static extern int DnsQueryRaw(ref Request request, IntPtr cancel);
        [DllImport("dnsapi.dll", ExactSpelling = true)] static extern int DnsCancelQueryRaw(IntPtr cancel);
        [DllImport("dnsapi.dll", ExactSpelling = true)] static extern void DnsQueryRawResultFree(IntPtr result);

        [UnmanagedFunctionPointer(CallingConvention.Winapi)] delegate void Completion(IntPtr context, IntPtr result);
        /// <summary>
        /// Held in a static field so the delegate behind the native function pointer is not
        /// collected while a query is outstanding.
        /// </summary>
        static readonly Completion OnComplete = Complete;

        /// <summary>
        /// Field order and widths must match the native request layout, because the struct is
        /// marshalled by reference as is.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct Request
        {
            internal uint Version, ResultsVersion, RawSize;
            internal IntPtr Raw, Name;
            internal ushort Type;
            internal ulong Options;
            internal uint Interface;
            internal IntPtr Callback, Context;
            internal ulong RawOptions;
            internal uint CustomServersSize;
            internal IntPtr CustomServers;
            internal uint Protocol;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)] internal byte[] Source;
        }

        [StructLayout(LayoutKind.Sequential)]
        struct Result
        {
            internal uint Version;
            internal int Status;
            internal ulong Options, RawOptions, ResponseFlags;
            internal uint ResponseSize;
            internal IntPtr Response, Records;
            internal uint Protocol;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)] internal byte[] Source;
        }

        /// <summary>
        /// TrySetResult tolerates a result that arrives after the wait was given up.
        /// </summary>
        static void Complete(IntPtr context, IntPtr result)
        {
            ((TaskCompletionSource<IntPtr>)GCHandle.FromIntPtr(context).Target).TrySetResult(result);
        }

        internal static FakeIpAnswer Resolve(string host, ulong options, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            var done = new TaskCompletionSource<IntPtr>();
            GCHandle context = GCHandle.Alloc(done);
            // The name is sent with a trailing dot, as a fully qualified name.
            IntPtr cancel = Marshal.AllocHGlobal(32), name = Marshal.StringToHGlobalUni(host + ".");
            bool pending = false, consumed = false;
            try
            {
                var request = new Request
                {
                    Version = 1, ResultsVersion = 1, Name = name, Type = 1, Options = options, Source = new byte[32],
                    Callback = Marshal.GetFunctionPointerForDelegate(OnComplete), Context = GCHandle.ToIntPtr(context)
                };
                int code = DnsQueryRaw(ref request, cancel);
                // Any immediate code other than 9506 is returned as is, without reading records.
                // With 9506, the answer arrives later through Complete.
                if (code != 9506) return new FakeIpAnswer { Code = code };
                pending = true;
                bool finished;
                // Cancellation makes Wait throw. This finally still cancels the native query, and
                // the outer finally defers freeing.
                try { finished = done.Task.Wait(5000, token); }
                finally { if (!done.Task.IsCompleted) DnsCancelQueryRaw(cancel); }
                // 1460 is the code reported when five seconds pass without a callback.
                if (!finished) return new FakeIpAnswer { Code = 1460 };
                consumed = true;
                return Read(done.Task.Result);
            }
            finally
            {
                // The GCHandle, cancel buffer and name are released together exactly once: either
                // right here or after the late callback.
                Action release = () => { context.Free(); Marshal.FreeHGlobal(cancel); Marshal.FreeHGlobal(name); };
                // 取消或超时后，系统仍会回调一次并交回结果，届时再释放。
                if (pending && !consumed)
                    done.Task.ContinueWith(t => { if (t.Result != IntPtr.Zero) DnsQueryRawResultFree(t.Result); release(); },
                        CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
                else release();
            }
        }

        static FakeIpAnswer Read(IntPtr pointer)
        {
            // A completion with no result pointer is reported as code 9002.
            if (pointer == IntPtr.Zero) return new FakeIpAnswer { Code = 9002 };
            try
            {
                var result = (Result)Marshal.PtrToStructure(pointer, typeof(Result));
                FakeIpAnswer answer = FakeIpDns.Read(result.Status, result.Records, false);
                answer.Protocol = result.Protocol;
                // The first two bytes of Source hold the address family. Family 2 reads an IPv4
                // address at offset 4, and family 23 reads a 16-byte IPv6 address at offset 8 with
                // its scope id at offset 24; any other family leaves RespondingServer unset.
                ushort family = BitConverter.ToUInt16(result.Source, 0);
                if (family == 2) answer.RespondingServer = new IPAddress(new[] { result.Source[4], result.Source[5], result.Source[6], result.Source[7] });
                else if (family == 23)
                {
                    var address = new byte[16];
                    Buffer.BlockCopy(result.Source, 8, address, 0, 16);
                    answer.RespondingServer = new IPAddress(address, BitConverter.ToUInt32(result.Source, 24));
                }
                return answer;
            }
            finally { DnsQueryRawResultFree(pointer); }
        }
    }
}
