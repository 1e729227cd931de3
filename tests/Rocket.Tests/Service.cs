using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Text;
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

        internal static void MakePaid(string login)
        {
            using (WebClient client = new WebClient())
                client.UploadData(new Uri(new Uri(ConfigurationManager.AppSettings["SyncUrl"]), "/test/account"), Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(new { login = login, expires = Rocket.Meter.Now + 86400 })));
        }
    }
}
