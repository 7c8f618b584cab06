// Stand-in for the licence web service behind TalraLin's WebAPI (activate, deactivate, register,
// notify, ...). It grants nothing: every request is answered 403 with the ASP.NET Core problem-details
// body that TalraLin's ResponseProcessing turns into a WebAPIException carrying "detail".
using System;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;

namespace TalraLinLicenseServer
{
    /// <summary>
    /// A loopback HTTP listener that refuses every request.
    /// </summary>
    public sealed class RefusingLicenseServer : IDisposable
    {
        public const string RefusalDetail = "Licence service stand-in: requests are always refused.";

        private readonly HttpListener _listener = new HttpListener();
        private readonly Thread _thread;
        private int _requestCount;

        /// <param name="prefix">For example http://127.0.0.1:5081/ (must end with a slash).</param>
        public RefusingLicenseServer(string prefix)
        {
            Address = new Uri(prefix);
            _listener.Prefixes.Add(prefix);
            _listener.Start();
            _thread = new Thread(Serve) { IsBackground = true, Name = "RefusingLicenseServer" };
            _thread.Start();
        }

        public Uri Address { get; }

        /// <summary>
        /// How many requests were refused so far.
        /// </summary>
        public int RequestCount => _requestCount;

        /// <summary>
        /// Path of the last request refused, e.g. /license/activate.
        /// </summary>
        public string LastPath { get; private set; }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                LastPath = context.Request.Url.AbsolutePath;
                Interlocked.Increment(ref _requestCount);
                var body = JsonConvert.SerializeObject(new
                {
                    type = "about:blank",
                    title = "Forbidden",
                    status = (int)HttpStatusCode.Forbidden,
                    detail = RefusalDetail,
                });
                var bytes = Encoding.UTF8.GetBytes(body);
                try
                {
                    context.Response.StatusCode = (int)HttpStatusCode.Forbidden;
                    context.Response.ContentType = "application/problem+json";
                    context.Response.ContentLength64 = bytes.Length;
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.OutputStream.Close();
                }
                catch (Exception)
                {
                    // The client went away; nothing to refuse to.
                }
            }
        }

        public void Dispose()
        {
            if (_listener.IsListening)
            {
                _listener.Stop();
            }
            _listener.Close();
        }
    }
}
