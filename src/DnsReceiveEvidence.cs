/*
 * Works out which network interface delivered this process's DNS answers for the two names in
 * Hosts, and turns that into a DNS leak check result. FillFromWindowsEvents reads recent DNS
 * client event 3020 records for the current process. It keeps the interface indexes whose event
 * time falls inside each answer's query window and resolves a unique index to a named interface
 * through FromIndex. Describe then grades the per-host findings: any non-tunnel interface warns,
 * two tunnel findings pass, and anything else stays unknown. FakeIpProfile separately reads the
 * dns section of a YAML-style config and tests IPv4 addresses against a CIDR range.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using System.Threading;

namespace GuardDesk
{
    /// <summary>
    /// One host's receiving-interface finding. Index above zero marks a captured interface, Tunnel
    /// is null when the type is undetermined (loopback included), and Reason explains a missing or
    /// ambiguous result.
    /// </summary>
    sealed class DnsInterfaceObservation
    {
        public int Index;
        public string Name;
        public bool? Tunnel;
        public string Source;
        public string Reason;
    }

    static class DnsReceiveEvidence
    {
        /// <summary>
        /// Order matters here: the samples and answers arrays are indexed in parallel with this
        /// array, so both need at least Hosts.Length entries.
        /// </summary>
        internal static readonly string[] Hosts = new[] { "gallebex.ai", "api.anthropic.com" };
        const string Channel = "Microsoft-Windows-DNS-Client/Operational";

        /// <summary>
        /// Returns null for a non-positive index. Otherwise it looks for an up interface whose IPv4
        /// or IPv6 index equals the given one and records that interface's name and tunnel type.
        /// </summary>
        internal static DnsInterfaceObservation FromIndex(int index)
        {
            if (index <= 0) return null;
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                try
                {
                    if (nic.OperationalStatus != OperationalStatus.Up) continue;
                    var properties = nic.GetIPProperties();
                    if ((nic.Supports(NetworkInterfaceComponent.IPv4)
                            && properties.GetIPv4Properties().Index == index)
                        || (nic.Supports(NetworkInterfaceComponent.IPv6)
                            && properties.GetIPv6Properties().Index == index))
                        return new DnsInterfaceObservation
                        {
                            Index = index,
                            Name = nic.Name,
                            Tunnel = nic.NetworkInterfaceType == NetworkInterfaceType.Loopback
                                ? null : (bool?)LocalAudit.IsTunnel(nic),
                            Source = "Windows DNS 事件 3020",
                        };
                }
                // Up/properties can race with an interface disappearing.
                catch (NetworkInformationException) { }
            }
            // Preserve a positively captured index even after teardown/cache eviction.
            return new DnsInterfaceObservation
            {
                Index = index,
                Source = "Windows DNS 事件 3020",
            };
        }

        /// <summary>
        /// Builds a display label from the name with control characters removed, cut to 64
        /// characters and trimmed, or a generic label when nothing is left, followed by the index
        /// and a tunnel, non-tunnel or undetermined tag.
        /// </summary>
        internal static string Nic(DnsInterfaceObservation item)
        {
            string adapter = new string((item.Name ?? "")
                    .Where(c => !char.IsControl(c)).Take(64).ToArray()).Trim();
            return (adapter.Length == 0 ? "接口" : adapter) + " (#" + item.Index + "，"
                + (item.Tunnel == true ? "TUN"
                    : item.Tunnel == false ? "非隧道" : "类型待确认") + ")";
        }

        /// <summary>
        /// Fills only the samples still lacking a positive index, using DNS client events logged
        /// for this process; answers supplies each host's status and query time window. Returns
        /// quietly when the channel is disabled.
        /// </summary>
        internal static void FillFromWindowsEvents(FakeIpAnswer[] answers,
            DnsInterfaceObservation[] samples, CancellationToken token)
        {
            // Nothing to do when every host already has an interface, and the event log is never
            // opened in that case.
            if (samples.All(s => s != null && s.Index > 0)) return;
            try
            {
                using (var config = new EventLogConfiguration(Channel))
                    if (!config.IsEnabled) return;
                int pid;
                using (var process = System.Diagnostics.Process.GetCurrentProcess())
                    pid = process.Id;
                var spellings = new List<string>();
                for(int i=0;i<Hosts.Length;i++){
                    spellings.Add(Hosts[i]);
                    // Adds the spelling the resolver used when it differs from Hosts[i] only by
                    // case; Distinct below drops it when it is identical.
                    if(string.Equals(answers[i].QuerySpelling,Hosts[i],StringComparison.OrdinalIgnoreCase))
                        spellings.Add(answers[i].QuerySpelling);
                }
                // Each spelling is matched both bare and with a trailing dot, and all of them are
                // joined into one XPath or-clause.
                var names = string.Join(" or ",spellings.Distinct().SelectMany(s=>new[]{s,s+"."})
                    .Select(s => "Data[@Name='QueryName']='" + s + "'"));
                // XPath filter: event 3020 from the last 15000 ms, this process's PID, query type
                // 1 (an A record) and status 0, for any of the listed names.
                var xml = "*[System[EventID=3020 and TimeCreated[timediff(@SystemTime)<=15000]] and EventData["
                          + "Data[@Name='ClientPID']=" + pid.ToString(CultureInfo.InvariantCulture)
                          + " and Data[@Name='QueryType']=1 and Data[@Name='Status']=0 and ("
                          + names + ")]]";
                // One set of distinct interface indexes per host, so repeated events on the same
                // interface count once.
                var indices=new[]{new HashSet<int>(),new HashSet<int>()};
                // Reads the newest events first and pulls only the query name and the interface
                // index out of each record.
                using (var selector=new EventLogPropertySelector(new[]{
                        "Event/EventData/Data[@Name='QueryName']",
                        "Event/EventData/Data[@Name='InterfaceIndex']"}))
                using (var reader = new EventLogReader(new EventLogQuery(Channel,
                        PathType.LogName, xml) { ReverseDirection = true }))
                {
                    int i;
                    // Reads at most 64 matching records. The counter is declared outside the loop
                    // so the cap can be checked after it ends.
                    for (i = 0; i < 64; i++)
                    {
                        using (var record = reader.ReadEvent())
                        {
                            // Cancellation is checked inside the using block, so the record is
                            // still disposed when the exception is thrown.
                            token.ThrowIfCancellationRequested();
                            if (record == null) break;
                            if (record.TimeCreated == null) continue;
                            var values = ((EventLogRecord)record).GetPropertyValues(selector);
                            if (values.Count != 2) continue;
                            // The trailing dot is trimmed so both spellings map to the same host
                            // slot.
                            string host = Convert.ToString(values[0],
                                CultureInfo.InvariantCulture).TrimEnd('.');
                            int hostIndex=Array.FindIndex(Hosts,
                                h=>h.Equals(host,StringComparison.OrdinalIgnoreCase));
                            int idx;
                            // Skips unknown hosts, answers with a nonzero Code or a Protocol of 5,
                            // and indexes that are unparsable or not positive.
                            if(hostIndex<0 || answers[hostIndex].Code!=0
                                || answers[hostIndex].Protocol==5u
                                || !int.TryParse(Convert.ToString(values[1],
                                    CultureInfo.InvariantCulture), out idx)
                                || idx <= 0) continue;
                            var when=record.TimeCreated.Value.ToUniversalTime();
                            // Only events timed between the answer's start and finish, compared in
                            // UTC, are attributed to that query.
                            if(when>=answers[hostIndex].QueryStartedUtc
                                && when<=answers[hostIndex].QueryFinishedUtc)
                                indices[hostIndex].Add(idx);
                        }
                    }
                    // Reaching the cap means more matches may exist, so the method returns without
                    // assigning anything rather than decide from a partial set.
                    if (i == 64) return;
                }
                for(int i=0;i<indices.Length;i++){
                    if(samples[i]!=null && samples[i].Index>0)continue;
                    // Exactly one index yields an interface. Several distinct indexes leave the
                    // sample without an index but with a reason, so Describe reports that host as
                    // unresolved.
                    if(indices[i].Count==1)samples[i]=FromIndex(indices[i].First());
                    else if(indices[i].Count>1)
                        samples[i]=new DnsInterfaceObservation{Reason="同次解析时段有多个应答接口，无法唯一归属"};
                }
            }
            catch (Exception ex)
            {
                // Event log, IO, permission and interface-lookup failures leave the samples as
                // they were; cancellation and any other exception propagate.
                if (ex is EventLogException || ex is IOException
                    || ex is UnauthorizedAccessException || ex is System.Security.SecurityException
                    || ex is NetworkInformationException) return;
                throw;
            }
        }

        /// <summary>
        /// Builds the dns_servers check: one detail row per host, plus a headline counting the
        /// hosts with a captured interface.
        /// </summary>
        internal static CheckResult Describe(DnsInterfaceObservation[] samples,
            DateTime time, CheckResult resolver)
        {
            // A null array is treated as empty, so every host row reports missing evidence.
            samples = samples ?? new DnsInterfaceObservation[0];
            var observed=samples.Take(Hosts.Length).Where(s=>s!=null && s.Index>0).ToArray();
            var rows=new List<string>();
            for(int i=0;i<Hosts.Length;i++){
                // samples may be shorter than Hosts; any absent entry counts as missing.
                var s=i<samples.Length?samples[i]:null;
                string reason=s!=null && s.Index>0?Nic(s)+" · "+s.Source
                    :(s!=null && !string.IsNullOrWhiteSpace(s.Reason)?s.Reason
                        :"缺少可归属的接收接口记录");
                // A captured interface can still carry a Reason, which is appended after its
                // source.
                if(s!=null && s.Index>0 && !string.IsNullOrWhiteSpace(s.Reason))
                    reason+=" · "+s.Reason;
                rows.Add(Hosts[i]+" · "+reason);
            }
            string key, state;
            if (observed.Length == 0)
            {
                key = "接收网卡待确认";
                // With no interface evidence at all, the state is warn only when the resolver
                // check warned.
                state = resolver != null && resolver.State == "warn"
                    ? "warn" : "unknown";
            }
            else
            {
                key = observed.Length + "/2 个应答经 "
                      + string.Join("、", observed.Select(Nic).Distinct()) + " 返回";
                // Any non-tunnel interface warns, and ok needs both hosts observed on tunnels. For
                // example, one host on a TUN and one missing gives the headline 1/2 and the state
                // unknown.
                state = observed.Any(s => s.Tunnel == false) ? "warn"
                    : (observed.Length == 2 && observed.All(s => s.Tunnel == true))
                        ? "ok" : "unknown";
            }
            string value = time.ToString("HH:mm:ss") + " · " + key;
            // Value appends the resolver's value only when no interface was observed, while
            // DnsInterfaceSummary always holds just the time and the headline.
            return new CheckResult
            {
                Id = "dns_servers", Group = "出口与网络", Name = "DNS 泄漏",
                State = state, ObservedAt = time,
                Value = observed.Length > 0
                    ? value : value + (resolver == null ? "" : " · " + resolver.Value),
                UnknownReason = state == "unknown" ? "缺少完整接口证据" : null,
                DnsInterfaceSummary = value,
                DnsObservedInterface = observed.Length > 0,
                Detail = string.Join("\n", rows)
                    + "\n按接收网卡的类型和名称识别 TUN。只覆盖本机这两个域名在采样时段内匹配到的应答。网关之后的 DNS 转发不可见。"
                    + (resolver == null ? "" : "\n" + resolver.Detail),
            };
        }
    }

    /// <summary>
    /// Settings from one config file's dns section; each field stays null when its key is absent.
    /// </summary>
    sealed class FakeIpProfile
    {
        internal const string DefaultRange = "198.18.0.1/16";
        internal const string Benchmark = "198.18.0.0/15";
        internal string Mode;
        internal string Range;
        internal bool? Enabled;

        /// <summary>
        /// Scans line by line, dropping text after #. The section starts at a top-level dns: line
        /// and ends at the next unindented line. Only keys at the first indentation seen inside it
        /// are read, so nested keys are ignored. Returns null when none of the three keys was
        /// found.
        /// </summary>
        internal static FakeIpProfile Read(TextReader reader)
        {
            var profile = new FakeIpProfile();
            int? indent = null; bool inDns = false;
            string raw;
            while ((raw = reader.ReadLine()) != null)
            {
                var line = raw.Split('#')[0].TrimEnd();
                if (line.Length == 0) continue;
                // Indentation counts leading spaces only.
                int level = line.Length - line.TrimStart(' ').Length;
                if (level == 0)
                {
                    if (inDns) break;
                    inDns = line == "dns:"; continue;
                }
                if (!inDns) continue;
                if (indent == null) indent = level;
                if (level != indent.Value) continue;
                var match = Regex.Match(line.Substring(level),
                    "^(enable|enhanced-mode|fake-ip-range)\\s*:\\s*(.*?)\\s*$");
                if (!match.Success) continue;
                // Quotes are trimmed and the value is lowercased, so 'Fake-IP' reads as fake-ip.
                string value = match.Groups[2].Value.Trim('"', '\'').ToLowerInvariant();
                switch (match.Groups[1].Value)
                {
                    case "enable":
                        bool parsed; if (bool.TryParse(value, out parsed)) profile.Enabled = parsed;
                        break;
                    case "enhanced-mode":
                        // Any other mode is stored as a placeholder, which ComparisonRange treats
                        // as not fake-ip.
                        profile.Mode = value == "fake-ip" || value == "redir-host" ? value : "未知";
                        break;
                    case "fake-ip-range":
                        IPAddress ignored; int bits;
                        // An invalid range is kept as a marker string so that Ranges can drop it.
                        profile.Range = ParseRange(value, out ignored, out bits) ? value : "无效地址段";
                        break;
                }
            }
            return profile.Mode != null || profile.Enabled != null || profile.Range != null ? profile : null;
        }

        static bool ParseRange(string range, out IPAddress network, out int bits)
        {
            network = null; bits = 0;
            if (range == null || !Regex.IsMatch(range, "^(?:\\d{1,3}\\.){3}\\d{1,3}/\\d{1,2}$")) return false;
            var parts = range.Split('/');
            var octets = parts[0].Split('.');
            return octets.All(o => o.Length == 1 || o[0] != '0')
                && IPAddress.TryParse(parts[0], out network)
                && int.TryParse(parts[1], out bits) && bits <= 32;
        }

        internal static bool Contains(string range, IPAddress address)
        {
            IPAddress network; int bits;
            if (address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork
                || !ParseRange(range, out network, out bits)) return false;
            var value = address.GetAddressBytes();
            var start = network.GetAddressBytes();
            for (int i = 0; i < bits; i++)
                if (((value[i / 8] ^ start[i / 8]) & (128 >> (i % 8))) != 0) return false;
            return true;
        }

        internal string ComparisonRange
        {
            // Null when DNS is disabled or the mode is not fake-ip. A fake-ip profile without a
            // range uses DefaultRange, and the invalid-range marker passes through.
            get { return Enabled == false || Mode != "fake-ip" ? null : Range ?? DefaultRange; }
        }

        internal string Description
        {
            get
            {
                string mode = Mode ?? "未注明模式";
                if (Enabled == false) return "DNS 已关闭（" + mode + "）";
                return mode != "fake-ip" ? mode
                    : mode + (Range == null ? "，默认范围 198.18.0.1/16" : "，配置范围 " + Range);
            }
        }
    }
}
