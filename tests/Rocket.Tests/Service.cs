using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Rocket
{
    /// <summary>
    /// The stand-in that App.config points Rocket at, shared by the tests, and a fresh data folder
    /// for each Meter.
    /// </summary>
    static class Service
    {
        internal static readonly string Catalog = Path.Combine(Path.GetTempPath(), "strategies-" + Guid.NewGuid().ToString("N") + ".json");
        internal static readonly string Installer = typeof(StandIn).Assembly.Location;
        static readonly StandIn server = new StandIn(new Uri(ConfigurationManager.AppSettings["SyncUrl"]).Port, Catalog, Installer, "1.0.1");

        internal static string Home() { return Path.Combine(Path.GetTempPath(), "rocket-" + Guid.NewGuid().ToString("N")); }

        internal static Meter Meter(string home) { return server == null ? null : new Meter(home, b => b, b => b); }

        internal static Ledger Ledger(string home) { return new JavaScriptSerializer().Deserialize<Ledger>(File.ReadAllText(Path.Combine(home, "meter.dat"))); }

        /// <summary>
        /// A reply as the service sends it: a free one carries a ticket. Pairs of name and value
        /// replace or add fields.
        /// </summary>
        internal static Dictionary<string, object> Reply(string status, params object[] pairs)
        {
            long now = Rocket.Meter.Now;
            var reply = new Dictionary<string, object> { { "period", 1L }, { "free", 0L }, { "premium", 0L }, { "until", now + 86400 }, { "now", now }, { "status", status }, { "expires", 0L } };
            if (status == "free") { reply["free_ticket"] = new string('a', 64); reply["ticket_until"] = now + 600; }
            for (int i = 0; i < pairs.Length; i += 2) reply[(string)pairs[i]] = pairs[i + 1];
            return reply;
        }

        /// <summary>
        /// Runs async code away from the test thread, whose Windows Forms context has no message loop.
        /// </summary>
        internal static T Run<T>(Func<Task<T>> job) { return Task.Run(job).GetAwaiter().GetResult(); }

        internal static void Run(Func<Task> job) { Task.Run(job).GetAwaiter().GetResult(); }

        internal static void MakePaid(string login)
        {
            using (WebClient client = new WebClient())
                client.UploadData(new Uri(new Uri(ConfigurationManager.AppSettings["SyncUrl"]), "/test/account"), Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(new { login = login, expires = Rocket.Meter.Now + 86400 })));
        }
    }
}
