// 替身：公网出口探针端点（Cloudflare、gallebex.ai、api.anthropic.com 的 /cdn-cgi/trace 与 ipify）。
// 127.0.0.1 上的 HttpListener，按请求的真实来源地址作答，地区取自给定的表。
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace GuardDesk
{
    internal sealed class ProbeEndpoints : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        readonly IDictionary<string, string> countries;
        internal readonly string Root;

        internal ProbeEndpoints(IDictionary<string, string> countries)
        {
            this.countries = countries;
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Root = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            listener.Prefixes.Add(Root);
            listener.Start();
            listener.BeginGetContext(Answer, null);
        }

        void Answer(IAsyncResult pending)
        {
            HttpListenerContext context;
            try { context = listener.EndGetContext(pending); }
            catch (Exception error) when (error is HttpListenerException || error is ObjectDisposedException) { return; }
            listener.BeginGetContext(Answer, null);
            string ip = context.Request.RemoteEndPoint.Address.ToString(), country;
            countries.TryGetValue(ip, out country);
            double now = (DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
            // Trace replies carry only fl, ip, ts and loc, with loc from the given table or XX.
            // The real /cdn-cgi/trace returns more fields, and loc is Cloudflare's own lookup.
            string body = context.Request.Url.AbsolutePath.EndsWith("/cdn-cgi/trace", StringComparison.Ordinal)
                ? "fl=1\nip=" + ip + "\nts=" + now.ToString("F3", CultureInfo.InvariantCulture) + "\nloc=" + (country ?? "XX") + "\n"
                : ip;
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            context.Response.ContentType = "text/plain";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        public void Dispose() { listener.Close(); }
    }
}
