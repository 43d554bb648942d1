/*
 * Resolves the probe hosts through the Windows DNS API and collects their IPv4 answers as
 * FakeIpAnswer values. Cached reads only resolver-held data. Resolve sends a case-randomized name,
 * first through NetworkEvidenceRawDns.Resolve and otherwise through the asynchronous DnsQueryEx
 * path. That path pins a result block, a cancel handle and a completion context for native code,
 * and frees them only once the call has finished.
 */
using System;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace GuardDesk {
 internal static class FakeIpDns{
  [System.Runtime.InteropServices.DllImport("dnsapi.dll",EntryPoint="DnsQuery_W",ExactSpelling=true,CharSet=System.Runtime.InteropServices.CharSet.Unicode)]static extern int DnsQuery(string host,ushort type,uint options,IntPtr extra,out IntPtr records,IntPtr reserved);
  [System.Runtime.InteropServices.DllImport("dnsapi.dll",EntryPoint="DnsRecordListFree")]static extern void DnsRecordListFree(IntPtr records,int freeType);
  [System.Runtime.InteropServices.DllImport("dnsapi.dll",EntryPoint="DnsQueryEx")]static extern int DnsQueryEx(ref Request request,IntPtr result,IntPtr cancel);
  [System.Runtime.InteropServices.DllImport("dnsapi.dll",EntryPoint="DnsCancelQuery")]static extern int DnsCancelQuery(IntPtr cancel);
  /// <summary>
  /// Walks the native linked list and keeps 4-byte A records from the question or answer section
  /// (low two flag bits 0 or 1). A non-zero code yields no addresses, only that code.
  /// </summary>
  internal static FakeIpAnswer Read(int code,IntPtr records,bool free=true){try{
   var addresses=new System.Collections.Generic.List<IPAddress>();
   if(code==0){for(var record=records;record!=IntPtr.Zero;record=((Record)System.Runtime.InteropServices.Marshal.PtrToStructure(record,typeof(Record))).Next){
    var item=(Record)System.Runtime.InteropServices.Marshal.PtrToStructure(record,typeof(Record));
    // The address is stored in network byte order, so its in-memory bytes already give the dotted
    // form; Distinct then drops repeats.
    if((item.Flags&3)<=1&&item.Type==1&&item.Length==4)addresses.Add(new IPAddress(BitConverter.GetBytes(item.Address)));
   }}
   return new FakeIpAnswer{Code=code,Addresses=addresses.Distinct().ToArray()};
  }finally{if(free&&records!=IntPtr.Zero)DnsRecordListFree(records,1);}}
  /// <summary>
  /// Option 16 forbids a wire query, so only cached or local data can answer; type 1 asks for A
  /// records.
  /// </summary>
  internal static FakeIpAnswer Cached(string host){IntPtr records;int code=DnsQuery(host,1,16,IntPtr.Zero,out records,IntPtr.Zero);return Read(code,records);}
  internal static FakeIpAnswer Resolve(string host,CancellationToken token){
   var spelling=ProbeSpelling(host);
   var answer=ResolveWithFallback(spelling,token,NetworkEvidenceRawDns.Resolve,Query);
   answer.QuerySpelling=spelling;
   return answer;
  }
  /// <summary>
  /// Accepts only names from DnsReceiveEvidence.Hosts and throws ArgumentException otherwise. Each
  /// non-dot character takes upper or lower case from one random bit, and the draw repeats until at
  /// least two characters go each way; "ab.cd" could become "aB.Cd". Resolve stores the result as
  /// QuerySpelling, and Decode keeps captured names in their exact case.
  /// </summary>
  internal static string ProbeSpelling(string host){
   if(!System.Linq.Enumerable.Contains(DnsReceiveEvidence.Hosts,host,StringComparer.OrdinalIgnoreCase))throw new ArgumentException("Unsupported DNS probe name.","host");
   var chars=host.ToLowerInvariant().ToCharArray();
   var bytes=new byte[chars.Length];
   using(var rng=RandomNumberGenerator.Create()){
    int upper,lower;
    do{rng.GetBytes(bytes);upper=lower=0;
    for(int i=0;i<chars.Length;i++)if(chars[i]!='.'){
     if((bytes[i]&1)==1){chars[i]=char.ToUpperInvariant(chars[i]);upper++;}
     else{chars[i]=char.ToLowerInvariant(chars[i]);lower++;}
    }}while(upper<2||lower<2);
   }
   return new string(chars);
  }
  /// <summary>
  /// Only these two exceptions switch to the legacy path. Any other exception, including
  /// cancellation, reaches the caller.
  /// </summary>
  internal static FakeIpAnswer ResolveWithFallback(string host,CancellationToken token,Func<string,ulong,CancellationToken,FakeIpAnswer> primary,Func<string,ulong,CancellationToken,FakeIpAnswer> legacy){
   try{return primary(host,0x888,token);}
   catch(EntryPointNotFoundException){return legacy(host,0x888,token);}
   catch(PlatformNotSupportedException){return legacy(host,0x888,token);}
  }
  internal static FakeIpAnswer Query(string host,ulong options,CancellationToken token){
   return QueryLegacy(host,options,token,DnsQueryEx,DnsCancelQuery,5000,
    System.Runtime.InteropServices.Marshal.FreeHGlobal,
    records=>DnsRecordListFree(records,1));
  }
  /// <summary>
  /// The delegate is held in a static field so it is never collected while native code holds its
  /// function pointer.
  /// </summary>
  static readonly Completion OnComplete=Complete;
  [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Winapi)]delegate void Completion(IntPtr context,IntPtr result);
  internal static void Complete(IntPtr context,IntPtr result){((TaskCompletionSource<bool>)System.Runtime.InteropServices.GCHandle.FromIntPtr(context).Target).TrySetResult(true);}
  [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]struct Record{internal IntPtr Next;internal IntPtr Name;internal ushort Type;internal ushort Length;internal uint Flags;internal uint Ttl;internal uint Reserved;internal uint Address;}
  [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]internal struct Request{internal uint Version;internal IntPtr Name;internal ushort Type;internal ulong Options;internal IntPtr Servers;internal uint Interface;internal IntPtr Callback;internal IntPtr Context;}
  [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]internal struct Result{internal uint Version;internal int Status;internal ulong Options;internal IntPtr Records;internal IntPtr Reserved;}
  internal delegate int Submit(ref Request request,IntPtr result,IntPtr cancel);
  internal static FakeIpAnswer QueryLegacy(string host,ulong options,CancellationToken token,Submit submit,Func<IntPtr,int> cancelQuery,int timeout,Action<IntPtr> freeName,Action<IntPtr> freeRecords){
   token.ThrowIfCancellationRequested();
   var done=new TaskCompletionSource<bool>();
   var context=System.Runtime.InteropServices.GCHandle.Alloc(done);
   // This pinned 32-byte buffer is the cancel handle: DnsQueryEx fills it and DnsCancelQuery reads
   // it.
   var cancel=System.Runtime.InteropServices.GCHandle.Alloc(new byte[32],System.Runtime.InteropServices.GCHandleType.Pinned);
   var result=new Result[]{new Result{Version=1}};
   // The result array is pinned because native code may write the status and records into it after
   // submit returns.
   var pinned=System.Runtime.InteropServices.GCHandle.Alloc(result,System.Runtime.InteropServices.GCHandleType.Pinned);
   var name=System.Runtime.InteropServices.Marshal.StringToHGlobalUni(host+".");
   var request=new Request{Version=1,Type=1,Name=name,Options=options,Context=System.Runtime.InteropServices.GCHandle.ToIntPtr(context),Callback=System.Runtime.InteropServices.Marshal.GetFunctionPointerForDelegate(OnComplete)};
   bool pending=false;
   Action release=null;
   try{
    int code=submit(ref request,pinned.AddrOfPinnedObject(),cancel.AddrOfPinnedObject());
    // 9506 means the query is pending and will finish through the callback; any other code is
    // already final.
    if(code==9506){
     pending=true;
     try{
      // On timeout this returns code 1460 with no addresses. If the token fires first, Wait throws
      // OperationCanceledException. In either case, the native query is cancelled before
      // returning.
      if(!done.Task.Wait(timeout,token))return new FakeIpAnswer{Code=1460};
     }finally{if(!done.Task.IsCompleted)cancelQuery(cancel.AddrOfPinnedObject());}
     code=result[0].Status;
    }
    token.ThrowIfCancellationRequested();
    return Read(code,result[0].Records,false);
   }finally{
    release=()=>{
     try{
      if(result[0].Records!=IntPtr.Zero)freeRecords(result[0].Records);
     }finally{context.Free();pinned.Free();cancel.Free();freeName(name);}
    };
    // While native code may still write to the pinned blocks, release waits for the callback as a
    // continuation; otherwise it runs at once.
    if(pending&&!done.Task.IsCompleted)done.Task.ContinueWith(t=>release(),CancellationToken.None,TaskContinuationOptions.ExecuteSynchronously,TaskScheduler.Default);
    else release();
   }
  }
 }
}
