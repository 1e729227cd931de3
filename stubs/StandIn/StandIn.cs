// Stand-in, not the real service: it plays the metering, account and device service that
// Meter.Sync posts to, and the update feed that UpdateClient and StrategyRelease.Refresh read,
// which can't be reached here. It listens on 127.0.0.1 only and answers from what it is sent and
// from the files named on its command line. Every login is unpaid until a test's own call to
// POST /test/account names it with an expiry.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace Rocket
{
    internal sealed class StandIn : IDisposable
    {
        const long FreeLimit = 10000000000;
        const int DeviceLimit = 2;
        readonly HttpListener listener = new HttpListener();
        readonly JavaScriptSerializer json = new JavaScriptSerializer();
        readonly object gate = new object();
        readonly string catalog, installer, version;
        readonly Dictionary<string, long[]> counters = new Dictionary<string, long[]>();
        readonly Dictionary<string, long> accounts = new Dictionary<string, long>();
        readonly Dictionary<string, List<Dictionary<string, object>>> devices = new Dictionary<string, List<Dictionary<string, object>>>();
        readonly Dictionary<string, int[]> cohorts = new Dictionary<string, int[]>();

        static int Main(string[] args)
        {
            int port;
            if ((args.Length != 2 && args.Length != 4) || !int.TryParse(args[0], out port))
            {
                Console.Error.WriteLine("StandIn.exe <port> <strategies.json> [<installer> <version>]");
                return 2;
            }
            using (new StandIn(port, args[1], args.Length == 4 ? args[2] : null, args.Length == 4 ? args[3] : null))
            {
                Console.WriteLine("Stand-in on http://127.0.0.1:" + port + "/");
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }

        internal StandIn(int port, string catalog, string installer, string version)
        {
            this.catalog = catalog;
            this.installer = installer;
            this.version = version;
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (HttpListenerException) { return; }
                catch (ObjectDisposedException) { return; }
                ThreadPool.QueueUserWorkItem(_ => Answer(context));
            }
        }

        void Answer(HttpListenerContext context)
        {
            HttpListenerResponse response = context.Response;
            try
            {
                string path = context.Request.Url.AbsolutePath;
                string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                byte[] reply;
                if (context.Request.HttpMethod == "POST" && path == "/api/desktop/v1/sync")
                {
                    string authorization = context.Request.Headers["Authorization"] ?? "";
                    if (!authorization.StartsWith("Bearer ")) { response.StatusCode = 401; response.Close(); return; }
                    reply = Encoding.UTF8.GetBytes(json.Serialize(Sync(json.Deserialize<Dictionary<string, object>>(body), authorization.Substring(7), context.Request.RemoteEndPoint.Address.ToString())));
                }
                else if (context.Request.HttpMethod == "POST" && path == "/test/account")
                {
                    Dictionary<string, object> account = json.Deserialize<Dictionary<string, object>>(body);
                    lock (gate) accounts[(string)account["login"]] = Convert.ToInt64(account["expires"]);
                    reply = new byte[0];
                }
                else if (path == "/updates/desktop/latest.json" && installer != null)
                {
                    byte[] file = File.ReadAllBytes(installer);
                    string sha256;
                    using (SHA256 hash = SHA256.Create()) sha256 = Hex(hash.ComputeHash(file));
                    reply = Sign(Encoding.UTF8.GetBytes(json.Serialize(new { product = "youtube-rocket-desktop-windows-x64", version = version, file = InstallerName, bytes = file.Length, sha256 = sha256 })));
                }
                else if (installer != null && path == "/updates/desktop/" + InstallerName) reply = File.ReadAllBytes(installer);
                else if (path == "/updates/desktop/strategies.json") reply = Sign(File.ReadAllBytes(catalog));
                else { response.StatusCode = 404; response.Close(); return; }
                response.ContentLength64 = reply.Length;
                response.OutputStream.Write(reply, 0, reply.Length);
                response.Close();
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
                try { response.StatusCode = 500; response.Close(); } catch (Exception) { }
            }
        }

        string InstallerName { get { return "YouTube-Rocket-Desktop-" + version + "-Setup.exe"; } }

        /// <summary>
        /// The envelope that UpdateClient.VerifyPayload checks: RSA PKCS#1 v1.5 over SHA-256.
        /// </summary>
        internal static byte[] Sign(byte[] payload)
        {
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            using (StreamReader key = new StreamReader(typeof(StandIn).Assembly.GetManifestResourceStream("UpdatePrivateKey")))
            {
                rsa.PersistKeyInCsp = false;
                rsa.FromXmlString(key.ReadToEnd());
                byte[] signature = rsa.SignData(payload, CryptoConfig.MapNameToOID("SHA256"));
                return Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(new { payload = Convert.ToBase64String(payload), signature = Convert.ToBase64String(signature) }));
            }
        }

        static string Hex(byte[] bytes) { return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant(); }

        static string Sha256(string text) { using (SHA256 hash = SHA256.Create()) return Hex(hash.ComputeHash(Encoding.ASCII.GetBytes(text))); }

        /// <summary>
        /// A period is a calendar month in UTC. Within it a counter never goes down.
        /// </summary>
        Dictionary<string, object> Sync(Dictionary<string, object> request, string token, string address)
        {
            DateTime today = DateTime.UtcNow;
            long now = new DateTimeOffset(today).ToUnixTimeSeconds();
            long period = today.Year * 100 + today.Month;
            long until = new DateTimeOffset(new DateTime(today.Year, today.Month, 1, 0, 0, 0, DateTimeKind.Utc).AddMonths(1)).ToUnixTimeSeconds();
            string login = request["login"] as string ?? "", id = "pc-" + Sha256(token), status = "free";
            var reply = new Dictionary<string, object> { { "period", period }, { "until", until }, { "now", now }, { "expires", 0L } };
            lock (gate)
            {
                long[] held;
                if (!counters.TryGetValue(token, out held) || held[0] != period) counters[token] = held = new long[] { period, 0, 0 };
                if (Convert.ToInt64(request["period"]) == period)
                {
                    held[1] = Math.Max(held[1], Convert.ToInt64(request["free"]));
                    held[2] = Math.Max(held[2], Convert.ToInt64(request["premium"]));
                }
                reply["free"] = held[1];
                reply["premium"] = held[2];
                // A device leaves every account it was bound to when it logs out.
                if (login == "") foreach (var bound in devices.Values) bound.RemoveAll(d => (string)d["id"] == id);
                long expires;
                if (login == "") status = "free";
                else if (!accounts.TryGetValue(login, out expires)) status = "not_found";
                else if (expires <= now) status = "expired";
                else
                {
                    List<Dictionary<string, object>> bound;
                    if (!devices.TryGetValue(login, out bound)) devices[login] = bound = new List<Dictionary<string, object>>();
                    if (!bound.Any(d => (string)d["id"] == id))
                    {
                        if (bound.Count >= DeviceLimit) status = "blocked";
                        else bound.Add(new Dictionary<string, object> { { "id", id }, { "kind", "pc" }, { "name", request["device"] } });
                    }
                    if (status != "blocked")
                    {
                        status = "active";
                        reply["expires"] = expires;
                        reply["devices_used"] = bound.Count;
                        reply["devices_limit"] = DeviceLimit;
                        reply["devices"] = bound.ToArray();
                    }
                }
                if (status == "free")
                {
                    byte[] ticket = new byte[32];
                    using (RandomNumberGenerator random = RandomNumberGenerator.Create()) random.GetBytes(ticket);
                    reply["free_ticket"] = Hex(ticket);
                    reply["ticket_until"] = now + 600;
                    if (held[1] >= FreeLimit) reply["blocked_reason"] = "free_limit";
                }
                object diagnostic, scores;
                if (request.TryGetValue("diagnostic", out diagnostic) && diagnostic is Dictionary<string, object>) reply["diagnostic_ack"] = ((Dictionary<string, object>)diagnostic)["id"];
                // Each cohort keeps the best time that any report gave each strategy.
                if (request.TryGetValue("calibration", out scores) && scores is ArrayList && ((ArrayList)scores).Count == 8)
                {
                    int[] times = ((ArrayList)scores).Cast<object>().Select(Convert.ToInt32).ToArray();
                    string test = request["calibrationTest"] as string ?? "";
                    int[] best;
                    if (!cohorts.TryGetValue(test, out best)) cohorts[test] = best = new int[8];
                    for (int i = 0; i < 8; i++) if (times[i] > 0 && (best[i] == 0 || times[i] < best[i])) best[i] = times[i];
                    reply["calibration_ack"] = true;
                }
                if (true.Equals(request["wantCohort"]))
                {
                    string cohort = Sha256(address).Substring(0, 24);
                    reply["cohort_key"] = cohort;
                    int[] best;
                    if (cohorts.TryGetValue(cohort, out best))
                    {
                        int[] ids = Enumerable.Range(0, 8).Where(i => best[i] > 0).OrderBy(i => best[i]).Take(3).ToArray();
                        if (ids.Length == 3) reply["cohort_hint"] = (ids[0] + 1) * 100 + (ids[1] + 1) * 10 + ids[2] + 1;
                    }
                }
            }
            reply["status"] = status;
            Console.WriteLine("sync token={0}… login={1} status={2} free={3} stopReason={4}", token.Substring(0, Math.Min(8, token.Length)), login, status, reply["free"], request["stopReason"]);
            return reply;
        }

        public void Dispose() { listener.Close(); }
    }
}
