// Stand-in for the maker's (ZENTATIX) servers, which cannot be reached here. It listens on this machine only:
//   POST {prefix}app/ping.php        activity ping: recorded in pings.log
//   POST {prefix}app/activation.php  online activation request: recorded in activations.log, always refused (never a key)
//   GET  {prefix}melreria/version.json  update description: the file version.json of the served folder (404 when absent)
// Usage: mono ZentatixServer.exe [port] [folder]   (defaults: 8765, current folder)
using System.Net;
using System.Text;

namespace ZentatixServer
{
    public sealed class Server : IDisposable
    {
        readonly HttpListener _http = new();
        public string Folder { get; }
        public string Prefix { get; }

        public Server(int port, string folder)
        {
            Folder = folder;
            Prefix = $"http://127.0.0.1:{port}/";
            _http.Prefixes.Add(Prefix);
            _http.Start();
            Task.Run(Loop);
        }

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8765;
            using var s = new Server(port, args.Length > 1 ? args[1] : Environment.CurrentDirectory);
            Console.WriteLine($"ZENTATIX stand-in on {s.Prefix} serving {s.Folder}. api_base = {s.Prefix}app/  update_url = {s.Prefix}melreria/version.json");
            Thread.Sleep(Timeout.Infinite);
        }

        async Task Loop()
        {
            while (_http.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _http.GetContextAsync(); } catch { return; }
                try { Answer(ctx); } catch { ctx.Response.StatusCode = 500; }
                ctx.Response.Close();
            }
        }

        void Answer(HttpListenerContext ctx)
        {
            string path = ctx.Request.Url!.AbsolutePath;
            string body = new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd();
            switch (path)
            {
                case "/app/ping.php":
                    Record("pings.log", body);
                    Write(ctx, 200, "{\"ok\":true}");
                    break;
                case "/app/activation.php":
                    Record("activations.log", body);
                    Write(ctx, 200, "{\"ok\":false,\"statut\":\"en_attente\"}");
                    break;
                case "/melreria/version.json":
                    string f = Path.Combine(Folder, "version.json");
                    if (File.Exists(f)) Write(ctx, 200, File.ReadAllText(f));
                    else Write(ctx, 404, "");
                    break;
                default:
                    Write(ctx, 404, "");
                    break;
            }
        }

        void Record(string file, string body)
        {
            lock (this) File.AppendAllText(Path.Combine(Folder, file), body.Replace("\n", " ") + "\n");
        }

        static void Write(HttpListenerContext ctx, int code, string text)
        {
            var b = Encoding.UTF8.GetBytes(text);
            ctx.Response.StatusCode = code;
            ctx.Response.ContentType = "application/json";
            ctx.Response.OutputStream.Write(b, 0, b.Length);
        }

        public void Dispose() { _http.Stop(); _http.Close(); }
    }
}
