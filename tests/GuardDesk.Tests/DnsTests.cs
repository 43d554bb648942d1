/*
 * Exercises the DNS evidence code with hand-built inputs. Frame assembles Ethernet or bare IP
 * packets carrying one DNS question, and Run interprets the compiled capture filter as classic
 * BPF. The remaining facts feed fixed answers, packets, fake native submit callbacks and profile
 * text to the decoders and judges, and assert the row states and reasons they produce. The
 * legacy-query test drives the pending and timeout paths through delegates that write into the
 * native result buffer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace GuardDesk
{
    public class DnsTests
    {
        // 以太网或裸 IP 帧：UDP 上一条问句为 name 的 DNS 请求或应答。
        static byte[] Frame(bool ethernet, bool v6, bool reply, string name, byte protocol = 17, int serverPort = 53)
        {
            // Header: ID 0x1234, flags 0x81 0x80 for a reply or 0x01 0x80 for a query, one
            // question, and an answer count of 1 only for replies.
            var dns = new List<byte> { 0x12, 0x34, (byte)(reply ? 0x81 : 0x01), 0x80, 0, 1, 0, (byte)(reply ? 1 : 0), 0, 0, 0, 0 };
            foreach (string label in name.Split('.')) { dns.Add((byte)label.Length); dns.AddRange(Encoding.ASCII.GetBytes(label)); }
            // The root label ends the name, followed by QTYPE 1 and QCLASS 1.
            dns.AddRange(new byte[] { 0, 0, 1, 0, 1 });
            // Replies travel from serverPort to client port 50000 and queries go the other way, so
            // passing 5353 builds a reply that does not come from port 53.
            int client = 50000, from = reply ? serverPort : client, to = reply ? client : serverPort;
            // The UDP length is written as one byte, which is enough for the short names used
            // here; the checksum is left zero.
            var udp = new List<byte> { (byte)(from >> 8), (byte)from, (byte)(to >> 8), (byte)to, 0, (byte)(8 + dns.Count), 0, 0 };
            udp.AddRange(dns);
            byte[] server = IPAddress.Parse(v6 ? "2001:db8::53" : "10.0.0.53").GetAddressBytes();
            byte[] host = IPAddress.Parse(v6 ? "2001:db8::2" : "10.0.0.2").GetAddressBytes();
            var frame = new List<byte>();
            // Ethernet adds 12 zero MAC bytes and the IPv6 or IPv4 EtherType.
            if (ethernet) { frame.AddRange(new byte[12]); frame.AddRange(v6 ? new byte[] { 0x86, 0xdd } : new byte[] { 8, 0 }); }
            // IPv6 gets version 6, payload length, next header set to protocol, and hop limit 64.
            // IPv4 gets IHL 5, total length, zero fragment fields, TTL 64, protocol and a zero
            // checksum.
            if (v6) frame.AddRange(new byte[] { 0x60, 0, 0, 0, 0, (byte)udp.Count, protocol, 64 });
            else frame.AddRange(new byte[] { 0x45, 0, 0, (byte)(20 + udp.Count), 0, 0, 0, 0, 64, protocol, 0, 0 });
            frame.AddRange(reply ? server : host);
            frame.AddRange(reply ? host : server);
            frame.AddRange(udp);
            return frame.ToArray();
        }

        // 按 BPF 语义执行编译出的过滤器，返回截取长度（0 为丢弃）。
        static uint Run(DnsCaptureFilter.Instruction[] program, byte[] p)
        {
            uint a = 0, x = 0;
            // Halfword loads outside the packet throw just as byte loads do, and the catch turns
            // any out-of-range read into a drop.
            Func<long, uint> half = k => k + 1 < p.Length ? (uint)(p[k] << 8 | p[k + 1]) : throw new IndexOutOfRangeException();
            try
            {
                for (int pc = 0; ; pc++)
                {
                    var op = program[pc];
                    switch (op.Code)
                    {
                        // The opcodes are classic BPF: ldh abs, ldb abs, ldh ind (x + k), ldx msh
                        // (IP header length times 4), and k, jeq, jset and ret.
                        case 0x28: a = half(op.K); break;
                        case 0x30: a = p[op.K]; break;
                        case 0x48: a = half(x + op.K); break;
                        case 0xb1: x = (uint)(p[op.K] & 0xf) * 4; break;
                        case 0x54: a &= op.K; break;
                        // Jump offsets are relative to the next instruction, so after adding Jt or
                        // Jf, the loop's pc++ lands on the target.
                        case 0x15: pc += a == op.K ? op.Jt : op.Jf; break;
                        case 0x45: pc += (a & op.K) != 0 ? op.Jt : op.Jf; break;
                        case 0x06: return op.K;
                        // An unknown opcode fails the test instead of passing silently.
                        default: throw new InvalidOperationException("opcode " + op.Code);
                    }
                }
            }
            catch (IndexOutOfRangeException) { return 0; }
        }

        [Fact]
        public void DecodesQueriesAndRepliesForBothHosts()
        {
            // Medium 0 frames start with Ethernet and medium 19 frames start at the IP header,
            // matching how Frame is called. Host is 0 for gallebex.ai and 1 for api.anthropic.com,
            // while Spelling keeps the original case.
            DnsCaptureFilter.Packet query = DnsCaptureFilter.Decode(Frame(true, false, false, "GaLLebex.aI"), 0);
            Assert.Equal(new object[] { "10.0.0.2", "10.0.0.53", 50000, 0x1234, false, 0, "GaLLebex.aI", false },
                new object[] { query.Client, query.Server, query.Port, query.Id, query.Reply, query.Host, query.Spelling, query.IPv6 });
            DnsCaptureFilter.Packet reply = DnsCaptureFilter.Decode(Frame(false, true, true, "api.ANTHROPIC.com"), 19);
            Assert.Equal(new object[] { "2001:db8::2", "2001:db8::53", 50000, true, 1, "api.ANTHROPIC.com", true },
                new object[] { reply.Client, reply.Server, reply.Port, reply.Reply, reply.Host, reply.Spelling, reply.IPv6 });
            Assert.NotNull(DnsCaptureFilter.Decode(Frame(true, true, true, "gallebex.ai"), 0));
            Assert.NotNull(DnsCaptureFilter.Decode(Frame(false, false, false, "gallebex.ai"), 19));
        }

        [Fact]
        public void DecodeRejectsForeignAndMalformedFrames()
        {
            // Each case breaks one condition. They are an unlisted name, a listed name with an
            // extra label, TCP instead of UDP, a reply from port 5353, a bare IP frame decoded as
            // medium 0, and an IPv6 frame cut to 60 bytes, shorter than its 62 bytes of headers.
            Assert.Null(DnsCaptureFilter.Decode(Frame(true, false, false, "example.com"), 0));
            Assert.Null(DnsCaptureFilter.Decode(Frame(true, false, false, "gallebex.ai.evil"), 0));
            Assert.Null(DnsCaptureFilter.Decode(Frame(true, false, false, "gallebex.ai", 6), 0));
            Assert.Null(DnsCaptureFilter.Decode(Frame(true, false, true, "gallebex.ai", 17, 5353), 0));
            Assert.Null(DnsCaptureFilter.Decode(Frame(false, false, false, "gallebex.ai"), 0));
            Assert.Null(DnsCaptureFilter.Decode(Frame(true, true, false, "gallebex.ai").Take(60).ToArray(), 0));
        }

        [Fact]
        public void FilterPassesDnsOverUdpOnlyWithTheSnapLength()
        {
            // The filter keeps every DNS-over-UDP frame with a 160-byte snap, including unlisted
            // names, and drops TCP and non-53 replies.
            foreach (int medium in new[] { 0, 19 })
                foreach (bool v6 in new[] { false, true })
                {
                    DnsCaptureFilter.Instruction[] program = DnsCaptureFilter.Compile(medium);
                    Assert.Equal(160u, Run(program, Frame(medium == 0, v6, false, "example.com")));
                    Assert.Equal(160u, Run(program, Frame(medium == 0, v6, true, "gallebex.ai")));
                    Assert.Equal(0u, Run(program, Frame(medium == 0, v6, false, "gallebex.ai", 6)));
                    Assert.Equal(0u, Run(program, Frame(medium == 0, v6, true, "gallebex.ai", 17, 5353)));
                }
            byte[] fragment = Frame(true, false, false, "gallebex.ai");
            // Byte 21 is the low byte of the IPv4 fragment offset behind the 14-byte Ethernet
            // header. Setting it to 8 marks a later fragment, which carries no UDP header and must
            // be dropped.
            fragment[21] = 8;
            Assert.Equal(0u, Run(DnsCaptureFilter.Compile(0), fragment));
        }

        static FakeIpAnswer Answer(uint protocol, string server, params string[] addresses)
        {
            return new FakeIpAnswer { Protocol = protocol, RespondingServer = server == null ? null : IPAddress.Parse(server),
                Addresses = addresses.Select(IPAddress.Parse).ToArray() };
        }

        [Fact]
        public void DnsSampleJudgesResponderRoutes()
        {
            DateTime now = DateTime.Now;
            Func<IPAddress, bool?> route = ip => ip.ToString() == "10.0.0.1" ? (bool?)true : ip.ToString() == "8.8.8.8" ? false : (bool?)null;
            Assert.Equal("ok", NetworkEvidence.DnsSample(new[] { Answer(1, "10.0.0.1"), Answer(1, "10.0.0.1") }, now, route).State);
            // One answer from outside the tunnel turns the sample into warn with 旁路 in the value.
            CheckResult leak = NetworkEvidence.DnsSample(new[] { Answer(1, "10.0.0.1"), Answer(1, "8.8.8.8") }, now, route);
            Assert.Equal("warn", leak.State);
            Assert.Contains("旁路", leak.Value);
            // Answers over protocols 3 and 5 also give warn. A loopback responder with a missing
            // answer gives info, two answers without a responder give unknown with the fallback
            // text appended, and a protocol-0 answer gives no row.
            Assert.Equal("warn", NetworkEvidence.DnsSample(new[] { Answer(3, "8.8.8.8"), Answer(5, null) }, now, route).State);
            Assert.Equal("info", NetworkEvidence.DnsSample(new[] { Answer(1, "127.0.0.1"), null }, now, route).State);
            CheckResult silent = NetworkEvidence.DnsSample(new[] { Answer(1, null), Answer(1, null) }, now, route, () => "候选");
            Assert.Equal("unknown", silent.State);
            Assert.EndsWith("候选", silent.Value);
            Assert.Null(NetworkEvidence.DnsSample(new[] { Answer(0, null) }, now, route));
        }

        [Fact]
        public void CombineDnsPrefersFreshEvidence()
        {
            var passive = new CheckResult { Id = "dns_servers", State = "unknown", Value = "无记录", Detail = "p", UnknownReason = "缺少路径证据" };
            CheckResult fresh = new CheckResult { Id = "dns_servers", State = "ok", Value = "样本", Detail = "d", ObservedAt = DateTime.Now, DnsObservedInterface = true, DnsInterfaceSummary = "s" };
            // A fresh sample replaces the passive row; with no sample, the same passive instance
            // comes back.
            Assert.Equal("样本", NetworkEvidence.CombineDns(passive, fresh).Value);
            Assert.Same(passive, NetworkEvidence.CombineDns(passive, null));
            // A sample six minutes old counts as expired, and combining the expired row again
            // returns that very row.
            fresh.ObservedAt = DateTime.Now.AddMinutes(-6);
            CheckResult expired = NetworkEvidence.CombineDns(passive, fresh);
            Assert.Equal("采样已过期", expired.UnknownReason);
            Assert.Same(expired, NetworkEvidence.CombineDns(expired, fresh));
            // A recent system warn row keeps warn next to an ok sample and adds a note to the
            // interface summary.
            var warned = new CheckResult { Id = "dns_servers", State = "warn", Value = "系统", Detail = "x", ObservedAt = DateTime.Now.AddSeconds(-1) };
            fresh.ObservedAt = DateTime.Now;
            CheckResult mixed = NetworkEvidence.CombineDns(warned, fresh);
            Assert.Equal("warn", mixed.State);
            Assert.Equal("s · 另有系统应答接口告警", mixed.DnsInterfaceSummary);
        }

        [Fact]
        public void DescribeNeedsBothAnswersOnTunnels()
        {
            DateTime now = DateTime.Now;
            Func<bool?, DnsInterfaceObservation> nic = tunnel => new DnsInterfaceObservation { Index = 7, Name = "Meta", Tunnel = tunnel, Source = "Npcap" };
            // Only two tunnel observations give ok. One non-tunnel observation gives warn, and a
            // missing observation gives unknown.
            Assert.Equal("ok", DnsReceiveEvidence.Describe(new[] { nic(true), nic(true) }, now, null).State);
            Assert.Equal("warn", DnsReceiveEvidence.Describe(new[] { nic(true), nic(false) }, now, null).State);
            Assert.Equal("unknown", DnsReceiveEvidence.Describe(new[] { nic(true), null }, now, null).State);
            // Without observations, the fallback row's warn state is kept and the detail notes the
            // missing interface record.
            CheckResult none = DnsReceiveEvidence.Describe(null, now, new CheckResult { State = "warn", Value = "v", Detail = "d" });
            Assert.Equal("warn", none.State);
            Assert.Contains("缺少可归属的接收接口记录", none.Detail);
        }

        [Fact]
        public void ObserverMatchesOnlyTheOneTransactionOfEachQuery()
        {
            // The first answer's query window runs from 0 to 50 ms, and the packets at 10 and 20
            // ms fall inside it with the same spelling.
            DateTime start = DateTime.UtcNow;
            var answers = new[] {
                new FakeIpAnswer { Protocol = 1, QuerySpelling = "gaLLebex.ai", QueryStartedUtc = start, QueryFinishedUtc = start.AddMilliseconds(50) },
                new FakeIpAnswer { Protocol = 3, QuerySpelling = "API.anthropic.com", QueryStartedUtc = start, QueryFinishedUtc = start } };
            Func<bool, int, DnsCaptureFilter.Packet> packet = (reply, id) => new DnsCaptureFilter.Packet {
                Client = "10.0.0.2", Server = "10.0.0.53", Port = 50000, Id = id, Reply = reply, Host = 0, Spelling = "gaLLebex.ai",
                Index = 9, Name = "Meta", Tunnel = true, Time = start.AddMilliseconds(reply ? 20 : 10) };
            // One query and reply pair with ID 1 attributes the first answer to interface 9 and
            // its tunnel flag. The second answer used protocol 3 and is marked as DoH.
            DnsInterfaceObservation[] seen = DnsInterfaceObserver.Match(new List<DnsCaptureFilter.Packet> { packet(false, 1), packet(true, 1) }, answers, "无");
            Assert.Equal(9, seen[0].Index);
            Assert.True(seen[0].Tunnel);
            Assert.Equal("本次响应使用 DoH，UDP 网卡观测不适用", seen[1].Reason);
            // A second query with ID 2 in the same window makes the match ambiguous, so the index
            // falls back to 0.
            DnsInterfaceObservation[] twice = DnsInterfaceObserver.Match(new List<DnsCaptureFilter.Packet> { packet(false, 1), packet(true, 1), packet(false, 2) }, answers, "无");
            Assert.Equal(0, twice[0].Index);
            Assert.Equal("本次采样存在多个匹配的 DNS 事务或接收接口", twice[0].Reason);
            // A reply without its query matches nothing, so the caller's fallback reason is used.
            Assert.Equal("无", DnsInterfaceObserver.Match(new List<DnsCaptureFilter.Packet> { packet(true, 1) }, answers, "无")[0].Reason);
        }

        [Fact]
        public void LegacyQueryHandlesDonePendingAndTimedOut()
        {
            // freed counts name-buffer releases, and cancelled counts native cancel calls.
            int freed = 0, cancelled = 0;
            Func<FakeIpDns.Submit, int, FakeIpAnswer> query = (submit, timeout) => FakeIpDns.QueryLegacy("gallebex.ai", 0x888, CancellationToken.None,
                submit, cancel => ++cancelled, timeout, name => { Marshal.FreeHGlobal(name); freed++; }, records => { });
            // An immediate code is returned as is, and the name is freed at once.
            Assert.Equal(9003, query((ref FakeIpDns.Request r, IntPtr result, IntPtr cancel) => 9003, 1000).Code);
            Assert.Equal(1, freed);
            // The fake submit writes 9501 into the result buffer at offset 4 and completes from
            // another thread, as a pending native query would. The name is freed after that
            // completion.
            FakeIpAnswer pending = query((ref FakeIpDns.Request r, IntPtr result, IntPtr cancel) =>
            {
                Assert.Equal("gallebex.ai.", Marshal.PtrToStringUni(r.Name));
                IntPtr context = r.Context;
                Marshal.WriteInt32(result, 4, 9501);
                Task.Run(() => FakeIpDns.Complete(context, result));
                return 9506;
            }, 5000);
            Assert.Equal(9501, pending.Code);
            Assert.Equal("没有 IPv4 记录", pending.Outcome);
            Assert.Equal(2, freed);
            // A submit that stays pending past a 50 ms timeout gives 1460 and one cancel call. The
            // name stays allocated because release waits for a completion that never comes here.
            Assert.Equal(1460, query((ref FakeIpDns.Request r, IntPtr result, IntPtr cancel) => 9506, 50).Code);
            Assert.Equal(1, cancelled);
            Assert.Equal(2, freed);
        }

        [Fact]
        public void FakeIpRowComparesCachedAnswersWithProfileRanges()
        {
            var evidence = new FakeIpEvidence();
            evidence.Profiles.Add(FakeIpProfile.Read(new StringReader("dns:\n  enable: true\n  enhanced-mode: fake-ip\n  fake-ip-range: 28.0.0.1/8\n")));
            CheckResult fake = LocalAudit.FakeIp(new[] { Answer(0, null, "28.0.0.9"), Answer(0, null, "28.1.2.3") }, evidence);
            Assert.Equal("ok", fake.State);
            Assert.Equal(new bool?[] { true, true }, fake.FakeIpMatches);
            Assert.NotNull(fake.ObservedAt);
            CheckResult real = LocalAudit.FakeIp(new[] { Answer(0, null, "28.0.0.9"), Answer(0, null, "198.18.0.5") }, evidence);
            Assert.Equal("warn", real.State);
            Assert.Equal(new bool?[] { true, false }, real.FakeIpMatches);
            // With only the error codes 9501 and 9701, the cache counts as empty. With one
            // timed-out answer next to a real one, the result is only incomplete.
            CheckResult empty = LocalAudit.FakeIp(new[] { new FakeIpAnswer { Code = 9501 }, new FakeIpAnswer { Code = 9701 } }, new FakeIpEvidence());
            Assert.Equal(new object[] { "unknown", true, "未取得地址" }, new object[] { empty.State, empty.FakeIpCacheEmpty, empty.UnknownReason });
            CheckResult failed = LocalAudit.FakeIp(new[] { new FakeIpAnswer { Code = 1460 }, Answer(0, null, "198.18.0.5") }, new FakeIpEvidence());
            Assert.Equal(new object[] { "unknown", false, "应答不全" }, new object[] { failed.State, failed.FakeIpCacheEmpty, failed.UnknownReason });
        }

        [Fact]
        public void ProfileReaderTakesOnlyTheTopLevelDnsSection()
        {
            // Keys under nameserver-policy or in the tun section are ignored, and an inline #
            // comment and the quotes are stripped. Range and ComparisonRange both come from
            // fake-ip-range.
            FakeIpProfile profile = FakeIpProfile.Read(new StringReader("mode: rule\ndns:\n  enable: true # on\n  enhanced-mode: 'fake-ip'\n  nameserver-policy:\n    enable: false\n  fake-ip-range: 198.18.0.1/16\ntun:\n  enable: false\n"));
            Assert.Equal(new object[] { true, "fake-ip", "198.18.0.1/16", "198.18.0.1/16" }, new object[] { profile.Enabled, profile.Mode, profile.Range, profile.ComparisonRange });
            // A zero-padded octet makes the range invalid, redir-host mode leaves no comparison
            // range, and text without a dns section gives no profile.
            Assert.Equal("无效地址段", FakeIpProfile.Read(new StringReader("dns:\n  fake-ip-range: 010.0.0.0/8\n")).Range);
            Assert.Null(FakeIpProfile.Read(new StringReader("dns:\n  enhanced-mode: redir-host\n")).ComparisonRange);
            Assert.Null(FakeIpProfile.Read(new StringReader("tun:\n  enable: true\n")));
        }

        [Fact]
        public void ActiveResolutionWithoutWindowsDnsGivesAnUnknownRow()
        {
            // Passing true gives an unknown dns.fakeip row that is still stamped with an
            // observation time.
            CheckResult row = LocalAudit.ResolveFakeIp(CancellationToken.None, true);
            Assert.Equal(new object[] { "dns.fakeip", "unknown", "解析不可用", true }, new object[] { row.Id, row.State, row.UnknownReason, row.AutomaticFakeIp });
            Assert.NotNull(row.ObservedAt);
        }
    }
}
