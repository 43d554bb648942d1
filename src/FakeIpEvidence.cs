using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace GuardDesk
{
    sealed class FakeIpEvidence
    {
        internal readonly List<FakeIpProfile> Profiles = new List<FakeIpProfile>();
        internal bool ConfigReadFailed;

        internal string DiskSummary
        {
            get
            {
                // Profiles with identical descriptions appear once; a further clause notes configs
                // that could not be read.
                var modes = Profiles.Select(p => p.Description).Distinct().ToArray();
                string text = modes.Length == 0 ? "已知本机配置未提供可识别的 DNS 模式"
                    : "磁盘配置显示 " + string.Join(" / ", modes) + "，当前生效模式仍需结合解析核对";
                return text + (ConfigReadFailed ? "；部分配置无法读取。" : "。");
            }
        }

        internal string[] Ranges
        {
            get
            {
                // Return only the exact profiles with a usable disk range.  Missing range defaults to
                // 198.18.0.1/16; an invalid/unknown comparison candidate is omitted, not invented.
                var ranges = Profiles.Select(p => p.ComparisonRange)
                    .Where(r => r != null && r != "无效地址段").Distinct().ToArray();
                return ranges.Length > 0 ? ranges : new[] { FakeIpProfile.Benchmark };
            }
        }
    }

    sealed class FakeIpAnswer
    {
        internal int Code;
        internal IPAddress[] Addresses = new IPAddress[0];
        internal uint Protocol;
        internal string QuerySpelling;
        internal DateTime QueryStartedUtc, QueryFinishedUtc;
        internal IPAddress RespondingServer;

        /// <summary>
        /// Code 0 is included here along with the listed error codes.
        /// </summary>
        internal bool NoAddress
        {
            get { return Code == 0 || Code == 9003 || Code == 9501 || Code == 9701 || Code == 9714; }
        }

        internal string Outcome
        {
            get
            {
                // 9003 is tested before NoAddress because NoAddress also contains it; codes that
                // match nothing fall through to a generic label that includes the number.
                if (Code == 9003) return "域名不存在";
                if (NoAddress) return "没有 IPv4 记录";
                if (Code == 1460 || Code == 10060) return "解析超时";
                if (Code == 9002) return "DNS 服务器失败";
                if (Code == 9005) return "DNS 服务器拒绝查询";
                return "系统 DNS 错误 " + Code;
            }
        }
    }
}
