// Stand-in for the Bee.WebServer assembly, whose source is not here: a small web server that listens on
// this machine and hands each request to ASP.NET (System.Web.Hosting) for a site folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Web;
using System.Web.Hosting;

namespace Cassini
{
    public class Server
    {
        private readonly int port;
        private readonly string virtualPath;
        private readonly string physicalPath;

        public Server(int port, string virtualPath, string physicalPath)
        {
            this.port = port;
            this.virtualPath = virtualPath;
            this.physicalPath = physicalPath;
        }

        /// <summary>
        /// Starts listening and returns; requests are served on background threads.
        /// </summary>
        public void Start()
        {
            var host = (Host)ApplicationHost.CreateApplicationHost(typeof(Host), virtualPath, physicalPath);
            var listener = new HttpListener();
            listener.Prefixes.Add("http://localhost:" + port + "/");
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    var context = listener.GetContext();
                    ThreadPool.QueueUserWorkItem(_ => Serve(host, context));
                }
            }) { IsBackground = true }.Start();
        }

        private void Serve(Host host, HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            try
            {
                var path = Uri.UnescapeDataString(request.Url.AbsolutePath);
                if (path.EndsWith("/") && File.Exists(Path.Combine(physicalPath, path.TrimStart('/'), "Default.aspx")))
                    path += "Default.aspx";
                var body = new MemoryStream();
                request.InputStream.CopyTo(body);
                var headers = request.Headers.AllKeys.Select(k => new[] { k, request.Headers[k] }).ToArray();
                var result = host.Process(request.HttpMethod, path.Substring(virtualPath.Length),
                    request.Url.Query.TrimStart('?'), headers, body.ToArray(), port);
                response.StatusCode = result.Status;
                foreach (var header in result.Headers)
                {
                    if (header[0] == "Content-Type") response.ContentType = header[1];
                    else if (header[0] != "Content-Length" && header[0] != "Transfer-Encoding" && header[0] != "Connection")
                        response.AddHeader(header[0], header[1]);
                }
                response.ContentLength64 = result.Body.Length;
                response.OutputStream.Write(result.Body, 0, result.Body.Length);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
                response.StatusCode = 500;
            }
            finally
            {
                response.Close();
            }
        }
    }

    [Serializable]
    public class Response
    {
        public int Status = 200;
        public List<string[]> Headers = new List<string[]>();
        public byte[] Body;
    }

    /// <summary>
    /// Lives in the site's application domain and runs one request at a time through HttpRuntime.
    /// </summary>
    public class Host : MarshalByRefObject
    {
        public override object InitializeLifetimeService() => null;

        public Response Process(string verb, string page, string query, string[][] headers, byte[] body, int port)
        {
            var request = new WorkerRequest(verb, page, query, headers, body, port);
            HttpRuntime.ProcessRequest(request);
            request.Done.WaitOne();
            request.Response.Body = request.Output.ToArray();
            return request.Response;
        }
    }

    class WorkerRequest : SimpleWorkerRequest
    {
        public readonly Response Response = new Response();
        public readonly MemoryStream Output = new MemoryStream();
        public readonly ManualResetEvent Done = new ManualResetEvent(false);
        private readonly string verb;
        private readonly string[][] headers;
        private readonly byte[] body;
        private readonly int port;

        public WorkerRequest(string verb, string page, string query, string[][] headers, byte[] body, int port)
            : base(page, query, TextWriter.Null)
        {
            this.verb = verb;
            this.headers = headers;
            this.body = body;
            this.port = port;
        }

        public override string GetHttpVerbName() => verb;
        public override int GetLocalPort() => port;
        public override string GetKnownRequestHeader(int index) => GetUnknownRequestHeader(GetKnownRequestHeaderName(index));
        public override string GetUnknownRequestHeader(string name) =>
            headers.FirstOrDefault(h => string.Equals(h[0], name, StringComparison.OrdinalIgnoreCase))?[1];
        public override string[][] GetUnknownRequestHeaders() => headers;
        public override byte[] GetPreloadedEntityBody() => body;
        public override int GetPreloadedEntityBodyLength() => body.Length;
        public override int GetTotalEntityBodyLength() => body.Length;
        public override bool IsEntireEntityBodyIsPreloaded() => true;
        public override int ReadEntityBody(byte[] buffer, int size) => 0;

        public override void SendStatus(int statusCode, string statusDescription) => Response.Status = statusCode;
        public override void SendKnownResponseHeader(int index, string value) =>
            Response.Headers.Add(new[] { GetKnownResponseHeaderName(index), value });
        public override void SendUnknownResponseHeader(string name, string value) => Response.Headers.Add(new[] { name, value });
        public override void SendResponseFromMemory(byte[] data, int length) => Output.Write(data, 0, length);
        public override void SendResponseFromFile(string filename, long offset, long length)
        {
            using (var file = File.OpenRead(filename))
            {
                file.Position = offset;
                var buffer = new byte[length < 0 ? file.Length - offset : length];
                file.Read(buffer, 0, buffer.Length);
                Output.Write(buffer, 0, buffer.Length);
            }
        }
        public override void EndOfRequest() => Done.Set();
    }
}
