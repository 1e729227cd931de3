/*
 * MediaHealth keeps per-profile delivery latency and a progress/failure state for choosing a
 * reserve profile and deciding on fallback, with every member guarded by one lock. Progress and
 * Failure reports carry a generation number, so reports made before Reset are ignored.
 * ConnectionHistory builds a profile file path from the ids of currently listed networks and
 * appends lines to a size-capped log. Ledger, StopReport and BoundDevice only hold data.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

 namespace Rocket {

sealed class MediaHealth {
    readonly object gate = new object();
    long firstFailure;
    long lastProgress=-60000;
    int failures, generation;
    bool healthy;
    readonly int[] deliveryMs=new int[ProfilePorts.Profiles];
    readonly long[] failedUntil=new long[ProfilePorts.Profiles];

    internal void SampleDelivery(int profile, long ms){
        // The first sample is stored directly; later ones blend three parts old to one part new,
        // with each sample clamped to 1..60000 ms. Example: 400 then 800 gives (1200+800)/4=500.
        lock(gate)
            deliveryMs[profile]=deliveryMs[profile]==0 ? (int)Math.Max(1L,Math.Min(60000L,ms)) : (deliveryMs[profile]*3+(int)Math.Max(1L,Math.Min(60000L,ms)))/4;
    }
    /// <summary>
    /// Marks current as failed for 60 s, then scans the other profiles starting just after current.
    /// Bits set in tried are skipped, unmeasured profiles score 60001, and recently failed ones get
    /// 100000 added. The strict &lt; keeps the earliest profile in scan order on ties; -1 means
    /// every other profile was tried.
    /// </summary>
    internal int ChooseReserve(int current,int tried,long now){
        lock(gate){
            failedUntil[current]=now+60000;
            int best=-1,score=int.MaxValue;
            for(int i=1;i<ProfilePorts.Profiles;i++){
                int p=(current+i)%ProfilePorts.Profiles;
                if((tried&(1<<p))!=0) continue;
                int s=deliveryMs[p]==0 ? 60001 : deliveryMs[p];
                if(now<failedUntil[p]) s+=100000;
                if(s<score){score=s;best=p;}
            }
            return best;
        }
    }
    /// <summary>
    /// Milliseconds derived from the high-resolution timestamp.
    /// </summary>
    internal static long Now { get { return Stopwatch.GetTimestamp()/(Stopwatch.Frequency/1000L); } }
    internal int Generation { get { lock(gate) return generation; } }
    /// <summary>
    /// Starting lastProgress at -60000 keeps the 8000 ms progress check from suppressing early
    /// failures.
    /// </summary>
    internal void Reset(){lock(gate){generation++;failures=0;healthy=false;lastProgress=-60000;}}
    internal void Progress(int gen,long now){lock(gate){if(gen!=generation)return;lastProgress=now;healthy=true;failures=0;}}
    /// <summary>
    /// Failures within 8 s of progress are ignored, and the count restarts once the first counted
    /// failure is more than 30 s old.
    /// </summary>
    internal void Failure(int gen,long now){lock(gate){if(gen!=generation || now-lastProgress<8000)return;if(failures==0 || now-firstFailure>30000){firstFailure=now;failures=0;}failures++;}}
    internal bool TryFallback(long now){int ignored;return TryFallback(now,out ignored);}
    internal bool TryFallback(long now,out int count){
        lock(gate){
            count=failures;
            // Fallback needs three failures within 30 s of the first one and no progress for 8 s;
            // a successful check clears the count.
            if(failures<3 || now-firstFailure>30000 || now-lastProgress<8000)return false;
            failures=0;return true;
        }
    }
    internal bool HasProgress{get{lock(gate)return healthy;}}
    /// <summary>
    /// Needs both the healthy flag and progress within the last 2 s.
    /// </summary>
    internal bool RecentlyHealthy(long now){lock(gate)return healthy && now-lastProgress<2000;}
}

static class ConnectionHistory
{
    static readonly object logLock = new object();

    /// <summary>
    /// Ids are sorted so that their enumeration order does not change the hash, and the result is
    /// uppercase hex. Returns null when there are no networks or on any exception.
    /// </summary>
    internal static string NetworkFile(string home)
    {
        try
        {
            Type type = Type.GetTypeFromCLSID(new Guid("DCB00C01-570F-4A9B-8D69-199FDBA5723B"));
            dynamic manager = Activator.CreateInstance(type);
            try
            {
                List<string> ids = new List<string>();
                foreach (dynamic network in manager.GetNetworks(1))
                    ids.Add(network.GetNetworkId().ToString());
                if (ids.Count == 0) return null;
                ids.Sort(StringComparer.Ordinal);
                using (SHA256 hash = SHA256.Create())
                {
                    string digest = BitConverter.ToString(hash.ComputeHash(
                        Encoding.UTF8.GetBytes(string.Join(",", ids.ToArray())))).Replace("-", "");
                    return Path.Combine(home, "network-" + digest + ".profile");
                }
            }
            finally { Marshal.ReleaseComObject(manager); }
        }
        catch (Exception) { return null; }
    }

    internal static void Log(string home, string line)
    {
        try
        {
            lock (logLock)
            {
                string path = Path.Combine(home, "connection-test.log");
                // At 256 KiB the log is moved to .previous, overwriting the older copy.
                if (File.Exists(path) && new FileInfo(path).Length >= 256 * 1024)
                {
                    File.Copy(path, path + ".previous", true);
                    File.Delete(path);
                }
                File.AppendAllText(path, DateTime.UtcNow.ToString("o") + " " + line + Environment.NewLine);
            }
        }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}

public sealed class Ledger { public string token,login;public long period,free,premium,until,warnedPeriod,lastTraffic,lastStop;public string stopReason;public StopReport pendingReport;public bool diagnostics=true; }
public sealed class StopReport { public string id,reason,version;public long at;public int? engine,error,stage;public long[][] attempts; }

sealed class BoundDevice
{
    internal readonly string Id, Kind, Name;
    internal BoundDevice(string id, string kind, string name)
    { Id = id; Kind = kind; Name = name; }
}
 }
