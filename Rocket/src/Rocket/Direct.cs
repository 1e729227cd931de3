/*
 * Runs a loopback HTTP proxy that serves a PAC script routing a fixed set of video hosts through
 * itself, and tunnels CONNECT requests for those hosts on port 443 to the real servers. The accept
 * loop caps live handlers at 128 with a semaphore. Each handler parses the request line, resolves
 * the host and races dials whose source ports come from the current profile. It then pumps bytes
 * both ways, with the meter limiting downstream bytes. For googlevideo.com tunnels, it tracks
 * stalls, reports timings to MediaHealth and may move to a reserve profile; SelectProfile,
 * SetQuotaBlocked and Dispose change shared flags that live handlers recheck and close affected
 * sockets.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Rocket {
    public sealed class Direct : IDisposable {
        /// <summary>
        /// Shared by Allowed and Pac, so the PAC routing and the server-side CONNECT check accept
        /// the same hosts.
        /// </summary>
        internal static readonly string[] Domains = {"youtube.com", "youtube-nocookie.com", "youtu.be", "googlevideo.com", "ytimg.com", "youtubei.googleapis.com", "youtube.googleapis.com", "yt3.ggpht.com", "yt3.googleusercontent.com"};

        /// <summary>
        /// Tracks whether a media tunnel has sent an upstream chunk of at least 100 bytes with no
        /// downstream reply since. since holds the time of the first unanswered send, or -1 when
        /// nothing is pending. Example: a send at 1000 with nothing delivered yet makes Late(4600)
        /// true, because 3600 &gt;= 3500.
        /// </summary>
        internal sealed class MediaWait
        {
            internal readonly int Generation;
            private int deliveredMedia;
            private long since = -1;

            internal MediaWait(int generation)
            {
                Generation = generation;
            }

            internal void Sent(int bytes, long now)
            {
                // CompareExchange keeps the earliest unanswered send, so later sends never push
                // the start of the wait forward.
                if (bytes >= 100) Interlocked.CompareExchange(ref since, now, -1);
            }

            internal void Received(long total)
            {
                // total is the tunnel's cumulative byte count; once it reaches 128 KiB, the
                // shorter 2500 ms limit applies for the rest of the tunnel.
                if (total >= 131072) Volatile.Write(ref deliveredMedia, 1);
                Interlocked.Exchange(ref since, -1);
            }

            internal bool Late(long now)
            {
                var waited = Interlocked.Read(ref since);
                return waited >= 0 && now - waited >= (Volatile.Read(ref deliveredMedia) == 1 ? 2500 : 3500);
            }
        }

        /// <summary>
        /// Matches the exact domain or a true subdomain; the leading dot keeps "notyoutube.com"
        /// from matching. The comparison is ordinal, so callers lowercase the host first.
        /// </summary>
        internal static bool Allowed(string h) { return Domains.Any(d => h == d || h.EndsWith("." + d, StringComparison.Ordinal)); }
        /// <summary>
        /// Port 0 lets the OS pick a free port; PacURL and Pac read the real one back from
        /// LocalEndpoint.
        /// </summary>
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        /// <summary>
        /// The value is false while the request is still being read and true once a CONNECT is
        /// accepted; SetQuotaBlocked closes only the true entries.
        /// </summary>
        private readonly ConcurrentDictionary<TcpClient, bool> clients = new ConcurrentDictionary<TcpClient, bool>();
        private readonly ConcurrentDictionary<TcpClient, MediaWait> mediaWaits = new ConcurrentDictionary<TcpClient, MediaWait>();
        /// <summary>
        /// Accept takes a slot with Wait(0) and drops the connection when none is free; Handle's
        /// finally returns the slot.
        /// </summary>
        private readonly SemaphoreSlim slots = new SemaphoreSlim(128);
        private readonly Meter meter;
        private readonly Func<string, Task<TcpClient>> connect;
        /// <summary>
        /// A random path per instance; any other GET gets 403 from Handle.
        /// </summary>
        private readonly string pacPath = "/" + Guid.NewGuid().ToString("N") + ".pac";
        private volatile bool stopped;
        private volatile bool quotaBlocked;
        /// <summary>
        /// Used as an index into portSeeds, which has three entries, and as a bit in 1 &lt;&lt;
        /// profile; diagnostics print it plus one.
        /// </summary>
        internal volatile int Profile;
        internal volatile bool AutoRecovery;
        internal Action<string> Diagnostic;
        internal readonly MediaHealth Health = new MediaHealth();

        /// <summary>
        /// Counts only tunnels started in the current health generation, so stalls left over from
        /// before a profile switch are ignored.
        /// </summary>
        internal bool HasWaitingMedia()
        {
            var now = MediaHealth.Now;
            var generation = Health.Generation;
            return mediaWaits.Values.Any(w => w.Generation == generation && w.Late(now));
        }

        /// <summary>
        /// Copies client bytes upstream like CopyToAsync, but stamps every chunk into wait so a
        /// request with no reply can be detected.
        /// </summary>
        private static async Task UploadMedia(Stream input, Stream output, MediaWait wait)
        {
            var buffer = new byte[16 * 1024];
            for (int n; (n = await input.ReadAsync(buffer, 0, buffer.Length)) > 0;)
            {
                wait.Sent(n, MediaHealth.Now);
                await output.WriteAsync(buffer, 0, n);
            }
        }

        public string PacURL { get { return "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + pacPath; } }
        public Direct(Meter m) : this(m, null) { }
        /// <summary>
        /// A non-null connector replaces DNS, Race and Dial; it also leaves tcp timing at -1 and
        /// disables hello recovery. The accept loop starts on the thread pool immediately.
        /// </summary>
        internal Direct(Meter m, Func<string, Task<TcpClient>> connector) { meter = m; connect = connector; listener.Start(128); Task.Run(Accept); }
        /// <summary>
        /// Exceptions from a stopped listener end the loop. The stopped check after TryAdd closes a
        /// client that Dispose's sweep may have missed. Handle is async void and is not awaited, so
        /// accepting continues at once.
        /// </summary>
        private async Task Accept() { while (!stopped) { TcpClient client; try { client = await listener.AcceptTcpClientAsync(); } catch (ObjectDisposedException) { break; } catch (SocketException) { break; } if (!slots.Wait(0)) { client.Close(); continue; } clients.TryAdd(client, false); if (stopped) client.Close(); Handle(client); } }
        /// <summary>
        /// The script lowercases host and uses dnsDomainIs with a leading dot, mirroring Allowed.
        /// </summary>
        private string Pac() { string h = string.Join(" || ", Domains.Select(d => "host=='" + d + "' || dnsDomainIs(host,'." + d + "')")); return "function FindProxyForURL(url,host){host=host.toLowerCase(); if(" + h + ")return 'PROXY 127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "';return 'DIRECT';}"; }
        private static async Task Reply(Stream s, string status, string type, string body) { var data = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\nContent-Type: " + type + "\r\nCache-Control: no-store\r\nConnection: close\r\nContent-Length: " + Encoding.ASCII.GetByteCount(body) + "\r\n\r\n" + body); await s.WriteAsync(data, 0, data.Length); }
        /// <summary>
        /// Reads one byte at a time so nothing past the blank line is consumed from the tunnel
        /// stream. It returns only the first line and throws IOException on EOF or after 8192
        /// characters without a header end.
        /// </summary>
        private static async Task<string> RequestLine(Stream s) { var b = new byte[1]; var x = new StringBuilder(); while (x.Length < 8192) { if (await s.ReadAsync(b, 0, 1) != 1) break; x.Append((char)b[0]); var p = x.Length; if (p >= 4 && x[p - 4] == '\r' && x[p - 3] == '\n' && x[p - 2] == '\r' && x[p - 1] == '\n') return x.ToString().Split('\r')[0]; } throw new IOException("header"); }
        /// <summary>
        /// Binds a source port from the profile's port sequence and retries up to 12 times, but
        /// only on AddressAlreadyInUse. The whole call is bounded by 5 s linked to the caller's
        /// token. Cancellation closes the socket to abort ConnectAsync, and the check after
        /// connecting turns a late cancel into OperationCanceledException.
        /// </summary>
        internal static async Task<TcpClient> Dial(IPAddress addr, CancellationToken cancel, int profile)
        {
            using (var linked = CancellationTokenSource.CreateLinkedTokenSource(cancel))
            {
                linked.CancelAfter(5000);
                for (var attempt = 0; attempt < 12; attempt++)
                {
                    linked.Token.ThrowIfCancellationRequested();
                    var client = new TcpClient(addr.AddressFamily);
                    try
                    {
                        // The per-profile seed is incremented atomically so concurrent dials draw
                        // different values from the sequence.
                        var port = ProfilePorts.Port(profile, Interlocked.Increment(ref portSeeds[profile]));
                        client.Client.Bind(new IPEndPoint(addr.AddressFamily == AddressFamily.InterNetwork ? IPAddress.Any : IPAddress.IPv6Any, port));
                        using (linked.Token.Register(client.Close))
                            await client.ConnectAsync(addr, 443).ConfigureAwait(false);
                        linked.Token.ThrowIfCancellationRequested();
                        return client;
                    }
                    catch (SocketException e)
                    {
                        client.Close();
                        if (e.SocketErrorCode != SocketError.AddressAlreadyInUse) throw;
                    }
                    catch
                    {
                        client.Close();
                        throw;
                    }
                }
            }
            throw new IOException("source port unavailable");
        }

        /// <summary>
        /// Tries at most two addresses at once and starts the next one after 250 ms or when an
        /// attempt fails, returning the first success. Candidates are reordered so the second one
        /// is of the other address family. Example: [v4a, v4b, v6a] becomes [v4a, v6a, v4b].
        /// </summary>
        internal static async Task<TcpClient> Race(IPAddress[] addresses, Func<IPAddress, CancellationToken, Task<TcpClient>> dial)
        {
            var candidates = addresses.Distinct().Where(a => a.AddressFamily == AddressFamily.InterNetwork || a.AddressFamily == AddressFamily.InterNetworkV6).ToList();
            if (candidates.Count > 1)
            {
                var family = candidates[0].AddressFamily;
                var index = candidates.FindIndex(a => a.AddressFamily != family);
                // An index of 1 is already in place, and -1 means only one family is present, so
                // neither case moves anything.
                if (index > 1)
                {
                    var alternate = candidates[index];
                    candidates.RemoveAt(index);
                    candidates.Insert(1, alternate);
                }
            }
            var attempts = new List<Task<TcpClient>>();
            using (var cancellation = new CancellationTokenSource())
            {
                try
                {
                    for (var next = 0; next < candidates.Count || attempts.Count > 0;)
                    {
                        if (next < candidates.Count && attempts.Count < 2) attempts.Add(dial(candidates[next++], cancellation.Token));
                        // The timer is added only when another candidate could still start;
                        // otherwise the loop waits on the attempts alone.
                        var wake = next < candidates.Count && attempts.Count < 2 ? new[] { Task.Delay(250) } : new Task[0];
                        // When the delay wins, the cast yields null, and the next iteration starts
                        // another candidate.
                        var completed = await Task.WhenAny(attempts.Cast<Task>().Concat(wake)).ConfigureAwait(false) as Task<TcpClient>;
                        if (completed != null && attempts.Remove(completed))
                        {
                            // Connection failures are swallowed so the loop moves on; any other
                            // exception type leaves Race. When no candidate or attempt remains,
                            // the loop ends in IOException.
                            try { return await completed.ConfigureAwait(false); } catch (SocketException) { } catch (IOException) { } catch (ObjectDisposedException) { } catch (OperationCanceledException) { }
                        }
                    }
                }
                finally
                {
                    // Runs on success too: losing attempts are cancelled, and Discard closes any
                    // that still connect.
                    cancellation.Cancel();
                    foreach (var attempt in attempts) Discard(attempt);
                }
                throw new IOException("destination unavailable");
            }
        }

        /// <summary>
        /// Fire-and-forget: closes a connection that finishes late and swallows its failure.
        /// </summary>
        private static async void Discard(Task<TcpClient> attempt) { try { (await attempt.ConfigureAwait(false)).Close(); } catch (Exception) { } }

        /// <summary>
        /// Writes only what the meter allows. A zero allowance stops before writing; a partial one
        /// writes that many and then stops. Example: n=32768, allowed=1000 writes and reports 1000,
        /// then ends the copy.
        /// </summary>
        private async Task Down(Stream src, Stream dst, Action<int> received)
        {
            var buffer = new byte[32 * 1024];
            for (int n; (n = await src.ReadAsync(buffer, 0, buffer.Length)) > 0;)
            {
                var allowed = meter.Allocate(n);
                if (allowed == 0) break;
                await dst.WriteAsync(buffer, 0, allowed);
                if (received != null)
                    received(allowed);
                if (allowed < n) break;
            }
        }

        /// <summary>
        /// Handles one proxy connection; every exception is swallowed, and the outer finally always
        /// clears both dictionaries and frees the slot.
        /// </summary>
        private async void Handle(TcpClient client)
        {
            try
            {
                using (client)
                using (var inbound = client.GetStream())
                {
                // Gives the client 8 s to send its header; on timeout, leaving the using closes
                // the socket, which ends the pending read.
                var first = await Task.WhenAny(RequestLine(inbound), Task.Delay(8000));
                if (!(first is Task<string>)) return;
                var p = (await (Task<string>)first).Split(' ');
                if (p.Length != 3) return;
                if (p[0] == "GET" && p[1] == pacPath) await Reply(inbound, "200 OK", "application/x-ns-proxy-autoconfig", Pac());
                else
                {
                    var a = p[1].ToLowerInvariant();
                    // The target must end in ":443" after lowercasing, and its host part must pass
                    // Allowed.
                    if (p[0] != "CONNECT" || !a.EndsWith(":443") || !Allowed(a.Substring(0, a.Length - 4)) || quotaBlocked || !meter.Ready)
                        await Reply(inbound, "403 Forbidden", "text/plain", "");
                    else
                    {
                        clients.TryUpdate(client,true,false);
                        // Rechecked after marking the client, because SetQuotaBlocked may have run
                        // before the mark and skipped this connection.
                        if (stopped || quotaBlocked || !meter.Ready) return;
                        var h = a.Substring(0, a.Length - 4);
                        // Only googlevideo.com hosts are treated as media traffic.
                        var media = h == "googlevideo.com" || h.EndsWith(".googlevideo.com", StringComparison.Ordinal);
                        var reported = 0;
                        var stopwatch = Stopwatch.StartNew();
                        long bytes = 0;
                        long firstByte = -1;
                        long last = -1;
                        long mark = 0;
                        long dns = -1, tcp = -1;
                        var health = Health;
                        int profile;
                        int generation;
                        // Reading both under the lock pairs the profile with the generation that
                        // SelectProfile set alongside it.
                        lock (health)
                        {
                            profile = Profile;
                            generation = health.Generation;
                        }
                        // wait is null for other hosts, but received is handed to Down only for
                        // media and the byte-writer lambda exists only for media, so it is never
                        // called with a null wait.
                        var wait = media ? new MediaWait(generation) : null;
                        if (media) mediaWaits[client] = wait;
                        // Accounts for each delivered chunk in stopwatch milliseconds.
                        // SampleDelivery fires once when the total crosses 128 KiB, and a
                        // successful RecordMedia fires once at 32 KiB. Progress fires each further
                        // 128 KiB after 500 ms since the first byte. Example: chunks of 100000
                        // then 40000 cross 131072 on the second chunk.
                        Action<int> received = delivered =>
                        {
                            var now = stopwatch.ElapsedMilliseconds;
                            if (firstByte < 0) firstByte = now;
                            bytes += delivered;
                            last = now;
                            wait.Received(bytes);
                            if (bytes >= 131072 && bytes - delivered < 131072) health.SampleDelivery(profile, now);
                            if (bytes >= 32768 && Interlocked.Exchange(ref reported, 1) == 0) meter.RecordMedia(profile, true, now);
                            if (bytes - mark >= 131072 && now - firstByte >= 500)
                            {
                                mark = bytes;
                                health.Progress(generation, MediaHealth.Now);
                            }
                        };
                        try
                        {
                        TcpClient u = null;
                        if (connect != null) u = await connect(h);
                        else
                        {
                        var addresses = await Dns.GetHostAddressesAsync(h);
                        // Elapsed time to resolve, which also serves as the start of tcp.
                        dns = stopwatch.ElapsedMilliseconds;
                        try
                        {
                            u = await Race(addresses, (addr, cancel) => Dial(addr, cancel, profile));
                        }
                        catch (IOException)
                        {
                            // Media connections that fail before any downstream byte may retry on a reserve profile.
                            if (!media || !AutoRecovery || stopped || quotaBlocked || !meter.Ready || generation != health.Generation) throw;
                            // The mask excludes the profile that just failed from the choice.
                            var reserve = health.ChooseReserve(profile, 1 << profile, MediaHealth.Now);
                            if (reserve < 0) throw;
                            if (Diagnostic != null) Diagnostic("preconnect retry from=" + (profile + 1) + " to=" + (reserve + 1));
                            profile = reserve;
                        }
                        // u is still null only after a recovered failure; this second race uses
                        // the reserve profile because the lambda captures profile, and a second
                        // failure propagates.
                        if (u == null)
                        {
                                u = await Race(addresses, (addr, cancel) => Dial(addr, cancel, profile));
                        }
                        tcp = stopwatch.ElapsedMilliseconds - dns;
                        }
                        using (u)
                        {
                            // Rechecked after the dial, since the connect may have taken seconds.
                            if (stopped || quotaBlocked || !meter.Ready) return;
                            var ok = Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection Established\r\n\r\n");
                            await inbound.WriteAsync(ok, 0, ok.Length);
                            var upstream = u;
                            // HelloRecovery may return a replacement connection dialed to the same
                            // peer address with a reserve profile. It gets a condition that holds
                            // only while state is unchanged, and a writer that meters single bytes
                            // and counts them as delivered.
                            if (media && AutoRecovery && connect == null)
                            {
                                var peer = ((IPEndPoint)u.Client.RemoteEndPoint).Address;
                                upstream = await HelloRecovery.Start(inbound, u, async () =>
                                    {
                                        var reserve = health.ChooseReserve(profile, 1 << profile, MediaHealth.Now);
                                        if (reserve < 0) throw new IOException("No reserve");
                                        var retried = await Dial(peer, CancellationToken.None, reserve);
                                        if (Diagnostic != null) Diagnostic("hello retry from=" + (profile + 1) + " to=" + (reserve + 1));
                                        profile = reserve;
                                        return retried;
                                    },
                                    () => AutoRecovery && !stopped && !quotaBlocked && meter.Ready && generation == health.Generation,
                                    async b => { if (meter.Allocate(1) != 1) throw new IOException("Quota exhausted"); await inbound.WriteAsync(new byte[] { b }, 0, 1); received(1); },
                                    1500);
                            }
                            using (upstream)
                            using (var outbound = upstream.GetStream())
                            {
                            var upload = media ? UploadMedia(inbound, outbound, wait) : inbound.CopyToAsync(outbound);
                            var download = Down(outbound, inbound, media ? received : null);
                            // When either direction ends, closing both sockets forces the other
                            // copy to finish; WhenAll then observes its expected I/O errors.
                            await Task.WhenAny(upload, download);
                            upstream.Close();
                            client.Close();
                            try { await Task.WhenAll(upload, download); } catch (IOException) { } catch (ObjectDisposedException) { }
                            }
                        }
                        }
                        finally
                        {
                            // Reports only when stopping, quota and the profile generation are
                            // unchanged. It counts a failure when the default path never got a tcp
                            // time, or when the tunnel ran at least 3 s with under 32 KiB or went
                            // quiet for 5 s at the end. Example: total 6000, last 500 gives 5500
                            // >= 5000.
                            if (media && !stopped && !quotaBlocked && meter.Ready && generation == health.Generation)
                            {
                                // A tunnel that never reached 32 KiB is recorded as a failed media
                                // attempt here.
                                if (Interlocked.Exchange(ref reported, 1) == 0) meter.RecordMedia(profile, false, 0);
                                var total = stopwatch.ElapsedMilliseconds;
                                if ((connect == null && tcp < 0) || (total >= 3000 && (bytes < 32768 || total - last >= 5000))) health.Failure(generation, MediaHealth.Now);
                                meter.Attempt(profile, dns, tcp, firstByte, total, bytes);
                                if (Diagnostic != null) Diagnostic(string.Format("profile={0} dns_ms={1} tcp_ms={2} first_ms={3} total_ms={4} bytes={5}", profile + 1, dns, tcp, firstByte, total, bytes));
                            }
                        }
                    }
                }
                }
            }
            catch (Exception) { }
            finally { MediaWait removedWait; bool removedClient; mediaWaits.TryRemove(client, out removedWait); clients.TryRemove(client, out removedClient); slots.Release(); }
        }
        /// <summary>
        /// The old generation is read before Reset. With retryWaiting, only late tunnels from that
        /// generation are closed, leaving new ones a fresh timeout window.
        /// </summary>
        internal void SelectProfile(int profile, bool retryWaiting = false)
        {
            var old = Health.Generation;
            lock (Health)
            {
                Health.Reset();
                Profile = profile;
            }
            if (!retryWaiting) return;
            var now = MediaHealth.Now;
            // Close only timed-out old downloads; a newly selected download starts with a clean timeout window.
            foreach (var wait in mediaWaits)
                if (wait.Value.Generation == old && wait.Value.Late(now))
                {
                    // Linger on with a zero timeout makes Close reset the connection at once
                    // instead of a graceful shutdown.
                    try { wait.Key.Client.LingerState = new LingerOption(true, 0); } catch (SocketException) { } catch (ObjectDisposedException) { } catch (NullReferenceException) { }
                    wait.Key.Close();
                }
        }
        /// <summary>
        /// Closes only tunnels already marked as established; handlers still connecting see
        /// quotaBlocked on their next recheck.
        /// </summary>
        internal void SetQuotaBlocked(bool blocked) { if (blocked) Health.Reset(); quotaBlocked = blocked; if (blocked) foreach (var c in clients) { if (c.Value) c.Key.Close(); } }
        /// <summary>
        /// Stopping the listener makes the pending accept throw, which ends Accept; every tracked
        /// client is then closed.
        /// </summary>
        public void Dispose() { stopped = true; listener.Stop(); foreach (var c in clients.Keys) c.Close(); }
        /// <summary>
        /// One seed per profile, so Profile must be 0, 1 or 2 for Dial to index it.
        /// </summary>
        private static int[] portSeeds = { Environment.TickCount, Environment.TickCount, Environment.TickCount };
    }
}
