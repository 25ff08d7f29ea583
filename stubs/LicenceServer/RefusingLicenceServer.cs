// Stand-in for the online licence server that MibeTia's account keys, seats and refreshes talk to
// (TeklaMcpServer.Services.Licensing.LicenceService). It is not that server: it grants nothing and
// refuses every request with a JSON answer, so the program's own refusal paths run on this machine.
// Point the program at it with OBDEDOR_LICENCE_SERVER=http://127.0.0.1:<port>/.
using System;
using System.Net;
using System.Text;
using System.Threading;

namespace LicenceServer
{
    public sealed class RefusingLicenceServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly Thread _thread;

        /// <summary>Listens on http://127.0.0.1:<paramref name="port"/>/ until disposed.</summary>
        public RefusingLicenceServer(int port)
        {
            Prefix = "http://127.0.0.1:" + port + "/";
            _listener.Prefixes.Add(Prefix);
            _listener.Start();
            _thread = new Thread(Serve) { IsBackground = true, Name = "refusing licence server" };
            _thread.Start();
        }

        public string Prefix { get; }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = _listener.GetContext(); }
                catch (Exception) { return; }
                string path = context.Request.Url.AbsolutePath;
                byte[] body = Encoding.UTF8.GetBytes("{\"ok\":false,\"code\":\"refused\",\"message\":\"The licence server refuses "
                    + path.Replace("\\", "\\\\").Replace("\"", "\\\"") + ": this is a stand-in that grants no licence.\"}");
                context.Response.StatusCode = 403;
                context.Response.ContentType = "application/json";
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            try { _listener.Stop(); _listener.Close(); }
            catch (Exception) { }
        }

        public static int Main(string[] args)
        {
            int port = args.Length > 0 && int.TryParse(args[0], out int p) ? p : 8790;
            using (var server = new RefusingLicenceServer(port))
            {
                Console.WriteLine("Refusing licence server on " + server.Prefix + " (Ctrl+C ends it)");
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }
}
