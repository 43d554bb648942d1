/*
 * Reports how Windows DNS encryption (DoH) is configured for each active adapter's DNS servers,
 * and merges that into a policy check result. Inspect walks up, non-loopback adapters and builds
 * one Resolver per distinct DNS address per address family. ReadInterface and AddProperties then
 * fill each Resolver's Modes or InterfaceError from native per-interface settings. GetCatalog
 * supplies the system DoH template table from WMI, sharing one read behind a lock and refreshing
 * it at most every 15 seconds. Result folds policy text, modes, template matches and errors into
 * the passed CheckResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Management;
using System.Threading;
using System.Threading.Tasks;

namespace GuardDesk {
  static class DnsEncryption {
    /// <summary>
    /// Guards catalogTask and catalogStarted so concurrent callers share one WMI read instead of
    /// each starting their own.
    /// </summary>
    private static readonly object CatalogLock = new object();
    private static Task<Catalog> catalogTask;
    private static DateTime catalogStarted;

    internal sealed class Template {
      internal bool? AutoUpgrade;
      internal bool? AllowFallback;
    }

    /// <summary>
    /// Address holds AddressKey text so it compares equal to catalog keys and native entries; Modes
    /// keeps distinct mode texts; InterfaceError marks options that could not be fully read.
    /// </summary>
    internal sealed class Resolver {
      internal string Label;
      internal string Address;
      internal string InterfaceError;
      internal readonly List<string> Modes = new List<string>();
    }

    private sealed class Catalog {
      internal readonly Dictionary<string, Template> Entries = new Dictionary<string, Template>();
      internal string Error;
    }

    /// <summary>
    /// The struct passed by ref comes back with pointer fields that FreeInterfaceDnsSettings must
    /// release once they have been read.
    /// </summary>
    [DllImport("iphlpapi.dll", EntryPoint = "GetInterfaceDnsSettings", ExactSpelling = true)]
    private static extern uint GetInterfaceDnsSettings(Guid id, ref InterfaceSettings settings);

    [DllImport("iphlpapi.dll", EntryPoint = "FreeInterfaceDnsSettings", ExactSpelling = true)]
    private static extern void FreeInterfaceDnsSettings(ref InterfaceSettings settings);

    /// <summary>
    /// Sequential layout mirrors the native struct field for field, so reordering or retyping any
    /// field shifts every later offset.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct InterfaceSettings {
      internal uint Version;
      internal ulong Flags;
      internal IntPtr Domain;
      internal IntPtr NameServer;
      internal IntPtr SearchList;
      internal uint RegistrationEnabled;
      internal uint RegisterAdapterName;
      internal uint EnableLLMNR;
      internal uint QueryAdapterName;
      internal IntPtr ProfileNameServer;
      internal uint DisableUnconstrainedQueries;
      internal IntPtr SupplementalSearchList;
      /// <summary>
      /// ServerCount and ProfileCount give how many ServerProperty records follow Servers and
      /// ProfileServers.
      /// </summary>
      internal uint ServerCount;
      internal IntPtr Servers;
      internal uint ProfileCount;
      internal IntPtr ProfileServers;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct ServerProperty {
      internal uint Version;
      internal uint ServerIndex;
      internal uint Type;
      internal IntPtr Property;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct DohSettings {
      internal IntPtr Template;
      internal ulong Flags;
    }

    /// <summary>
    /// Round-trips through the raw bytes so the key drops any IPv6 scope id, letting addresses from
    /// different sources compare as equal strings; for example, fe80::1%12 becomes fe80::1.
    /// </summary>
    private static string AddressKey(IPAddress address) {
      return new IPAddress(address.GetAddressBytes()).ToString();
    }

    /// <summary>
    /// Rows with an unparsable address or a blank template are skipped, and a later row for the
    /// same normalized address overwrites an earlier one.
    /// </summary>
    private static Catalog ReadCatalog() {
      var result=new Catalog();
      try {
        var options=new EnumerationOptions{Timeout=TimeSpan.FromSeconds(2),Rewindable=false};
        using (var searcher=new ManagementObjectSearcher(
                "root\\StandardCimv2",
                "SELECT ServerAddress,DohTemplate,AutoUpgrade,AllowFallbackToUdp FROM MSFT_DNSClientDohServerAddress",
                options)) using (var rows=searcher.Get()) foreach (ManagementBaseObject row in rows) using (row) {
          IPAddress address;
          if (!IPAddress.TryParse(row["ServerAddress"] as string,out address) ||
              string.IsNullOrWhiteSpace(row["DohTemplate"] as string)) continue;
          result.Entries[AddressKey(address)]=new Template{
            AutoUpgrade=row["AutoUpgrade"] as bool?,
            AllowFallback=row["AllowFallbackToUdp"] as bool?
          };
        }
      } catch (ManagementException error) {
        // A missing class or namespace means this Windows lacks the template interface; other WMI
        // errors keep their status code in the message.
        result.Error=error.ErrorCode==ManagementStatus.InvalidClass || error.ErrorCode==ManagementStatus.InvalidNamespace?
          "当前 Windows 未提供系统模板接口":
          "系统模板读取失败（"+error.ErrorCode+"）";
      } catch (UnauthorizedAccessException) {
        result.Error="系统模板读取权限不足";
      } catch (COMException) {
        result.Error="系统模板服务不可用";
      }
      return result;
    }

    private static Catalog GetCatalog() {
      Task<Catalog> task;
      lock (CatalogLock) {
        // A read that is still running is never replaced; a finished one is reused for 15 seconds.
        // For example, a read started at 0 s is reused at 10 s, and a call at 16 s starts a new
        // read.
        if (catalogTask==null || catalogTask.IsCompleted && DateTime.UtcNow>=catalogStarted.AddSeconds(15)) {
          catalogStarted=DateTime.UtcNow;
          catalogTask=Task.Factory.StartNew(ReadCatalog,CancellationToken.None,TaskCreationOptions.None,TaskScheduler.Default);
        }
        task=catalogTask;
      }
      try {
        // The wait runs outside the lock, and a read that times out keeps running, so a later call
        // can get its result.
        return task.Wait(1200)?task.Result:new Catalog{Error="系统模板读取超时"};
      } catch (AggregateException) {
        return new Catalog{Error="系统模板读取失败"};
      }
    }

    /// <summary>
    /// Checks in order: low two bits 1, then low two bits 2 with a template, then zero flags, then
    /// bit 16 with the low bits clear, and otherwise unrecognized. Bit 4 decides the fallback
    /// wording in the first two cases only. Flags 6 with a template gives manual with fallback
    /// allowed; flags 2 without a template ends as unrecognized.
    /// </summary>
    internal static string AdapterMode(ulong flags,bool hasTemplate) {
      var fallback=(flags&4UL)!=0?"允许明文回退":"禁止明文回退";
      if ((flags&3UL)==1UL)
        return "自动选用系统 DoH 模板，"+fallback;
      if ((flags&3UL)==2UL && hasTemplate)
        return "手动 DoH 模板，"+fallback;
      if (flags==0UL) return "网卡未启用 DoH";
      if ((flags&16UL)!=0 && (flags&3UL)==0)
        return "已配置加密解析器发现（DDR）";
      return "网卡 DoH 选项无法识别";
    }

    internal static void AddProperties(IntPtr names,uint count,IntPtr entries,List<Resolver> resolvers) {
      if (count==0) return;
      // Null pointers or more than 4096 records mark every resolver as incomplete, and nothing is
      // read.
      if (names==IntPtr.Zero || entries==IntPtr.Zero || count>4096) {
        foreach (var resolver in resolvers) resolver.InterfaceError="网卡返回的属性表不完整";
        return;
      }
      var servers=(Marshal.PtrToStringUni(names) ?? "")
        .Split(new[]{',',' ','\t','\r','\n'},StringSplitOptions.RemoveEmptyEntries);
      var size=Marshal.SizeOf(typeof(ServerProperty));
      for (int index=0;index<count;index++) {
        // Records are contiguous, so each is read at entries plus index times the managed struct
        // size.
        var value=(ServerProperty)Marshal.PtrToStructure(IntPtr.Add(entries,size*index),typeof(ServerProperty));
        if (value.Type!=1) continue;
        IPAddress address;
        // An entry that can't be tied to a single server puts the error on every resolver of this
        // adapter and family.
        if (value.ServerIndex>=servers.Length || !IPAddress.TryParse(servers[value.ServerIndex],out address)) {
          foreach (var other in resolvers) other.InterfaceError="网卡 DNS 属性缺少对应地址";
          continue;
        }
        var resolver=resolvers.FirstOrDefault(x => x.Address==AddressKey(address));
        if (resolver==null) continue;
        if (value.Version!=1 || value.Property==IntPtr.Zero) {
          resolver.InterfaceError="网卡 DoH 属性无法读取";
          continue;
        }
        var option=(DohSettings)Marshal.PtrToStructure(value.Property,typeof(DohSettings));
        var template=option.Template==IntPtr.Zero?null:Marshal.PtrToStringUni(option.Template);
        var mode=AdapterMode(option.Flags,!string.IsNullOrWhiteSpace(template));
        // Modes are kept distinct because the primary and profile lists can report the same
        // server.
        if (!resolver.Modes.Contains(mode)) resolver.Modes.Add(mode);
      }
    }

    /// <summary>
    /// Returns a message for the caller to put on every resolver, or null once both lists have been
    /// passed to AddProperties.
    /// </summary>
    private static string ReadInterface(string id,bool ipv6,List<Resolver> resolvers) {
      Guid guid;
      if (!Guid.TryParse(id,out guid)) return "网卡标识无法读取";
      var request=new InterfaceSettings{
        Version=3,
        Flags=ipv6?1UL:0UL
      };
      uint result;
      try {
        result=GetInterfaceDnsSettings(guid,ref request);
      } catch (EntryPointNotFoundException) {
        return "当前 Windows 未提供网卡 DoH 接口";
      } catch (DllNotFoundException) {
        return "网卡 DoH 接口不可用";
      }
      // Nonzero statuses return before the try block, so FreeInterfaceDnsSettings runs only after
      // a successful call.
      if (result==5) return "网卡 DoH 选项读取权限不足";
      if (result==50 || result==87 || result==1306) return "当前 Windows 未提供此网卡的 DoH 选项";
      if (result!=0) return "网卡 DoH 选项读取失败（Windows "+result+"）";
      try {
        AddProperties(request.NameServer,request.ServerCount,request.Servers,resolvers);
        AddProperties(request.ProfileNameServer,request.ProfileCount,request.ProfileServers,resolvers);
      } finally { FreeInterfaceDnsSettings(ref request); }
      return null;
    }

    internal static CheckResult Inspect(CheckResult policy) {
      int active=0;
      var errors=new List<string>();
      var resolvers=new List<Resolver>();
      try {
        // Every up adapter counts toward active even if its DNS read fails, which lets Result tell
        // no active adapter apart from no DNS address.
        foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces().Where(x =>
            x.OperationalStatus==OperationalStatus.Up && x.NetworkInterfaceType!=NetworkInterfaceType.Loopback)) {
          active++;
        try {
          var properties=adapter.GetIPProperties();
          // Grouping by family lets each group be read with the matching IPv4 or IPv6 native
          // request.
          foreach (var group in properties.DnsAddresses.Cast<IPAddress>().GroupBy(x => x.AddressFamily)) {
            bool isIpv6=group.Key==AddressFamily.InterNetworkV6;
            var addresses=group.Select(AddressKey).Distinct()
              .Except(new[]{"0.0.0.0","::","fec0:0:0:ffff::1","fec0:0:0:ffff::2","fec0:0:0:ffff::3"});
            string label=adapter.Name;
            try {
              var v6=isIpv6?properties.GetIPv6Properties():null;var v4=isIpv6?null:properties.GetIPv4Properties();
              if (v6!=null) label="接口 #"+v6.Index;
              if (v4!=null) label="接口 #"+v4.Index;
            } catch (NetworkInformationException) {}
            // The lambda increments number as ToList enumerates, so labels run DNS 1, DNS 2 in
            // address order.
            int number=0;
            var adapterResolvers=addresses.Select(server => new Resolver{
              Address=server,
              Label=label+" · IPv"+(isIpv6?"6":"4")+" DNS "+(++number)
            }).ToList();
            if (adapterResolvers.Count==0) continue;
            string interfaceError=ReadInterface(adapter.Id,isIpv6,adapterResolvers);
            // When the native read fails, every resolver in this group gets the same message.
            if (interfaceError!=null) foreach (var resolver in adapterResolvers) resolver.InterfaceError=interfaceError;
            resolvers.AddRange(adapterResolvers);
          }
        } catch (NetworkInformationException) {
          errors.Add(adapter.Name+" 的 DNS 地址读取失败");
        } catch (UnauthorizedAccessException) {
          errors.Add(adapter.Name+" 的 DNS 地址读取权限不足");
        }
        }
      } catch (NetworkInformationException) {
        errors.Add("活动网卡列表读取失败");
      } catch (UnauthorizedAccessException) {
        errors.Add("活动网卡列表读取权限不足");
      }
      // The catalog is read only when there is something to match; an empty Catalog carries no
      // error and adds no uncertainty.
      var catalog=resolvers.Count>0?GetCatalog():new Catalog();
      return Result(policy,active,resolvers,catalog.Entries,catalog.Error,errors);
    }

    internal static CheckResult Result(CheckResult policy,int active,List<Resolver> resolvers,
        Dictionary<string,Template> catalog,string catalogError,List<string> errors) {
      var policyText=policy.State=="info"?policy.Value:policy.UnknownReason=="无策略记录"?
        "未配置 DoH 组策略":policy.UnknownReason;
      var detail=new List<string>{policyText};
      var modes=new List<string>();
      // known starts true only when the policy gave a value; uncertain starts true on collected
      // errors, a catalog error, or an unknown policy for any reason other than having no record.
      bool known=policy.State=="info",uncertain=errors.Count>0 || catalogError!=null || (policy.State=="unknown" && policy.UnknownReason!="无策略记录");
      foreach (var resolver in resolvers) {
        Template template;
        bool match=catalog.TryGetValue(resolver.Address,out template);
        string matchText=match?"匹配系统模板":catalogError==null?"未匹配系统模板":"系统模板未知";
        // The shown mode prefers adapter modes, then the adapter-read error, then the catalog
        // match text.
        string mode=resolver.Modes.Count>0?string.Join(" / ",resolver.Modes):
          resolver.InterfaceError!=null?"网卡选项未知":matchText;
        string source=string.Join(" / ",resolver.Modes);
        if (resolver.InterfaceError!=null) source+=(source.Length>0?"；":"")+resolver.InterfaceError;
        if (source.Length==0) source="未返回网卡专属选项";
        if (source.Length>0) source+="；";
        source+=matchText;
        if (match) { 
          string upgrade=template.AutoUpgrade==true?"自动升级开启":template.AutoUpgrade==false?"自动升级关闭":"自动升级未知";
          string fallback=template.AllowFallback==true?"允许明文回退":template.AllowFallback==false?"禁止明文回退":"回退选项未知";
          source+=("（"+upgrade+"，"+fallback+"）");
          // Upgrade and fallback are added to the mode only when the match text stands in for it.
          if (mode==matchText) mode+="，"+upgrade+"，"+fallback;
          uncertain|=template.AutoUpgrade==null || template.AllowFallback==null;
        }
        modes.Add(mode);
        uncertain|=resolver.InterfaceError!=null || mode.Contains("无法识别");
        // A resolver makes the check known if it has adapter modes, a catalog match, or both
        // sources read without error.
        known|=resolver.Modes.Count>0 || match || (catalogError==null && resolver.InterfaceError==null);
        detail.Add(resolver.Label+"  "+source);
      }
      if (catalogError!=null) detail.Add(catalogError);
      detail.AddRange(errors);
      string summary;
      if (resolvers.Count==0) {
        summary=errors.Count>0?"网卡 DNS 地址读取失败":active==0?"无活动网卡":"活动网卡无 DNS 地址";
        detail.Add(summary);
      } else {
        summary=resolvers.Count+" 个网卡 DNS · "+(
          modes.Distinct().Count()==1?modes[0]:"混合配置，展开查看");
        if (uncertain) summary+=" · 部分信息未取得";
      }
      policy.State=known?"info":"unknown";
      policy.UnknownReason=known?null:resolvers.Count==0?summary:"配置读取受限";
      // The policy text prefixes the value only when it starts with the group-policy wording.
      policy.Value=(policyText.StartsWith("组策略",StringComparison.Ordinal)?policyText+" · ":"")+summary;
      policy.Detail=string.Join("。\n",detail)+"。";
      policy.Advice="此项核对 Windows DNS 客户端配置。应用和网关可以单独解析，实际请求是否加密需另行观测。";
      return policy;
    }
  }
}
