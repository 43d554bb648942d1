/*
 * Keeps one membership access code and an optional pending order id per Windows user, in a file
 * encrypted with DPAPI, and uses that code as a bearer token against an HTTPS membership service.
 * Every public read or write of the file goes through WithLock, which holds an exclusive lock file
 * in the same directory; ReadIdentity, SaveIdentity and CurrentIdentity are only called from
 * inside it. Status queries send a GET to v1/membership. Orders need an id from
 * GetOrCreateOrderRequestId before CreateOrderAsync POSTs it to v1/orders. Replies pass through
 * Send, the size-capped ReadBody, Decode and the strict ParseStatus or ParseOrder checks, which
 * turn malformed data into InvalidDataException.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace GuardDesk {
	 /// <summary>
	 /// Result of a status query. When no code is stored, it is Active false with only ServerUtc
	 /// set, from the local clock.
	 /// </summary>
	 internal sealed class MembershipStatus{
	  public bool Active;
	  public DateTime ExpiresUtc;
	  public DateTime ServerUtc;
	  public string LastPaidPlan;
	 }
 /// <summary>
 /// When Paid is true, CheckoutUrl is null. Otherwise it holds the validated payment gateway URL.
 /// </summary>
 internal sealed class MembershipOrder{public bool Paid;public string CheckoutUrl;}
 /// <summary>
 /// Thrown only when a POST gets 409 with error "order_closed", so callers can tell a dead order
 /// apart from network failures.
 /// </summary>
 internal sealed class MembershipOrderClosedException:InvalidOperationException{
  public MembershipOrderClosedException():base("这笔订单已关闭，请重新下单。"){}
 }
	 internal sealed class MembershipClient:IMembershipClient{
	  const int TimeoutMs=12000;
	  const int MaxReplyBytes=65536;
	  readonly string endpoint;
	  readonly string directory;
	  /// <summary>
	  /// The endpoint comes from an embedded resource, and state lives in a fixed folder under
	  /// local application data.
	  /// </summary>
	  public MembershipClient():this(ReadEndpoint(),Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"GallebexGuardDesk.Membership")) {}
	  internal MembershipClient(string endpoint,string directory){this.endpoint=endpoint;this.directory=directory;}
	  /// <summary>
	  /// A missing resource yields an empty endpoint; construction still succeeds, and the error is
	  /// deferred to the first Api call.
	  /// </summary>
	  static string ReadEndpoint(){
	   using(var stream=typeof(MembershipClient).Assembly.GetManifestResourceStream("GuardDesk.MembershipEndpoint.txt")){
	    if(stream==null)return "";
	    using(var reader=new StreamReader(stream,Encoding.UTF8))return reader.ReadToEnd().Trim();
	   }
	  }
	  Uri Api(string path){
	   if(string.IsNullOrEmpty(endpoint))throw new InvalidOperationException("此安装包尚未配置会员服务，请向软件提供方获取已开通收款的版本。");
	   Uri uri;
	   if(!Uri.TryCreate(endpoint,UriKind.Absolute,out uri)||uri.Scheme!=Uri.UriSchemeHttps||uri.UserInfo.Length!=0||uri.Query.Length!=0||uri.Fragment.Length!=0)throw new InvalidOperationException("此安装包的会员服务地址无效。");
	   return new Uri(uri.AbsoluteUri.TrimEnd('/')+"/"+path);
	  }
	  /// <summary>
	  /// Only lowercase hex of the exact length passes, so "ABCD" fails even where size is 4.
	  /// </summary>
	  static bool IsHex(string value,int size){
	   if(value==null||value.Length!=size)return false;
	   foreach(char c in value)if(!((c>='0'&&c<='9')||(c>='a'&&c<='f')))return false;
	   return true;
	  }
	  /// <summary>
	  /// 32 random bytes become 64 lowercase hex characters, which matches the IsHex(...,64) check
	  /// used on every code.
	  /// </summary>
	  static string NewCode(){
	   var bytes=new byte[32];
	   using(var random=RandomNumberGenerator.Create())random.GetBytes(bytes);
	   return BitConverter.ToString(bytes).Replace("-","").ToLowerInvariant();
	  }
	  string IdentityPath{get{return Path.Combine(directory,"account.dat");}}
	  /// <summary>
	  /// Retries only Win32 errors 32 and 33 (sharing and lock violations), 20 ms apart, for at
	  /// most about 50 attempts, roughly one second. Any other IOException is rethrown at once. The
	  /// lock is held while action runs and is released when the stream is disposed.
	  /// </summary>
	  T WithLock<T>(Func<T> action){
	   Directory.CreateDirectory(directory);
	   // 两个窗口同时打开时不能把等待锁的这一毫秒报成用户看到的錯誤。
	   FileStream stream=null;
	   for(int attempt=0;stream==null;attempt++){
	    try{stream=new FileStream(Path.Combine(directory,"account.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);}
	    catch(IOException error){
	     int win32=error.HResult&0xffff;
	     if(attempt>=50||win32!=32&&win32!=33)throw;
	     Thread.Sleep(20);
	    }
	   }
	   using(stream)return action();
	  }
  /// <summary>
  /// A missing file returns null. An empty file, one over 8192 bytes, one that fails DPAPI
  /// decryption, or one with a bad layout throws InvalidCredentialFile. The decrypted buffer is
  /// cleared afterwards.
  /// </summary>
  Identity ReadIdentity(){
   byte[] secret;
   try{
    using(var stream=new FileStream(IdentityPath,FileMode.Open,FileAccess.Read,FileShare.Read)){
     if(stream.Length==0||stream.Length>8192)throw new InvalidCredentialFile();
     using(var reader=new BinaryReader(stream))secret=ProtectedData.Unprotect(reader.ReadBytes((int)stream.Length),null,DataProtectionScope.CurrentUser);
    }
   }catch(FileNotFoundException){return null;}
   catch(CryptographicException){throw new InvalidCredentialFile();}
   try{
    var lines=Encoding.ASCII.GetString(secret).Split('\n');
    // The plaintext is "code\norder". Split always yields two parts when there is one newline,
    // even with no order: "c…c\n" gives the code and "".
    if(lines.Length!=2||!IsHex(lines[0],64)||(lines[1].Length!=0&&!IsHex(lines[1],32)))throw new InvalidCredentialFile();
    return new Identity{Code=lines[0],Order=lines[1]};
   }finally{Array.Clear(secret,0,secret.Length);}
  }
  /// <summary>
  /// Writes the encrypted bytes to a uniquely named sibling file and flushes them to disk. It then
  /// replaces or moves that file over account.dat, so readers see the old file or the new one,
  /// never a partial write. Any leftover temp file is deleted.
  /// </summary>
  void SaveIdentity(Identity identity){
   var plain=Encoding.ASCII.GetBytes(identity.Code+"\n"+identity.Order);
   byte[] secret;
   try{secret=ProtectedData.Protect(plain,null,DataProtectionScope.CurrentUser);}
   finally{Array.Clear(plain,0,plain.Length);}
   var partial=IdentityPath+"."+Guid.NewGuid().ToString("N");
   try{
    using(var stream=new FileStream(partial,FileMode.CreateNew,FileAccess.Write,FileShare.None)){
     stream.Write(secret,0,secret.Length);
     stream.Flush(true);
    }
    if(File.Exists(IdentityPath))File.Replace(partial,IdentityPath,null);
    else File.Move(partial,IdentityPath);
   }finally{if(File.Exists(partial))File.Delete(partial);}
  }
  /// <summary>
  /// Creates and persists a fresh code only when no file exists. A corrupt file still throws here
  /// rather than being overwritten.
  /// </summary>
  Identity CurrentIdentity(){
   var identity=ReadIdentity();
   if(identity!=null)return identity;
   identity=new Identity{Code=NewCode(),Order=""};
   SaveIdentity(identity);
   return identity;
  }
  public string GetOrCreateAccessCode(){return WithLock(()=>CurrentIdentity().Code);}
  /// <summary>
  /// A corrupt file is treated as absent and overwritten. Saving the same code keeps its pending
  /// order. A different code replaces the file with no order, because Order defaults to "".
  /// </summary>
  public void UseAccessCode(string code){
   if(!IsHex(code,64))throw new ArgumentException("请输入完整的 64 位小写会员码。");
   WithLock(()=>{
    Identity current;
    try{current=ReadIdentity();}catch(InvalidCredentialFile){current=null;}
    if(current==null||current.Code!=code)SaveIdentity(new Identity{Code=code});
    return true;
   });
  }
  public string GetOrCreateOrderRequestId(){
   return WithLock(()=>{
    var identity=CurrentIdentity();
    // A Guid in "N" format is 32 lowercase hex digits, the form CreateOrderAsync requires.
    if(identity.Order.Length==0){identity.Order=Guid.NewGuid().ToString("N");SaveIdentity(identity);}
    return identity.Order;
   });
  }
  public void ClearOrderRequestId(){
   WithLock(()=>{
    var identity=ReadIdentity();
    if(identity!=null&&identity.Order.Length!=0){identity.Order="";SaveIdentity(identity);}
    return true;
   });
  }
  static InvalidDataException InvalidReply(){return new InvalidDataException("会员服务返回的数据无效，请稍后重试。");}
  static T Decode<T>(byte[] bytes){
   using(var stream=new MemoryStream(bytes,false))
    try{return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream);}
    catch(SerializationException){throw InvalidReply();}
    catch(System.Xml.XmlException){throw InvalidReply();}
  }
  static DateTime Utc(string value){
   DateTimeOffset parsed;
   // Only UTC offsets are accepted: a value ending in "+05:00" is rejected even though it would
   // parse. Up to seven fraction digits are optional.
   if(value==null||(!value.EndsWith("Z",StringComparison.Ordinal)&&!value.EndsWith("+00:00",StringComparison.Ordinal))||!DateTimeOffset.TryParseExact(value,"yyyy-MM-dd'T'HH:mm:ss.FFFFFFFK",System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.None,out parsed))throw InvalidReply();
   return parsed.UtcDateTime;
  }
  [DataContract] sealed class StatusReply{
   [DataMember(Name="active",IsRequired=true)]public bool Active;
   [DataMember(Name="server_time",IsRequired=true)]public string Server;
   [DataMember(Name="expires_at",IsRequired=true)]public string Expires;
   [DataMember(Name="plan")]public string Plan;
  }
  [DataContract] sealed class OrderReply{
   [DataMember(Name="order_id",IsRequired=true)]public string Id;
   [DataMember(Name="paid",IsRequired=true)]public bool Paid;
   [DataMember(Name="checkout_url",IsRequired=true)]public string Checkout;
  }
  [DataContract] sealed class ErrorReply{
   [DataMember(Name="error")]public string Error;
  }
  sealed class Identity{internal string Code;internal string Order="";}
	  sealed class InvalidCredentialFile:IOException{internal InvalidCredentialFile():base("无法读取本机订阅，请重新导入官网提供的订阅链接。"){}}
	  internal static MembershipStatus ParseStatus(byte[] bytes){
	   var reply=Decode<StatusReply>(bytes);
	   if(reply==null)throw InvalidReply();
	   DateTime server=Utc(reply.Server);
	   // A missing expiry becomes DateTime.MinValue. An active reply must expire strictly after
	   // server time, so an equal timestamp is rejected.
	   DateTime expires=reply.Expires==null?DateTime.MinValue:Utc(reply.Expires);
	   if(reply.Active&&expires<=server)throw InvalidReply();
	   return new MembershipStatus{Active=reply.Active,ExpiresUtc=expires,ServerUtc=server,
	    LastPaidPlan=reply.Plan=="annual"||reply.Plan=="monthly"?reply.Plan:null};
	  }
  internal static MembershipOrder ParseOrder(byte[] bytes){
   var reply=Decode<OrderReply>(bytes);
   if(reply==null||string.IsNullOrWhiteSpace(reply.Id))throw InvalidReply();
   if(reply.Paid){
    // A paid order must carry no checkout URL. An unpaid one must point over HTTPS on the default
    // port at one fixed host and path, with no user info or fragment. It also needs a non-empty
    // query, since Query includes the leading "?".
    if(reply.Checkout!=null)throw InvalidReply();
    return new MembershipOrder{Paid=true};
   }
	   Uri checkout;
	   if(!Uri.TryCreate(reply.Checkout,UriKind.Absolute,out checkout)||checkout.Scheme!=Uri.UriSchemeHttps||checkout.Host!="openapi.alipay.com"||!checkout.IsDefaultPort||checkout.UserInfo.Length!=0||checkout.Fragment.Length!=0||checkout.AbsolutePath!="/gateway.do"||checkout.Query.Length<=1)throw InvalidReply();
	   return new MembershipOrder{CheckoutUrl=checkout.AbsoluteUri};
  }
  public Task<MembershipStatus> GetStatusAsync(){
   return Task.Run(()=>{
    // The file is read under the lock, but the lock is released before the network call.
    var identity=WithLock(ReadIdentity);
    if(identity==null)return new MembershipStatus{ServerUtc=DateTime.UtcNow};
    return ParseStatus(Send(Api("v1/membership"),identity.Code,null));
   });
  }
  public Task<MembershipStatus> GetStatusAsync(string candidateCode){
   // 先激活成功后才能把落地文件替换掉，避免坏码或网络失败把可用会员删掉。
   return Task.Run(()=>ParseStatus(Send(Api("v1/membership"),candidateCode,null)));
  }
  public Task<MembershipOrder> CreateOrderAsync(string requestId){
   return Task.Run(()=>{
    // Api runs before the id check, so a missing endpoint is reported ahead of a bad id.
    Uri url=Api("v1/orders");
    if(!IsHex(requestId,32))throw new ArgumentException("订单编号无效。");
    var identity=WithLock(CurrentIdentity);
    // The id must still be the stored pending one. If the code or order changed since
    // GetOrCreateOrderRequestId, the call fails instead of ordering under another account.
    if(identity.Order!=requestId)throw new InvalidOperationException("会员账号或待付款订单已变更，请重试。");
    var body=Encoding.UTF8.GetBytes("{\"request_id\":\""+requestId+"\"}");
    return ParseOrder(Send(url,identity.Code,body));
   });
  }
	  static byte[] ReadBody(HttpWebResponse response){
	   // An unknown length (-1) passes this check. The loop then enforces the cap: 16 full
	   // 4096-byte reads fill 65536 exactly, and one more byte throws.
	   if(response.ContentLength>MaxReplyBytes)throw InvalidReply();
	   using(var stream=response.GetResponseStream())
	   using(var output=new MemoryStream()){
	    var buffer=new byte[4096];int read;
	    while((read=stream.Read(buffer,0,buffer.Length))>0){if(output.Length+read>MaxReplyBytes)throw InvalidReply();output.Write(buffer,0,read);}
	    return output.ToArray();
	   }
	  }
	  static byte[] Send(Uri url,string code,byte[] body){
	   if(!IsHex(code,64))throw new ArgumentException("请输入完整的 64 位小写会员码。");
	   var request=(HttpWebRequest)WebRequest.Create(url);
	   // A missing body means GET. Any body, even an empty array, means POST with a JSON content
	   // type.
	   request.Method=body==null?"GET":"POST";
	   // A 3xx reply is not followed. It comes back as a response and fails the status check
	   // below.
	   request.AllowAutoRedirect=false;
	   // 免费/短期码的访问清单必须以服务器当前查询为准，不能读到旧容量缓存。
	   request.CachePolicy=new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
	   request.Timeout=request.ReadWriteTimeout=TimeoutMs;
	   // 限制整段收发时间，防止服务器中途停止发送让确认界面永久等待。
	   var timer=new Timer(_=>request.Abort(),null,TimeoutMs,Timeout.Infinite);
	   request.Headers[HttpRequestHeader.Authorization]="Bearer "+code;request.Accept="application/json";
	   try{
	    if(body!=null){request.ContentType="application/json";request.ContentLength=body.Length;using(var stream=request.GetRequestStream())stream.Write(body,0,body.Length);}    
	    using(var response=(HttpWebResponse)request.GetResponse()){
	     // 201 Created is accepted only for POST; GET must return 200.
	     if(response.StatusCode!=HttpStatusCode.OK&&!(body!=null&&response.StatusCode==HttpStatusCode.Created))throw new InvalidOperationException("会员服务没有确认此请求，请稍后重试。");
	     return ReadBody(response);
	    }
	   }catch(WebException error){
	    using(var response=error.Response as HttpWebResponse){
	     // Only a 409 on a POST is inspected for "order_closed". Every other WebException,
	     // including aborts and other error statuses, becomes the generic network message.
	     // Exceptions thrown outside this catch, such as InvalidReply, propagate unchanged.
	     if(response!=null&&response.StatusCode==HttpStatusCode.Conflict&&body!=null){
	      var reply=Decode<ErrorReply>(ReadBody(response));
	      if(reply!=null&&reply.Error=="order_closed")throw new MembershipOrderClosedException();
	     }
	    }
	    throw new InvalidOperationException("暂时无法向会员服务核实，请检查网络后重试。");
	   }finally{timer.Dispose();}
	  }
	 }
}
