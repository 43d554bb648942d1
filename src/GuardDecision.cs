/*
 * Decides when to act on a failed egress check. A bad egress row's key must appear in two
 * consecutive Evaluate calls before it fires, and after that it fires only once until the key
 * clears.
 */
using System;
using System.Linq;

namespace GuardDesk {
 internal sealed class GuardDecision{
  internal bool NeedsConfirmation{get;private set;}
  internal bool Evaluate(Options options,System.Collections.Generic.IEnumerable<CheckResult> checks){
   var current=new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
   if(options.Automatic&&options.AutoCloseOnMismatch&&options.PublicIp)
    foreach(var check in checks)
     if(check.State=="bad"&&check.Id!=null&&check.Id.StartsWith("egress_",StringComparison.Ordinal)){
      string address;
      // Each key joins the check id, the parsed address and the country, so a changed address
      // counts as a new mismatch.
      if(Options.TryAddress(check.Value,out address)&&address.Length>0)current.Add(check.Id+"|"+address+"|"+check.Country);
     }
   // 只跟当前坏态一起确认；成功拉起或恢复瞬间必须清掉旧确认，不能拖到下一次偶发故障。
   handled.IntersectWith(current);
   // Example: the first time key K is seen, nothing fires and NeedsConfirmation is true. The
   // second time, K fires and is marked handled. The third time, nothing fires.
   string[] fresh=System.Linq.Enumerable.Where(current,k=>previous.Contains(k)&&!handled.Contains(k)).ToArray();
   handled.UnionWith(fresh);
   NeedsConfirmation=System.Linq.Enumerable.Any(current,k=>!previous.Contains(k));
   previous=current;
   return fresh.Length>0;
  }
  internal void Reset(){NeedsConfirmation=false;previous.Clear();handled.Clear();}
  System.Collections.Generic.HashSet<string> previous=new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal),handled=new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
 }
}
