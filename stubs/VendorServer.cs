// Stands in for the proxy vendor's API server, which can't be had here: answers the
// api/client/... endpoints that Form1 calls, on 127.0.0.1 at the port given as the first
// argument, from data.json beside it, with the keys' proxies held in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Stubs
{
    public class VendorServer
    {
        private readonly JObject data = JObject.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.json")));
        private readonly HttpListener listener = new HttpListener();
        // Each key's current {"proxy", "province"}.
        private readonly Dictionary<string, JObject> current = new Dictionary<string, JObject>();

        public VendorServer(int port)
        {
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
        }

        public static void Main(string[] args)
        {
            var server = new VendorServer(int.Parse(args[0]));
            Console.WriteLine("Listening on http://127.0.0.1:" + args[0] + "/");
            server.Run();
        }

        /// <summary>Answers requests one at a time until Stop.</summary>
        public void Run()
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { return; }
                // Mono answers some requests itself, such as a POST without a length, and hands on a closed response.
                try { Answer(context); }
                catch (ObjectDisposedException e) { Console.WriteLine(e.Message); }
            }
        }

        public void Stop() => listener.Close();

        private void Answer(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string key = request.QueryString["proxy_key"] ?? "";
            JToken body;
            switch (request.HttpMethod + " " + request.Url.AbsolutePath)
            {
                case "GET /api/client/provinces":
                    body = new JArray(data["provinces"].Select(p => new JObject { ["id"] = p["id"], ["name"] = p["name"] }));
                    break;
                case "GET /api/client/proxy/available": body = Assign(key, request.QueryString["province_id"]); break;
                case "POST /api/client/proxy/remove":
                    bool removed = current.Remove(key);
                    body = new JObject { ["success"] = removed, ["message"] = removed ? "Proxy removed" : "This key holds no proxy" };
                    break;
                case "GET /api/client/proxy/current":
                    body = current.TryGetValue(key, out JObject held) ? held : Message("This key holds no proxy");
                    break;
                case "GET /api/client/key/detail": body = Detail(key); break;
                case "GET /api/client/user/current": body = User(request.Headers["X-API-Key"]); break;
                case "GET /api/client/pricing": body = data["pricing"]; break;
                default: context.Response.StatusCode = 404; body = Message("Not found"); break;
            }
            byte[] bytes = Encoding.UTF8.GetBytes(body.ToString(Formatting.None));
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        /// <summary>Gives the key the first proxy of the province, or of any, other than the one it holds where the pool allows.</summary>
        private JObject Assign(string key, string provinceId)
        {
            JObject k = FindKey(key);
            if (k == null) return Message("Invalid proxy key");
            if (!IsActive(k)) return Message("Proxy key is inactive or expired");
            List<JObject> pool = data["provinces"].Where(p => provinceId == null || (string)p["id"] == provinceId)
                .SelectMany(p => p["proxies"].Select(x => new JObject { ["proxy"] = x, ["province"] = p["name"] })).ToList();
            current.TryGetValue(key, out JObject held);
            JObject next = pool.FirstOrDefault(p => held == null || (string)p["proxy"] != (string)held["proxy"]) ?? pool.FirstOrDefault();
            if (next == null) return Message("No proxy available in this province");
            return current[key] = next;
        }

        private JObject Detail(string key)
        {
            JObject k = FindKey(key);
            if (k == null) return Message("Invalid proxy key");
            return new JObject { ["proxyKey"] = k["proxyKey"], ["keyType"] = k["keyType"], ["isActive"] = IsActive(k), ["expiredAt"] = k["expiredAt"] };
        }

        private JObject User(string apiKey)
        {
            JToken u = data["users"].FirstOrDefault(x => (string)x["apiKey"] == apiKey);
            if (u == null) return Message("Invalid API key");
            return new JObject { ["userName"] = u["userName"], ["balance"] = u["balance"], ["role"] = u["role"] };
        }

        private JObject FindKey(string key) => data["keys"].Children<JObject>().FirstOrDefault(k => (string)k["proxyKey"] == key);

        private static bool IsActive(JObject k) => (bool)k["isActive"] && (DateTime)k["expiredAt"] > DateTime.UtcNow;

        private static JObject Message(string text) => new JObject { ["message"] = text };
    }
}
