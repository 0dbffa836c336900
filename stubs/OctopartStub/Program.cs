// Stand-in for the online parts catalogue that OctopartAPI.ExecuteSearch asks (its v3
// "parts/match" call), which cannot be reached here. It answers that call from catalogue.json
// beside it, in the reply shape of src/Octopart/octopart_json.cs, and serves the files in files/
// that the catalogue links to. Start: OctopartStub.exe <port>; it listens on 127.0.0.1 only.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace OctopartStub
{
    public static class Program
    {
        static readonly string Folder = Path.GetDirectoryName(typeof(Program).Assembly.Location);

        public static void Main(string[] args)
        {
            Start(int.Parse(args[0]));
            Console.WriteLine("Listening on http://127.0.0.1:" + args[0] + "/ (set octopart_url to http://127.0.0.1:" + args[0] + "/api/v3)");
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Starts answering on the port in the background and returns the listener, which stops
        /// the server when it is closed.
        /// </summary>
        public static HttpListener Start(int port)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); }
                    catch (Exception) { return; }
                    ThreadPool.QueueUserWorkItem(_ => Answer(context));
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        static void Answer(HttpListenerContext context)
        {
            HttpListenerResponse response = context.Response;
            try
            {
                string path = context.Request.Url.AbsolutePath;
                string server = context.Request.Url.GetLeftPart(UriPartial.Authority);
                byte[] body;
                if (path.EndsWith("/parts/match"))
                {
                    response.ContentType = "application/json";
                    body = Encoding.UTF8.GetBytes(Match(context.Request.QueryString["queries"], server).ToString());
                }
                else if (path.StartsWith("/files/") && File.Exists(Path.Combine(Folder, "files", Path.GetFileName(path))))
                {
                    response.ContentType = path.EndsWith(".pdf") ? "application/pdf" : "text/html";
                    body = File.ReadAllBytes(Path.Combine(Folder, "files", Path.GetFileName(path)));
                }
                else
                {
                    response.StatusCode = 404;
                    body = Encoding.UTF8.GetBytes("not found");
                }
                response.ContentLength64 = body.Length;
                response.OutputStream.Write(body, 0, body.Length);
            }
            catch (Exception e)
            {
                response.StatusCode = 400;
                byte[] body = Encoding.UTF8.GetBytes(e.Message);
                response.OutputStream.Write(body, 0, body.Length);
            }
            response.Close();
        }

        /// <summary>
        /// A result per query: the catalogue items whose mpn or short description holds q, in any
        /// case, at most limit of them, with hits counting them all. Links in the catalogue name
        /// this server as {server}.
        /// </summary>
        static JObject Match(string queries, string server)
        {
            JArray catalogue = JArray.Parse(File.ReadAllText(Path.Combine(Folder, "catalogue.json")).Replace("{server}", server));
            JArray results = new JArray();
            foreach (JObject query in JArray.Parse(queries))
            {
                string q = ((string)query["q"] ?? "").ToLower();
                int limit = (int)query["limit"];
                JToken[] items = catalogue.Where(i => ((string)i["mpn"]).ToLower().Contains(q) || ((string)i["short_description"]).ToLower().Contains(q)).ToArray();
                results.Add(new JObject
                {
                    { "__class__", "PartsMatchResult" },
                    { "error", null },
                    { "hits", items.Length },
                    { "items", new JArray(items.Take(limit)) },
                    { "reference", null }
                });
            }
            return new JObject
            {
                { "__class__", "PartsMatchResponse" },
                { "msec", 0 },
                { "request", new JObject { { "__class__", "PartsMatchRequest" }, { "exact_only", false }, { "queries", JArray.Parse(queries) } } },
                { "results", results }
            };
        }
    }
}
