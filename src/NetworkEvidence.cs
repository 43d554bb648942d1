/*
 * Gathers evidence on whether DNS answers and the client's service connections pass through a
 * tunnel adapter, and turns it into CheckResult rows. DNS evidence comes from resolver answers
 * given to DnsSample, from Windows DNS-client event 3020 records read by PassiveDns, and from
 * adapter resolver lists counted by ResolverPaths. In every case a server address is routed with
 * GetBestInterfaceEx, and LocalAudit.IsTunnel judges the chosen adapter. CombineDns then keeps or
 * merges the passive and sampled rows. Connection evidence is a JSON snapshot read over a local
 * named pipe by NetworkEvidencePipe, counted by inbound type in ParseConnections and graded by
 * ClassifyTun.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Principal;
using System.Text;
using System.Threading;

namespace GuardDesk
{
    internal static class NetworkEvidence {
        /// <summary>
        /// UTC tick cutoff, written by NetworkChanged and read by PassiveDns. Interlocked on both
        /// sides keeps the 64-bit value whole across threads. It starts at type initialization, so
        /// events logged before first use of the class are ignored too.
        /// </summary>
        private static long networkSince = DateTime.UtcNow.Ticks;
        /// <summary>
        /// Counts matching client connections by inbound kind. ClassifyTun grades on them: any
        /// Proxy gives warn, Unspecified without Proxy gives unknown, and only Tun gives ok.
        /// </summary>
        internal sealed class Connections { internal int Tun; internal int Proxy; internal int Unspecified; }
        /// <summary>
        /// Takes a Winsock socket address as raw bytes and returns the index of the adapter Windows
        /// would use to reach it. A return of 0 means success, and Route trusts the index only
        /// then.
        /// </summary>
        [DllImport("iphlpapi.dll", EntryPoint = "GetBestInterfaceEx")]
        private static extern uint GetBestInterfaceEx(byte[] destination, out uint index);
        internal static void NetworkChanged()
        {
            Interlocked.Exchange(ref networkSince, DateTime.UtcNow.Ticks);
        }
        /// <summary>
        /// Finds the up, non-loopback adapter whose IPv4 or IPv6 index equals the one Route got and
        /// returns LocalAudit.IsTunnel for it. Null means undetermined: index 0, no matching
        /// adapter, or only adapters whose properties throw NetworkInformationException; such an
        /// adapter is skipped and the search goes on.
        /// </summary>
        private static bool? IsTunnelInterface(uint id, bool ipv6)
        {
            if (id == 0) return null;
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                try
                {
                    IPInterfaceProperties properties = nic.GetIPProperties();
                    // The index belongs to the destination's address family, so only that family's
                    // index is compared, and an adapter lacking that protocol cannot match.
                    bool match = ipv6 ? nic.Supports(NetworkInterfaceComponent.IPv6) && properties.GetIPv6Properties().Index == id
                                      : nic.Supports(NetworkInterfaceComponent.IPv4) && properties.GetIPv4Properties().Index == id;
                    if (match) return LocalAudit.IsTunnel(nic);
                }
                catch (NetworkInformationException) { }
            }
            return null;
        }
        /// <summary>
        /// Builds a 28-byte buffer, the size of a sockaddr_in6, in sockaddr layout: family first,
        /// IPv4 address at offset 4, or IPv6 address at offset 8 with scope id at 24. Port and flow
        /// info stay zero, and IPv4 leaves the tail zero, so one buffer size serves both families.
        /// </summary>
        private static bool? Route(IPAddress address)
        {
            bool ipv6 = address.AddressFamily == AddressFamily.InterNetworkV6;
            byte[] data = new byte[28];
            // Only the low byte of the family is written; the next byte stays zero, which matches
            // the little-endian 16-bit family field.
            data[0] = (byte)address.AddressFamily;
            byte[] bytes = address.GetAddressBytes(); Buffer.BlockCopy(bytes, 0, data, ipv6 ? 8 : 4, bytes.Length);
            // The scope id carries the interface of a link-local IPv6 resolver, such as
            // fe80::1%12; without it such an address cannot be routed to one adapter.
            if (ipv6) Buffer.BlockCopy(BitConverter.GetBytes((uint)address.ScopeId), 0, data, 24, 4);
            uint id; return GetBestInterfaceEx(data, out id) == 0 ? IsTunnelInterface(id, ipv6) : null;
        }
        /// <summary>
        /// Every DNS row shares the id "dns_servers". For unknown state the value is repeated as
        /// PathSummary and a missing-path reason is set; other states leave both null.
        /// </summary>
        private static CheckResult DnsRow(string state, string value, string detail, DateTime? time)
        {
            return new CheckResult { Id = "dns_servers", Group = "出口与网络", Name = "DNS 泄漏", State = state, Value = value, PathSummary = state == "unknown" ? value : null, Detail = detail, ObservedAt = time, UnknownReason = state == "unknown" ? "缺少路径证据" : null };
        }
        /// <summary>
        /// Used when answers arrived without a responding server: counts how the resolvers
        /// configured on up, non-loopback adapters route. The HashSet merges resolvers shared by
        /// several adapters.
        /// </summary>
        internal static string ResolverPaths()
        {
            HashSet<IPAddress> active = new HashSet<IPAddress>(); int unreadable = 0;
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                try
                {
                    foreach (IPAddress dns in nic.GetIPProperties().DnsAddresses)
                    {
                        if (dns.Equals(IPAddress.Any) || dns.Equals(IPAddress.IPv6Any)) continue;
                        // Zero addresses and the three site-local fec0:0:0:ffff::1–3 addresses are
                        // dropped; the zone suffix after '%' is cut first, so fec0:0:0:ffff::1%3
                        // is dropped too.
                        string[] fallback = { "fec0:0:0:ffff::1", "fec0:0:0:ffff::2", "fec0:0:0:ffff::3" };
                        if (!fallback.Contains(dns.ToString().Split('%')[0])) active.Add(dns);
                    }
                }
                catch (NetworkInformationException) { unreadable++; }
            }
            int tunnel = 0, other = 0, local = 0;
            // Only the first 32 resolvers are routed; the rest, and any whose route is null, land
            // in the unconfirmed count. Example: 35 resolvers, of the first 32 20 tunnel, 10
            // other, 1 loopback, 1 null, gives unconfirmed 35−20−10−1 = 4.
            foreach (IPAddress dns in active.Take(32))
            {
                if (IPAddress.IsLoopback(dns)) { local++; continue; }
                bool? isTunnel = Route(dns);
                if (isTunnel == true) tunnel++;
                else if (isTunnel == false) other++;
            }
            return "网卡 DNS 候选路由：隧道 " + tunnel + "/" + active.Count + "，其他接口 " + other + "，本机 " + local + "，未确认 " + (active.Count - tunnel - other - local) + (unreadable > 0 ? "（部分接口不可读）" : "");
        }
        /// <summary>
        /// Grades a probe of the two service domains: answers[0] is labelled with the first domain,
        /// answers[1] with the second. Returns null, meaning no row, when there are no answers,
        /// more than two, or all are null or Protocol 0. route and resolverPaths default to Route
        /// and ResolverPaths.
        /// </summary>
        internal static CheckResult DnsSample(FakeIpAnswer[] answers, DateTime time, Func<IPAddress, bool?> route = null, Func<string> resolverPaths = null)
        {
            if (answers == null || answers.Length == 0 || answers.Length > 2 || answers.All(a => a == null || a.Protocol == 0)) return null;
            route = route ?? new Func<IPAddress, bool?>(Route); int tunnel = 0, nonTunnel = 0, loopback = 0, unavailable = 0, encrypted = 0;
            List<string> lines = new List<string>(); List<string> services = new List<string>();
            for (int i = 0; i < answers.Length; i++)
            {
                FakeIpAnswer answer = answers[i]; IPAddress server = answer == null ? null : answer.RespondingServer; string line;
                // Protocol 5 is a local Windows answer with no wire path; a nonzero Code or a
                // protocol outside 1–4 gives no source. These lines add to no tally.
                if (answer == null) line = "未取得应答";
                else if (answer.Protocol == 5) line = "Windows 本地应答，无线路样本";
                else if (answer.Code != 0 || answer.Protocol < 1 || answer.Protocol > 4) line = "未取得有效应答来源";
                else
                {
                    // DoH and DoT are tallied apart from plaintext, so an encrypted resolver
                    // reached outside the tunnel warns without the bypass wording.
                    bool isEncrypted = answer.Protocol == 3 || answer.Protocol == 4;
                    // The table is indexed by Protocol, which is 1–4 in this branch, so entry 0 is
                    // never read.
                    string protocol = new[] { "", "UDP DNS", "TCP DNS", "DoH", "DoT" }[answer.Protocol]; services.Add(protocol);
                    if (server == null || server.Equals(IPAddress.Any) || server.Equals(IPAddress.IPv6Any)) { unavailable++; line = "收到 " + protocol + " 应答，Windows 未返回响应服务器"; }
                    else
                    {
                        // An IPv4 server reported as ::ffff:a.b.c.d is unwrapped so it routes as
                        // IPv4 and prints in dotted form.
                        if (server.IsIPv4MappedToIPv6) server = server.MapToIPv4();
                        // Loopback servers are local forwarders and are not routed; a null route
                        // adds to no tally and prints as unconfirmed.
                        bool loop = IPAddress.IsLoopback(server); bool? r = loop ? null : route(server);
                        if (loop) loopback++;
                        else if (r == true) tunnel++; else if (r == false && isEncrypted) encrypted++; else if (r == false) nonTunnel++;
                        line = protocol + " 应答来自 " + server + (loop ? "（本机转发器）" : r == true ? "（当前最佳路由为隧道）" : r == false ? "（当前最佳路由为非隧道接口）" : "（接口未确认）");
                    }
                }
                lines.Add((i == 0 ? "gallebex.ai" : "api.anthropic.com") + "：" + line);
            }
            // Value follows a fixed priority: plaintext via non-tunnel, both via tunnel, loopback,
            // encrypted via non-tunnel, partial tunnel, then no reported server, which calls
            // resolverPaths for adapter-level evidence. Example: one UDP answer via tunnel and one
            // DoT answer via non-tunnel give encrypted 1 and tunnel 1, so the encrypted message
            // and warn.
            string value = nonTunnel > 0 ? "明文 DNS 应答来自非隧道路由的解析器，存在旁路风险" : tunnel == 2 ? "两个服务域名的响应解析器均由隧道路由到达" : loopback > 0 ? "已收到本机 DNS 转发器应答，上游路径待确认" : encrypted > 0 ? "加密 DNS 解析器经非隧道路由，需核对预期" : tunnel > 0 ? "部分响应解析器经隧道路由，其余未确认" : unavailable > 0 ? "已收到 " + string.Join("、", services.Distinct()) + " 应答，响应服务器未报告。" + (resolverPaths ?? new Func<string>(ResolverPaths))() : "未取得可归属的 DNS 线路样本";
            // ok needs tunnel == 2, so a single answer via tunnel stays unknown.
            string state = nonTunnel > 0 || encrypted > 0 ? "warn" : tunnel == 2 ? "ok" : loopback > 0 ? "info" : "unknown";
            return DnsRow(state, value, "Windows DNS 采样 " + time.ToString("HH:mm:ss") + "。\n" + string.Join("\n", lines) + "\n只核对本机应答来源和当前路由；网关的后续转发、透明重定向和其他应用的查询路径需单独观测。", time);
        }
        /// <summary>
        /// Reads Windows DNS-client event 3020 for A queries (QueryType 1) of the two service
        /// domains, with or without trailing dot, from the last 30 seconds, and reports which
        /// adapters received the answers. adapterInfo is only appended to the text.
        /// </summary>
        internal static CheckResult PassiveDns(string adapterInfo)
        {
            string failure = "近期没有两个服务域名可归属的 Windows DNS 应答接口记录";
            try
            {
                using (EventLogConfiguration log = new EventLogConfiguration("Microsoft-Windows-DNS-Client/Operational"))
                {
                    // A disabled log gets its own message instead of the default no-records one.
                    if (!log.IsEnabled) failure = "Windows DNS 客户端操作日志未启用";
                    else
                    {
                        string query = "*[System[(EventID=3020) and TimeCreated[timediff(@SystemTime)<=30000]] and EventData[Data[@Name='QueryType']=1 and (Data[@Name='QueryName']='gallebex.ai' or Data[@Name='QueryName']='api.anthropic.com' or Data[@Name='QueryName']='gallebex.ai.' or Data[@Name='QueryName']='api.anthropic.com.')]]";
                        using (EventLogReader reader = new EventLogReader(new EventLogQuery("Microsoft-Windows-DNS-Client/Operational", PathType.LogName, query) { ReverseDirection = true }))
                        using (EventLogPropertySelector selector = new EventLogPropertySelector(new[] { "Event/EventData/Data[@Name='InterfaceIndex']", "Event/EventData/Data[@Name='Status']", "Event/EventData/Data[@Name='QueryName']" }))
                        {
                            Dictionary<int, DnsInterfaceObservation> receivers = new Dictionary<int, DnsInterfaceObservation>(); HashSet<string> services = new HashSet<string>(StringComparer.OrdinalIgnoreCase); DateTime latest = DateTime.MinValue;
                            // ReverseDirection yields newest first, so at most the 16 newest
                            // events are read and the loop stops at the first one older than
                            // networkSince, since every later one is older still.
                            for (int count = 0; count < 16; count++)
                            {
                                using (EventRecord record = reader.ReadEvent())
                                {
                                    if (record == null || !record.TimeCreated.HasValue || record.TimeCreated.Value.ToUniversalTime().Ticks < Interlocked.Read(ref networkSince)) break;
                                    IList<object> values = ((EventLogRecord)record).GetPropertyValues(selector);
                                    int nic;
                                    // Only successful answers (Status "0") with a positive
                                    // interface index count; events lacking any of the three
                                    // selected fields are skipped.
                                    if (values.Count != 3 || Convert.ToString(values[1], CultureInfo.InvariantCulture) != "0" || !int.TryParse(Convert.ToString(values[0], CultureInfo.InvariantCulture), out nic) || nic <= 0) continue;
                                    // Each interface is looked up once; later events with the same
                                    // index reuse the first result.
                                    if (!receivers.ContainsKey(nic)) receivers[nic] = DnsReceiveEvidence.FromIndex(nic);
                                    // Trimming the dot and comparing without case make both
                                    // spellings one domain, so services.Count is at most 2.
                                    services.Add(Convert.ToString(values[2], CultureInfo.InvariantCulture).TrimEnd('.'));
                                    if (record.TimeCreated.Value > latest) latest = record.TimeCreated.Value;
                                }
                            }
                            if (receivers.Count > 0)
                            {
                                string value = latest.ToString("HH:mm:ss") + " · 系统记录 · " + services.Count + "/2 个服务域名 · " + string.Join("、", receivers.Values.Select(DnsReceiveEvidence.Nic));
                                // Any receiving interface known as non-tunnel gives warn; ok needs
                                // both domains and every interface known as tunnel; anything else,
                                // such as one domain via tunnel only, is unknown.
                                string state = receivers.Values.Any(n => n.Tunnel == false) ? "warn" : services.Count == 2 && receivers.Values.All(n => n.Tunnel == true) ? "ok" : "unknown";
                                CheckResult result = DnsRow(state, value, "Windows DNS 事件 3020。最近 30 秒内本机服务域名的应答接口。这些事件可来自其他应用。\n" + adapterInfo, latest);
                                // DnsObservedInterface marks a row built from per-interface
                                // events; CombineDns branches on it.
                                result.DnsInterfaceSummary = value; result.DnsObservedInterface = true; return result;
                            }
                        }
                    }
                }
            }
            catch (Exception error) { if (error is EventLogException || error is UnauthorizedAccessException || error is SecurityException || error is IOException) failure = "Windows DNS 客户端操作日志不可读"; else throw; }
            // Reached on a disabled log, no matching events or a log-access error. ObservedAt is
            // null, so CombineDns never treats this row as sharing a sample's time.
            return DnsRow("unknown", failure, failure + "。" + adapterInfo + "。公网巡检可使用同次域名解析的响应来源；也可在 DNS Fake-IP 行点「解析一次」。", null);
        }
        /// <summary>
        /// Picks the DNS row to show from observed and sample. With no sample time observed is
        /// kept. A sample older than five minutes, measured on the local clock, replaces observed
        /// only when observed has no time or the same time, and then becomes an unknown expired
        /// row; an observed row already marked expired is returned as is, so it is not wrapped
        /// again.
        /// </summary>
        internal static CheckResult CombineDns(CheckResult observed, CheckResult sample)
        {
            if (sample == null || sample.ObservedAt == null) return observed;
            bool sameTime = observed.ObservedAt == sample.ObservedAt;
            if (DateTime.Now - sample.ObservedAt.Value > TimeSpan.FromMinutes(5))
            {
                if (!sameTime && observed.ObservedAt.HasValue || observed.UnknownReason == "采样已过期") return observed;
                CheckResult expired = DnsRow("unknown",
                    "同网最近采样（已过期，" + sample.ObservedAt.Value.ToString("MM-dd HH:mm:ss") + "）：" + sample.Value,
                    sample.Detail + (sameTime ? "" : "\n" + observed.Detail), sample.ObservedAt);
                expired.UnknownReason = "采样已过期"; expired.DnsInterfaceSummary = "已过期 · " + (sample.DnsInterfaceSummary ?? sample.Value);
                return expired;
            }
            // Same timestamp means observed already reflects this sample, so it is returned
            // unchanged.
            if (sameTime) return observed;
            // A timed observed warn and an interface-based sample are joined into one warn row; if
            // observed already carries this exact summary it is returned, so the text does not
            // grow on each call.
            if (observed.ObservedAt.HasValue && observed.State == "warn" && sample.DnsObservedInterface)
            {
                string mixed = sample.DnsInterfaceSummary + " · 另有系统应答接口告警";
                if (observed.DnsInterfaceSummary == mixed) return observed;
                CheckResult result = DnsRow("warn", mixed + " · " + observed.Value, observed.Detail + "\n本次守护解析：" + sample.Detail, observed.ObservedAt);
                result.DnsInterfaceSummary = mixed; result.DnsObservedInterface = true; return result;
            }
            // A timed observed row wins when it is warn, or when it is ok and the sample neither
            // warns nor has interface evidence; otherwise the sample's state and value win and
            // observed's detail is appended. Example: observed ok with an unknown sample lacking
            // the flag keeps observed; a warn sample gives a merged warn row.
            if (observed.ObservedAt.HasValue && (observed.State == "warn" || (sample.State != "warn" && observed.State == "ok" && !sample.DnsObservedInterface))) return observed;
            CheckResult merged = DnsRow(sample.State, sample.Value, sample.Detail + "\n" + observed.Detail, sample.ObservedAt);
            merged.DnsInterfaceSummary = sample.DnsInterfaceSummary;
            merged.DnsObservedInterface = sample.DnsObservedInterface;
            // The reason set by DnsRow is kept only when the sample has none.
            merged.UnknownReason = sample.UnknownReason ?? merged.UnknownReason;
            return merged;
        }
        /// <summary>
        /// Matches one of three service domains exactly or as a subdomain, ignoring case and a
        /// trailing dot; a host sharing only the final letters without a dot boundary does not
        /// match.
        /// </summary>
        private static bool IsService(string host)
        {
            host = (host ?? "").TrimEnd('.');
            return new[] { "gallebex.ai", "anthropic.com", "gallebex.com" }.Any(domain => String.Equals(host, domain, StringComparison.OrdinalIgnoreCase) || host.EndsWith("." + domain, StringComparison.OrdinalIgnoreCase));
        }
        /// <summary>
        /// Reads one connection's metadata object from the reader. Only string values are examined
        /// and others are skipped. The connection counts only when process equals the client
        /// executable name, ignoring case, and host or sniffHost names a service domain; type then
        /// picks the counter, an unlisted or missing type counting as Unspecified.
        /// </summary>
        private static void Metadata(OriginalEnvironment.Reader reader, Connections facts)
        {
            bool client = false, service = false; string type = "";
            reader.Require('{');
            if (!reader.Take('}')) do
            {
                string field = reader.String(true, 256); reader.Require(':');
                if (reader.Next() != '"') reader.Skip(0);
                else if (field == "host" || field == "sniffHost") service |= IsService(reader.String(true, 512));
                else if (field == "process") client = String.Equals(reader.String(true, 256), "gallebex.exe", StringComparison.OrdinalIgnoreCase);
                else if (field == "type") type = reader.String(true, 64);
                else reader.Skip(0);
            } while (reader.Take(',')); reader.Require('}');
            if (!client || !service) return;
            if (String.Equals(type, "tun", StringComparison.OrdinalIgnoreCase)) facts.Tun++;
            else if (new[] { "http", "https", "socks4", "socks5", "mixed", "redir", "tproxy" }.Contains(type, StringComparer.OrdinalIgnoreCase)) facts.Proxy++;
            else facts.Unspecified++;
        }
        /// <summary>
        /// The root must be an object with a "connections" key; null there gives zero counts yet
        /// still counts as present. Each array item must be an object, and only its metadata object
        /// is parsed. A missing key or any text after the root throws FormatException, which
        /// ClientTun turns into a status.
        /// </summary>
        internal static Connections ParseConnections(string json)
        {
            Connections facts = new Connections(); bool present = false;
            OriginalEnvironment.Reader reader = new OriginalEnvironment.Reader(new StringReader(json), 40);
            reader.Require('{');
            if (!reader.Take('}')) do
            {
                string field = reader.String(true, 256); reader.Require(':');
                if (field != "connections") reader.Skip(0);
                else
                {
                    present = true;
                    if (reader.Next() == 'n') reader.Skip(0); else { reader.Require('[');
                    if (!reader.Take(']')) do
                    {
                        reader.Require('{');
                        if (!reader.Take('}')) do
                        {
                            string item = reader.String(true, 256); reader.Require(':');
                            if (item == "metadata" && reader.Next() == '{') Metadata(reader, facts); else reader.Skip(0);
                        } while (reader.Take(',')); reader.Require('}');
                    } while (reader.Take(',')); reader.Require(']'); }
                }
            } while (reader.Take(',')); reader.Require('}');
            if (!present || reader.Next() != -1) throw new FormatException(); return facts;
        }
        internal static CheckResult ClientTun()
        {
            // The body is capped at 2 MiB; on pipe failure json is null and status already says
            // why.
            string status; string json = NetworkEvidencePipe.Read("/connections", 2 * 1024 * 1024, out status); Connections facts = null;
            if (json != null) { try { facts = ParseConnections(json); } catch (FormatException) { status = "本机内核连接快照格式未识别"; } }
            return ClassifyTun(facts, status);
        }
        /// <summary>
        /// Null facts means no snapshot; zero counts mean a snapshot with no matching connection.
        /// Example: Tun 3, Proxy 0, Unspecified 1 gives unknown with the inbound-unconfirmed
        /// reason; Proxy 1 gives warn whatever the other counts are.
        /// </summary>
        internal static CheckResult ClassifyTun(Connections facts, string status)
        {
            bool observed = facts != null && facts.Tun + facts.Proxy + facts.Unspecified > 0;
            string value = !observed ? (facts == null ? status : "本轮未见 Gallebex 客户端访问服务域名的活动连接") : "Gallebex 服务连接：" + facts.Tun + " 条 TUN 入站，" + facts.Proxy + " 条其他代理入站" + (facts.Unspecified == 0 ? "" : "，" + facts.Unspecified + " 条入站类型未确认");
            string state = !observed ? "unknown" : facts.Proxy > 0 ? "warn" : facts.Unspecified > 0 ? "unknown" : "ok";
            return new CheckResult { Id = "proxy.tun.effective", Group = "代理链路", Name = "Gallebex TUN 接管", State = state, Value = value,
                UnknownReason = state == "unknown" ? (observed ? "入站未确认" : "缺少连接证据") : null,
                PathSummary = state == "unknown" ? value : null,
                Detail = value + "。" + status + "。只匹配内核归属为 Gallebex.exe 的活动服务连接及其入站类型，不将守护、浏览器或通用 node.exe 的请求计入。快照以外的直连、历史短连接无法由此确认。",
                Advice = observed ? "" : "使用 Gallebex 客户端期间可查看下一轮巡检。" };
        }
    }
    /// <summary>
    /// Fetches one HTTP resource from the local proxy core over its named pipe after checking which
    /// process serves the pipe.
    /// </summary>
    internal static class NetworkEvidencePipe {
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetNamedPipeServerProcessId(Microsoft.Win32.SafeHandles.SafePipeHandle handle, out uint processId);
        /// <summary>
        /// Returns the body or null, with status explaining either outcome. Only two paths are
        /// allowed, and maxBytes must lie between 1 byte and 8 MiB; both are checked before any
        /// I/O.
        /// </summary>
        internal static string Read(string resource, int maxBytes, out string status)
        {
            if (resource != "/connections" && resource != "/rules") throw new ArgumentException("Unsupported local resource.");
            if (maxBytes < 1 || maxBytes > 8 * 1024 * 1024) throw new ArgumentOutOfRangeException("maxBytes"); status = "未找到唯一可验证的本机 Clash Verge 内核管道";
            try
            {
                // Take(2) is enough to tell one match from several; zero or several matching pipes
                // give null, so an ambiguous pipe is never picked.
                string[] candidates = Directory.EnumerateFiles(@"\\.\pipe\", "verge-mihomo*").Take(2).ToArray();
                if (candidates.Length != 1) return null;
                using (NamedPipeClientStream client = new NamedPipeClientStream(".", Path.GetFileName(candidates[0]), PipeDirection.InOut, PipeOptions.Asynchronous, TokenImpersonationLevel.Anonymous))
                {
                    // Connect waits 180 ms. The server's process id must belong to one of two
                    // process names, so a same-named pipe served by another process is not read.
                    client.Connect(180); uint pid;
                    if (!GetNamedPipeServerProcessId(client.SafePipeHandle, out pid) || pid == 0 || pid > int.MaxValue) return null;
                    using (Process process = Process.GetProcessById((int)pid)) { string name = process.ProcessName.ToLowerInvariant(); if (name != "verge-mihomo" && name != "verge-mihomo-alpha") return null; }
                    // The 1400 ms budget covers the write and all reads; cancelling disposes the
                    // client, ending a blocked read with an exception the catch turns into a
                    // status.
                    using (CancellationTokenSource timeout = new CancellationTokenSource(1400))
                    using (CancellationTokenRegistration cancel = timeout.Token.Register(client.Dispose))
                    using (MemoryStream raw = new MemoryStream())
                    {
                        // HTTP/1.0 with Connection: close makes the server end the stream, which
                        // is how the read loop gets 0.
                        byte[] request = Encoding.ASCII.GetBytes("GET " + resource + " HTTP/1.0\r\nHost: localhost\r\nConnection: close\r\n\r\n"); client.WriteAsync(request, 0, request.Length, timeout.Token).GetAwaiter().GetResult();
                        byte[] chunk = new byte[8192]; int read;
                        while ((read = client.ReadAsync(chunk, 0, chunk.Length, timeout.Token).GetAwaiter().GetResult()) > 0)
                        {
                            // The raw cap allows maxBytes of body plus 8192 for headers; the body
                            // alone is checked exactly after parsing.
                            if (raw.Length + read > maxBytes + 8192) { status = "内核响应超过读取上限"; return null; }
                            raw.Write(chunk, 0, read);
                        }
                        // The strict decoder throws on invalid UTF-8; that exception is an
                        // ArgumentException and becomes the unreadable status. GetBuffer with
                        // raw.Length decodes only written bytes without a copy.
                        string http = new UTF8Encoding(false, true).GetString(raw.GetBuffer(), 0, (int)raw.Length); int boundary = http.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                        // The header block must end within the first 8192 characters and the
                        // status must be 200.
                        if (boundary < 0 || boundary > 8192 || (!http.StartsWith("HTTP/1.0 200 ", StringComparison.Ordinal) && !http.StartsWith("HTTP/1.1 200 ", StringComparison.Ordinal)))
                        { status = "内核未返回可读的实时快照"; return null; }
                        string headers = http.Substring(0, boundary);
                        // Chunked bodies are refused because the body is returned as raw text
                        // after the blank line.
                        if (headers.IndexOf("\r\nTransfer-Encoding:", StringComparison.OrdinalIgnoreCase) >= 0 || http.Length - boundary - 4 > maxBytes)
                        { status = "内核快照格式或大小超出读取范围"; return null; }
                        status = "本机内核运行快照"; return http.Substring(boundary + 4);
                    }
                }
            }
            catch (Exception error) { if (error is IOException || error is TimeoutException || error is OperationCanceledException || error is UnauthorizedAccessException || error is SecurityException || error is InvalidOperationException || error is Win32Exception || error is ArgumentException) { status = "本机内核接口当前不可读"; return null; } throw; }
        }
    }
}
