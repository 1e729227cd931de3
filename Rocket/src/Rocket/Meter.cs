/*
 * Counts the traffic units this device is granted, in separate free and premium counters, and
 * keeps them in an encrypted ledger file. It reconciles those counters with a remote sync
 * endpoint, whose reply decides whether the device may keep serving. The constructor loads or
 * creates a 64-character hex token, keeps it matched with a sealed copy in the current user's
 * registry, and derives the device id from the token's hash. Allocate grants units only when
 * Ready, and Ready depends on state that ApplyReply sets after a Sync. One lock object guards all
 * mutable state, and Sync releases it during the HTTP exchange.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace Rocket
{
    public sealed class Meter
    {
        /// <summary>
        /// Free allowance, in the same units Allocate grants; once data.free reaches it, free
        /// serving stops unless a paid term is running.
        /// </summary>
        const long Limit = 10000000000;
        /// <summary>
        /// At or above this free usage, TryMarkFreeUsageWarning reports a warning, at most once per
        /// period.
        /// </summary>
        const long WarningThreshold = 8000000000;
        internal const string RegistrationPath = @"Software\YouTube Rocket\Desktop";
        static readonly string AppVersion = typeof(Meter).Assembly.GetName().Version.ToString(3);
        private readonly object gate = new object();
        private readonly string file;
        /// <summary>
        /// Seals the ledger before each write; the public constructor passes DPAPI with
        /// current-user scope, so only the same Windows user can unseal the file.
        /// </summary>
        private readonly Func<byte[], byte[]> protect;
        private readonly JavaScriptSerializer json = new JavaScriptSerializer();
        /// <summary>
        /// Random id, new for each instance, sent as "run" with every sync next to the sample
        /// counters.
        /// </summary>
        private readonly string sampleRun = Guid.NewGuid().ToString("N");
        /// <summary>
        /// One row per profile with three columns: attempts, received count, and summed received
        /// milliseconds. Only rows 0 to 2 are sent in sync requests.
        /// </summary>
        private readonly long[,] samples = new long[ProfilePorts.Profiles, 3];
        internal volatile bool AskForCohort;
        internal volatile int CatalogVersion = 1;
        internal int CohortHint;
        internal string CohortKey = "";
        /// <summary>
        /// Latest calibration scores still waiting for a server acknowledgement.
        /// </summary>
        private int[] pendingCalibration;
        private string reportKey;
        private Ledger data;
        /// <summary>
        /// serverTime and refreshed pair the server's Unix time with the local monotonic second at
        /// which it arrived, and Clock extrapolates from them. lastSaved is free plus premium at
        /// the last Save and throttles writes.
        /// </summary>
        private long lastSaved, serverTime, expires, refreshed;
        /// <summary>
        /// remoteFreeLimit lets the server end free use even while the local counter is below
        /// Limit.
        /// </summary>
        private bool paid, serverDenied, remoteFreeLimit;
        private long ticketUntil;
        private string freeTicket;
        private EventWaitHandle engineStop;
        private int? devicesUsed, devicesLimit;
        /// <summary>
        /// Holds at most four timing attempts, oldest first, which are copied into any stop report
        /// that is created.
        /// </summary>
        private readonly Queue<long[]> recent = new Queue<long[]>();
        private BoundDevice[] boundDevices;

        /// <summary>
        /// Every call counts an attempt, but only received ones add to the success count and the
        /// duration sum; each duration is capped at 300000 ms before it is added.
        /// </summary>
        internal void RecordMedia(int profile, bool received, long milliseconds)
        {
            lock (gate)
            {
                samples[profile, 0]++;
                if (received) { samples[profile, 1]++; samples[profile, 2] += Math.Min(milliseconds, 300000); }
            }
        }
        internal void ReportCalibration(int[] scores)
        {
            // Only the latest scores are kept, and reportKey captures the cohort key at this
            // moment, so the sync sends the key the scores were taken under even if CohortKey
            // changes later.
            lock (gate) { pendingCalibration = scores; reportKey = CohortKey; }
        }
        /// <summary>
        /// Copies one profile's three counters into a new array; callers hold gate.
        /// </summary>
        private long[] SampleRow(int profile) { return new long[] { samples[profile, 0], samples[profile, 1], samples[profile, 2] }; }
        public bool DeviceBlocked { get; private set; }

        /// <summary>
        /// If the free allowance is already exhausted when the handle is attached, it is set at
        /// once, so the waiter does not have to wait for the next Allocate or reply.
        /// </summary>
        internal void AttachEngineStop(EventWaitHandle signal)
        {
            lock (gate)
            {
                engineStop = signal;
                if (signal != null && FreeLimitReached) signal.Set();
            }
        }

        internal string PremiumTimeLeft
        {
            get
            {
                lock (gate)
                {
                    // Remaining paid seconds by the server-anchored clock, floored at zero. For
                    // example, 90061 gives 1 day 1 hour, 3700 gives 1 hour 1 minute, and 59 gives
                    // seconds only.
                    long rest = Math.Max(0, expires - Clock());
                    return rest >= 86400 ? string.Format("{0} д {1} ч", rest / 86400, rest / 3600 % 24)
                        : rest >= 3600 ? string.Format("{0} ч {1} мин", rest / 3600, rest / 60 % 60)
                        : rest >= 60 ? rest / 60 + " мин" : rest + " с";
                }
            }
        }
        /// <summary>
        /// Returns a shallow copy of the array, so callers cannot replace entries in the stored
        /// list.
        /// </summary>
        internal BoundDevice[] BoundDevices { get { lock (gate) { return boundDevices == null ? null : (BoundDevice[])boundDevices.Clone(); } } }
        internal bool HasFreeDeviceSlot
        {
            get
            {
                lock (gate)
                {
                    // False when the server did not report both counts; a slot is free only while
                    // used is strictly below the limit, for example 1 of 2.
                    return devicesUsed.HasValue && devicesLimit.HasValue && devicesUsed < devicesLimit;
                }
            }
        }

        /// <summary>
        /// Wall-clock Unix seconds; used for attempt timestamps and as the stop time when no server
        /// time has been received yet.
        /// </summary>
        public static long Now { get { return DateTimeOffset.UtcNow.ToUnixTimeSeconds(); } }
        public string DeviceId { get; private set; }
        public string DeviceName { get; private set; }

        public Meter(string directory)
            : this(directory, b => ProtectedData.Protect(b, null, DataProtectionScope.CurrentUser),
                b => ProtectedData.Unprotect(b, null, DataProtectionScope.CurrentUser), ReadRegistration, WriteRegistration)
        {
        }

        private static byte[] ReadRegistration()
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistrationPath))
            {
                object value = key == null ? null : key.GetValue("Registration");
                // A value of any type other than binary under this name is treated as corruption
                // rather than ignored.
                if (value != null && !(value is byte[])) throw new InvalidDataException("Повреждена регистрация Rocket.");
                return (byte[])value;
            }
        }

        private static void WriteRegistration(byte[] bytes)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistrationPath))
            {
                key.SetValue("Registration", bytes, RegistryValueKind.Binary);
                key.Flush();
            }
        }

        private static bool ValidToken(string value)
        {
            // Accepts exactly 64 lowercase hex characters; \A and \z also reject the trailing
            // newline that $ would allow.
            return value != null && Regex.IsMatch(value, @"\A[0-9a-f]{64}\z");
        }

        /// <summary>
        /// The registry token wins over the file. If the two tokens differ, the ledger restarts at
        /// zero counters under the registry token. If neither exists, a random token is created.
        /// The registry copy is written only when it was absent.
        /// </summary>
        internal Meter(string directory, Func<byte[], byte[]> seal, Func<byte[], byte[]> unseal,
            Func<byte[]> readIdentity = null, Action<byte[]> writeIdentity = null)
        {
            protect = seal;
            Directory.CreateDirectory(directory);
            file = Path.Combine(directory, "meter.dat");
            byte[] stored = readIdentity == null ? null : readIdentity();
            string identity = stored == null ? null : Encoding.ASCII.GetString(unseal(stored));
            if (stored != null && !ValidToken(identity)) throw new InvalidDataException("Повреждена регистрация Rocket.");
            if (File.Exists(file))
            {
                // A ledger file that cannot be unsealed or parsed makes the constructor throw;
                // there is no fallback to a fresh ledger.
                data = json.Deserialize<Ledger>(Encoding.UTF8.GetString(unseal(File.ReadAllBytes(file))));
                if (data == null || !ValidToken(data.token))
                    throw new InvalidDataException("Повреждён локальный счётчик Rocket.");
            }
            if (data == null || (identity != null && data.token != identity))
            {
                if (identity == null)
                {
                    byte[] bytes = new byte[32];
                    using (RandomNumberGenerator random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
                    // Turns the 32 random bytes into 64 lowercase hex characters, the form that
                    // ValidToken requires.
                    identity = BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
                }
                data = new Ledger { token = identity, login = "" };
                // The new ledger is written before the registry copy, so the token is on disk
                // first.
                Save();
            }
            if (stored == null && writeIdentity != null)
                writeIdentity(seal(Encoding.ASCII.GetBytes(data.token)));
            DeviceName = Environment.MachineName;
            using (SHA256 hash = SHA256.Create())
                DeviceId = "pc-" + BitConverter.ToString(hash.ComputeHash(Encoding.ASCII.GetBytes(data.token))).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Writes to a ".new" file, flushes it to disk, then swaps it in with Replace, or with Move
        /// on the first write, so an interrupted write leaves the previous ledger intact. Callers
        /// other than the constructor hold gate.
        /// </summary>
        void Save()
        {
            byte[] bytes = protect(Encoding.UTF8.GetBytes(json.Serialize(data)));
            string temp = file + ".new";
            using (FileStream stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
            { stream.Write(bytes, 0, bytes.Length); stream.Flush(true); }
            if (File.Exists(file)) File.Replace(temp, file, null); else File.Move(temp, file);
            // Records the combined total so that Allocate writes again only after another 1048576
            // units have been granted.
            lastSaved = data.free + data.premium;
        }

        public void Flush() { lock (gate) Save(); }

        /// <summary>
        /// Exhausted when either the server flag is set or the local counter has reached Limit,
        /// unless an unexpired paid term lifts it.
        /// </summary>
        public bool FreeLimitReached { get { lock (gate) return (remoteFreeLimit || data.free >= Limit) && (!paid || Clock() >= expires); } }
        public long Used { get { lock (gate) return data.free; } }
        public long PremiumUsed { get { lock (gate) return data.premium; } }
        public long Until { get { lock (gate) return data.until; } }
        public long Expires { get { lock (gate) return expires; } }
        public bool Paid { get { lock (gate) return paid && Clock() < expires; } }
        public string DeviceSlots { get { lock (gate) return devicesUsed.HasValue && devicesLimit.HasValue ? "Занято " + devicesUsed + " из " + devicesLimit + " устройств" : "Слоты устройств недоступны"; } }
        public string Login { get { lock (gate) return data.login; } }
        /// <summary>
        /// Monotonic whole seconds from Stopwatch, unaffected by changes to the system clock.
        /// </summary>
        static long Tick() { return Stopwatch.GetTimestamp() / Stopwatch.Frequency; }
        /// <summary>
        /// Server time at the last reply plus the monotonic seconds since then; a reply with
        /// now=1000 taken at tick 50 yields 1030 at tick 80.
        /// </summary>
        private long Clock() { return serverTime + Tick() - refreshed; }
        public bool Ready
        {
            get
            {
                // Needs a received, non-denied reply. Paid mode then needs an unexpired term. Free
                // mode needs a ticket still inside its window, a time inside the period, and a
                // counter below Limit.
                lock (gate) return !serverDenied && serverTime > 0 && (paid ? Clock() < expires :
                    freeTicket != null && Clock() < ticketUntil && Clock() < data.until && data.free < Limit);
            }
        }

        internal bool TryMarkFreeUsageWarning()
        {
            lock (gate)
            {
                // Returns false without saving when there is no server time, no period, the period
                // is over, a paid term is running, usage is below the threshold, or this period
                // was already warned.
                if (serverTime <= 0 || data.period <= 0 || Clock() >= data.until || paid && Clock() < expires ||
                    data.free < WarningThreshold || data.warnedPeriod == data.period) return false;
                long previous = data.warnedPeriod;
                data.warnedPeriod = data.period;
                // If the save fails, the flag is rolled back so a later call can warn again, and
                // the exception still reaches the caller.
                try { Save(); }
                catch { data.warnedPeriod = previous; throw; }
                return true;
            }
        }

        /// <summary>
        /// Returns 0 when not Ready. Paid mode grants the whole count; free mode clamps it to what
        /// remains, so with free at Limit-100 a request for 300 grants 100.
        /// </summary>
        public int Allocate(int count)
        {
            lock (gate)
            {
                if (!Ready) return 0;
                int grant = paid ? count : (int)Math.Min(count, Limit - data.free);
                if (grant > 0) data.lastTraffic = Clock();
                if (paid) data.premium += grant; else data.free += grant;
                // Because the grant is clamped, the free counter lands exactly on Limit, so this
                // equality catches exhaustion.
                if (!paid && data.free == Limit && engineStop != null) engineStop.Set();
                // Saves after each 1 MiB of combined usage, and also as soon as the free counter
                // hits Limit, so the exhausted state is on disk.
                if (data.free + data.premium - lastSaved >= 1024 * 1024 || (!paid && data.free == Limit)) Save();
                return grant;
            }
        }

        internal bool Diagnostics { get { lock (gate) return data.diagnostics; } }
        internal void SetDiagnostics(bool enabled)
        {
            lock (gate)
            {
                data.diagnostics = enabled;
                // Turning diagnostics off drops buffered attempts and any unsent report, so
                // nothing gathered earlier is uploaded later.
                if (!enabled) { recent.Clear(); data.pendingReport = null; }
                Save();
            }
        }
        internal void BeginDiagnostics() { lock (gate) recent.Clear(); }
        /// <summary>
        /// Ignored unless diagnostics are on. Each row holds: timestamp, profile plus one, dns,
        /// tcp, first, total, bytes.
        /// </summary>
        internal void Attempt(int profile, long dns, long tcp, long first, long total, long bytes)
        {
            lock (gate)
            {
                if (!data.diagnostics) return;
                if (recent.Count >= 4) recent.Dequeue();
                recent.Enqueue(new[] { Now, profile + 1L, dns, tcp, first, total, bytes });
            }
        }
        internal void RecordStop(string reason, int? engine = null, int? error = null, int? stage = null)
        {
            lock (gate)
            {
                // Uses the server-anchored clock once a reply exists, otherwise local wall time.
                data.lastStop = serverTime > 0 ? Clock() : Now;
                data.stopReason = reason;
                if (data.diagnostics)
                {
                    // Manual stops must not replace a diagnosis already waiting for upload.
                    bool manual = reason == "manual" || reason == "app_exit" || reason == "windows_exit";
                    if (!manual || data.pendingReport == null)
                    {
                        data.pendingReport = new StopReport { id = Guid.NewGuid().ToString("N"), at = data.lastStop,
                            reason = reason, engine = engine, error = error, stage = stage, attempts = recent.ToArray(), version = AppVersion };
                        // Only I/O and access failures are swallowed; the report stays in memory
                        // and reaches disk at the next successful Save.
                        try { Save(); } catch (IOException) { } catch (UnauthorizedAccessException) { }
                    }
                }
            }
        }

        /// <summary>
        /// A null candidate is an automatic refresh that keeps the stored login, a non-empty one
        /// tries that login, and "" clears it. State is captured under gate, the request runs
        /// outside it, and the reply is applied afterwards.
        /// </summary>
        public string Sync(string candidate, bool connected = false)
        {
            string request, token;
            long sentPeriod;
            int[] calibration;
            StopReport report;
            // Read once, so the same value shapes both the request and the handling of the reply.
            bool askCohort = AskForCohort;
            lock (gate)  // Persist before networking so a crash cannot lose locally served bytes.
            {
                Save();
                token = data.token;
                sentPeriod = data.period;
                calibration = pendingCalibration;
                report = data.diagnostics ? data.pendingReport : null;
                request = json.Serialize(new { period = data.period, free = data.free, premium = data.premium, login = candidate ?? data.login,
                    device = DeviceName, version = AppVersion, probing = connected, ticket = freeTicket,
                    trafficAt = data.lastTraffic, stop = data.lastStop, stopReason = data.stopReason, catalog = CatalogVersion,
                    wantCohort = askCohort, calibration = calibration, calibrationTest = reportKey,
                    run = sampleRun, media = new[] { SampleRow(0), SampleRow(1) }, web = SampleRow(2) });
            }
            if (report != null)
            {
                // Never create an oversize request for the report.
                string withReport = request.Substring(0, request.Length - 1) + ",\"diagnostic\":" + json.Serialize(report) + "}";
                if (Encoding.UTF8.GetByteCount(withReport) <= 2048) request = withReport;
            }

            var http = (HttpWebRequest)WebRequest.Create(System.Configuration.ConfigurationManager.AppSettings["SyncUrl"] ?? "https://meter.example/api/desktop/v1/sync");
            http.Method = "POST";
            http.ContentType = "application/json";
            // Redirects are refused, and both timeouts are 10 s. Network or parse failures throw
            // out of Sync after the ledger has already been saved.
            http.AllowAutoRedirect = false;
            http.Timeout = 10000;
            http.ReadWriteTimeout = 10000;
            http.Headers["Authorization"] = "Bearer " + token;
            byte[] payload = Encoding.UTF8.GetBytes(request);
            using (var stream = http.GetRequestStream()) stream.Write(payload, 0, payload.Length);
            Dictionary<string, object> reply;
            using (var response = http.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
                reply = json.Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
            // ApplyReply takes gate itself, so it is called outside the lock.
            string status = ApplyReply(reply, sentPeriod, candidate);
            lock (gate)
            {
                // Clears the pending report only if it is still the same object and the server
                // echoed its id; a newer report recorded during the request survives.
                if (report != null && object.ReferenceEquals(data.pendingReport, report) &&
                    reply.TryGetValue("diagnostic_ack", out object diagnosticAck) && (diagnosticAck as string) == report.id)
                    data.pendingReport = null;
                if (askCohort)
                {
                    object serverCohort;
                    // Accepts the key only as exactly 24 lowercase hex characters; the hint is
                    // kept only when there is a key and StrategyCatalog.Decode returns a value for
                    // it.
                    CohortKey = reply.TryGetValue("cohort_key", out serverCohort) && serverCohort is string &&
                        Regex.IsMatch((string)serverCohort, @"^[a-f0-9]{24}$") ? (string)serverCohort : "";
                    object hint;
                    CohortHint = CohortKey.Length > 0 && reply.TryGetValue("cohort_hint", out hint) && hint is int &&
                        StrategyCatalog.Decode((int)hint) != null ? (int)hint : 0;
                }
                // Same reference check as for the report: scores replaced during the request stay
                // pending.
                if (calibration != null && object.ReferenceEquals(calibration, pendingCalibration) &&
                    reply.TryGetValue("calibration_ack", out object calibrationAck) && calibrationAck is bool && (bool)calibrationAck)
                    pendingCalibration = null;
            }
            // The retry passes "" instead of null, so it recurses at most once, and ApplyReply
            // then stores the empty login.
            if (candidate == null && !string.IsNullOrEmpty(Login) && (status == "expired" || status == "inactive" || status == "not_found"))
                return Sync("", connected); // The stored account is no longer valid, so clear the stored login.
            return status;
        }

        // Treat malformed server detail as unavailable.
        private BoundDevice[] ParseDevices(Dictionary<string, object> reply)
        {
            object raw;
            // Relies on devicesUsed, which ApplyReply sets just before calling this.
            if (!devicesUsed.HasValue || !reply.TryGetValue("devices", out raw)) return null;
            var entries = raw as System.Collections.IList;
            // The list must match the reported used count and may hold at most two devices.
            if (entries == null || entries.Count != devicesUsed || entries.Count > 2) return null;
            var result = new List<BoundDevice>(entries.Count); var identifiers = new HashSet<string>(StringComparer.Ordinal);
            foreach (object entry in entries)
            {
                var map = entry as Dictionary<string, object>; object rawId, rawKind, rawName;
                if (map == null || !map.TryGetValue("id", out rawId) || !map.TryGetValue("kind", out rawKind)) return null;
                map.TryGetValue("name", out rawName);
                string id = rawId as string, kind = rawKind as string, name = rawName as string;
                // An empty id, an id over 512 characters, an unknown kind or a duplicate id voids
                // the whole list, not just that entry.
                if (string.IsNullOrEmpty(id) || id.Length > 512 || (kind != "pc" && kind != "browser") || !identifiers.Add(id)) return null;
                result.Add(new BoundDevice(id, kind, name));
            }
            // The list is kept only if it includes this device's own id.
            return identifiers.Contains(DeviceId) ? result.ToArray() : null;
        }

        internal string ApplyReply(Dictionary<string, object> r, long oldPeriod, string candidate)
        {
            lock (gate)
            {
                // A reply without period, free, premium, until, now, status or expires throws
                // KeyNotFoundException.
                long period = Convert.ToInt64(r["period"]);
                // A new period resets both counters before the max merge. Within the same period,
                // local 500 against server 300 keeps 500; after a period change, 300 is taken.
                if (oldPeriod != period) { data.free = 0; data.premium = 0; data.period = period; }
                data.free = Math.Max(Convert.ToInt64(r["free"]), data.free);
                data.premium = Math.Max(Convert.ToInt64(r["premium"]), data.premium);
                data.until = Convert.ToInt64(r["until"]);
                serverTime = Convert.ToInt64(r["now"]);
                refreshed = Tick();
                string status = (string)r["status"];
                // An automatic exchange answered "unavailable" while a paid term is still running
                // keeps the previous entitlement; only counters, period and time are updated and
                // saved.
                if (candidate == null && status == "unavailable" && paid && serverTime < expires)
                {
                    Save();
                    return status; // A live subscription remains valid when this single exchange fails automatically.
                }
                // A non-empty login attempt that gets any other status, such as "not_found",
                // leaves entitlement and login unchanged.
                if (candidate == null || status == "active" || status == "blocked" || candidate == "")
                {
                    DeviceBlocked = status == "blocked";
                    freeTicket = status == "free" && r.TryGetValue("free_ticket", out object rawTicket) &&
                        rawTicket is string && Regex.IsMatch((string)rawTicket, @"\A[0-9a-f]{64}\z") ? (string)rawTicket : null;
                    // Ticket validity is capped at 600 s after the server's now; without
                    // ticket_until it is 0, which makes free mode not Ready.
                    ticketUntil = r.TryGetValue("ticket_until", out object rawTicketUntil) ? Math.Min(serverTime + 600, Convert.ToInt64(rawTicketUntil)) : 0;
                    paid = status == "active";
                    expires = Convert.ToInt64(r["expires"]);
                    // Denied when the status is neither active nor free, or when "allowed" is
                    // present but is not the boolean true.
                    serverDenied = status != "active" && status != "free" || r.TryGetValue("allowed", out object allowed) && (!(allowed is bool) || !(bool)allowed);
                    remoteFreeLimit = r.TryGetValue("blocked_reason", out object blockedReason) && blockedReason as string == "free_limit";
                    // FreeLimitReached takes gate again, which works because Monitor locks are
                    // reentrant.
                    if (engineStop != null && (FreeLimitReached || DeviceBlocked)) engineStop.Set();
                    object rawUsed, rawLimit;
                    // Both counts must parse as integers with limit above zero and 0 ≤ used ≤
                    // limit; otherwise both are cleared.
                    if (r.TryGetValue("devices_used", out rawUsed) && rawUsed != null && r.TryGetValue("devices_limit", out rawLimit) && rawLimit != null &&
                        int.TryParse(rawUsed.ToString(), out int used) && int.TryParse(rawLimit.ToString(), out int limit) && limit > 0 && used >= 0 && used <= limit)
                        { devicesUsed = used; devicesLimit = limit; }
                    else { devicesUsed = null; devicesLimit = null; }
                    boundDevices = paid ? ParseDevices(r) : null;
                    // A candidate login is stored only when it produced a paid status or when it
                    // is the empty clear request.
                    if (candidate != null && (paid || candidate == "")) data.login = candidate;
                }
                Save();
                return status;
            }
        }
    }
}
