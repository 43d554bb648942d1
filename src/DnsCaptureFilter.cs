/*
 * Builds a classic BPF program that keeps only first-fragment UDP packets to or from port 53. It
 * also decodes captured frames into Packet records when they carry a single-question DNS query or
 * reply for one of the probe hosts. The filter never looks at the DNS payload, so Decode repeats
 * the header checks and then parses the question. Both methods take the same medium value, which
 * decides whether a 14-byte Ethernet header comes before IP.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;

namespace GuardDesk
{
    // Npcap 观测用的 BPF 过滤器与报文解码：只取 UDP 53 上问句为两个服务域名的 DNS 请求与应答。
    internal static class DnsCaptureFilter
    {
        internal static string[] Hosts { get { return DnsReceiveEvidence.Hosts; } }

        /// <summary>
        /// Sequential layout of one classic BPF instruction: a 16-bit opcode, true and false jump
        /// offsets, and a 32-bit constant.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct Instruction { internal ushort Code; internal byte Jt, Jf; internal uint K; }

        /// <summary>
        /// Decode fills the addresses, client port, DNS id, direction, host index and exact
        /// spelling. Name, Time, Index and Tunnel keep their defaults there.
        /// </summary>
        internal sealed class Packet
        {
            internal string Client, Server, Spelling, Name;
            internal int Port, Id, Host, Index;
            internal bool Reply, IPv6, Tunnel;
            internal DateTime Time;
        }

        // medium 0 为以太网，19 为裸 IP；接受的报文截取前 160 字节。
        internal static Instruction[] Compile(int medium)
        {
            uint b = medium == 0 ? 14u : 0u;
            var steps = new List<Tuple<ushort, uint, string, string>>();
            var labels = new Dictionary<string, int>();
            Action<ushort, uint, string, string> op = (code, k, yes, no) => steps.Add(Tuple.Create(code, k, yes, no));
            // On Ethernet, this loads the EtherType halfword at offset 12 and branches on IPv4 or
            // IPv6. On raw IP, it loads the first byte, masks the version nibble and compares it
            // with 4 or 6.
            if (medium == 0) { op(0x28, 12, null, null); op(0x15, 0x0800, "v4", null); op(0x15, 0x86dd, "v6", "no"); }
            else { op(0x30, 0, null, null); op(0x54, 0xf0, null, null); op(0x15, 0x40, "v4", null); op(0x15, 0x60, "v6", "no"); }
            labels["v4"] = steps.Count;
            op(0x30, b + 9, null, null); op(0x15, 17, null, "no");          // UDP
            // jset on the 13-bit fragment offset rejects every fragment after the first, since
            // only the first carries the UDP header.
            op(0x28, b + 6, null, null); op(0x45, 0x1fff, "no", null);      // 首个分片
            op(0xb1, b, null, null);                                         // X = IP 头长度
            // Indirect halfword loads at X + b read the UDP source port, then the destination
            // port; if either equals 53, the packet is accepted.
            op(0x48, b, null, null); op(0x15, 53, "ok", null);
            op(0x48, b + 2, null, null); op(0x15, 53, "ok", "no");
            labels["v6"] = steps.Count;
            // For IPv6, UDP must be the immediate next header, so the ports sit at fixed offsets
            // 40 and 42 past the IP header.
            op(0x30, b + 6, null, null); op(0x15, 17, null, "no");
            op(0x28, b + 40, null, null); op(0x15, 53, "ok", null);
            op(0x28, b + 42, null, null); op(0x15, 53, "ok", "no");
            labels["ok"] = steps.Count; op(0x06, 160, null, null);
            labels["no"] = steps.Count; op(0x06, 0, null, null);
            // Jump offsets count from the next instruction. A step at index 1 that targets label
            // index 3 gets 3 − 1 − 1 = 1. A null label gives 0, which falls through.
            return steps.Select((s, i) => new Instruction
            {
                Code = s.Item1, K = s.Item2,
                Jt = s.Item3 == null ? (byte)0 : (byte)(labels[s.Item3] - i - 1),
                Jf = s.Item4 == null ? (byte)0 : (byte)(labels[s.Item4] - i - 1)
            }).ToArray();
        }

        internal static Packet Decode(byte[] frame, int medium)
        {
            int ip = medium == 0 ? 14 : 0;
            if (frame == null || frame.Length < ip + 1 || (medium == 0 && frame.Length < 14)) return null;
            int version = frame[ip] >> 4, udp;
            if (medium == 0 && Word(frame, 12) != (version == 6 ? 0x86dd : 0x0800)) return null;
            byte[] source, target;
            if (version == 4)
            {
                udp = ip + (frame[ip] & 0xf) * 4;
                if (frame.Length < ip + 20 || frame[ip + 9] != 17 || (Word(frame, ip + 6) & 0x1fff) != 0) return null;
                source = Slice(frame, ip + 12, 4); target = Slice(frame, ip + 16, 4);
            }
            else if (version == 6)
            {
                udp = ip + 40;
                if (frame.Length < udp || frame[ip + 6] != 17) return null;
                source = Slice(frame, ip + 8, 16); target = Slice(frame, ip + 24, 16);
            }
            else return null;
            int dns = udp + 8;
            // The full 12-byte DNS header must be present, and the question count must be exactly
            // 1.
            if (frame.Length < dns + 12 || Word(frame, dns + 4) != 1) return null;
            int from = Word(frame, udp), to = Word(frame, udp + 2);
            // The QR bit of the flags byte separates replies from queries. A reply must come from
            // port 53, and a query must go to port 53.
            bool reply = (frame[dns + 2] & 0x80) != 0;
            if (reply ? from != 53 : to != 53) return null;
            var spelling = new StringBuilder();
            // Reads length-prefixed labels up to the zero root label. A length above 63 (which
            // includes compression pointers) or a label that runs past the frame rejects the
            // packet.
            for (int at = dns + 12; ; )
            {
                if (at >= frame.Length) return null;
                int length = frame[at++];
                if (length == 0) break;
                if (length > 63 || at + length > frame.Length) return null;
                if (spelling.Length > 0) spelling.Append('.');
                spelling.Append(Encoding.ASCII.GetString(frame, at, length));
                at += length;
            }
            string name = spelling.ToString();
            int host = Array.FindIndex(Hosts, h => h.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (host < 0) return null;
            string sourceAddress = new IPAddress(source).ToString(), targetAddress = new IPAddress(target).ToString();
            // For a reply the client is the destination, so the addresses and port are taken from
            // the side that sent the query.
            return new Packet
            {
                Client = reply ? targetAddress : sourceAddress, Server = reply ? sourceAddress : targetAddress, Port = reply ? to : from,
                Id = Word(frame, dns), Reply = reply, Host = host, Spelling = name, IPv6 = version == 6
            };
        }

        static int Word(byte[] frame, int at) { return frame[at] << 8 | frame[at + 1]; }

        static byte[] Slice(byte[] frame, int at, int length)
        {
            var part = new byte[length];
            Buffer.BlockCopy(frame, at, part, 0, length);
            return part;
        }
    }
}
