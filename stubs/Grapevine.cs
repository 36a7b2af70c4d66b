// Stand-in for the Grapevine 4 REST server, which NuGet does not serve here: only the types and
// members that DalveNia uses, serving the [RestResource] classes of the loaded assemblies.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using Grapevine.Interfaces.Server;
using Grapevine.Server;
using Grapevine.Server.Attributes;
using Grapevine.Shared;

namespace Grapevine.Shared
{
    public enum HttpMethod { ALL, GET, POST }
}

namespace Grapevine.Interfaces.Server
{
    public interface IHttpContext
    {
        HttpContext Request { get; }
        HttpContext Response { get; }
    }
}

namespace Grapevine.Server.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public class RestResourceAttribute : Attribute
    {
    }

    // No HttpMethod: any method; no PathInfo: any path.
    [AttributeUsage(AttributeTargets.Method)]
    public class RestRouteAttribute : Attribute
    {
        public HttpMethod HttpMethod { get; set; }
        public string PathInfo { get; set; }
    }
}

namespace Grapevine.Server
{
    public class HttpContext : IHttpContext
    {
        private readonly Stream stream;

        internal HttpContext(Stream stream, NameValueCollection queryString)
        {
            this.stream = stream;
            QueryString = queryString;
        }

        public HttpContext Request { get { return this; } }
        public HttpContext Response { get { return this; } }
        public NameValueCollection QueryString { get; private set; }
        internal bool ResponseSent { get; private set; }

        public void SendResponse(string response)
        {
            Send("200 OK", response);
        }

        internal void Send(string status, string text)
        {
            byte[] body = Encoding.UTF8.GetBytes(text);
            byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
            stream.Write(head, 0, head.Length);
            stream.Write(body, 0, body.Length);
            ResponseSent = true;
        }
    }

    // Serves one request a connection. It speaks HTTP over a TcpListener, as Mono's HttpListener
    // refuses a POST that has no body (curl -X POST) with 411 Length Required.
    public class RestServer
    {
        private TcpListener listener;
        private List<MethodInfo> routes;

        public string Host { get; set; } = "localhost";
        public string Port { get; set; } = "1234";

        public void Start()
        {
            routes = AppDomain.CurrentDomain.GetAssemblies()
                .SelectMany(assembly => assembly.GetTypes())
                .Where(type => type.IsDefined(typeof(RestResourceAttribute)))
                .SelectMany(type => type.GetMethods().Where(method => method.IsDefined(typeof(RestRouteAttribute))))
                .ToList();
            listener = new TcpListener(IPAddress.Loopback, int.Parse(Port));
            listener.Start();
            listener.BeginAcceptTcpClient(OnConnection, null);
        }

        public void Stop()
        {
            listener.Stop();
        }

        private void OnConnection(IAsyncResult result)
        {
            TcpClient client;
            try
            {
                client = listener.EndAcceptTcpClient(result);
            }
            catch (Exception)
            {
                return; // stopped
            }
            listener.BeginAcceptTcpClient(OnConnection, null);

            using (client)
            {
                NetworkStream stream = client.GetStream();
                StreamReader reader = new StreamReader(stream, Encoding.ASCII);
                string[] requestLine = (reader.ReadLine() ?? "").Split(' ');
                int length = 0;
                for (string header = reader.ReadLine(); !string.IsNullOrEmpty(header); header = reader.ReadLine())
                {
                    if (header.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                    {
                        length = int.Parse(header.Substring(15));
                    }
                }
                reader.Read(new char[length], 0, length); // the body, which no route reads
                if (requestLine.Length != 3)
                {
                    return;
                }
                Uri url = new Uri(new Uri("http://" + Host + ":" + Port), requestLine[1]);
                Route(new HttpContext(stream, System.Web.HttpUtility.ParseQueryString(url.Query)), requestLine[0], url.AbsolutePath);
            }
        }

        private void Route(HttpContext context, string httpMethod, string path)
        {
            MethodInfo route = routes.FirstOrDefault(method =>
            {
                RestRouteAttribute attribute = method.GetCustomAttribute<RestRouteAttribute>();
                return (attribute.HttpMethod == HttpMethod.ALL || attribute.HttpMethod.ToString() == httpMethod)
                    && (attribute.PathInfo == null || string.Equals(attribute.PathInfo, path, StringComparison.OrdinalIgnoreCase));
            });
            try
            {
                if (route == null)
                {
                    context.Send("404 Not Found", "Not Found");
                    return;
                }
                route.Invoke(Activator.CreateInstance(route.DeclaringType), new object[] { context });
            }
            catch (Exception ex)
            {
                if (!context.ResponseSent)
                {
                    context.Send("500 Internal Server Error", ex.GetBaseException().Message);
                }
            }
        }
    }
}
