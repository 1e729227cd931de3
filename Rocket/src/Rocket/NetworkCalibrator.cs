/*
 * Picks network profile ids by timing HTTPS range downloads of one fixed image from one host, with
 * each profile in use. Select is the entry point: it returns a saved combination if the cached
 * value decodes, and otherwise resolves the host, optionally checks a hinted combination, then
 * runs up to three waves of ids. Each wave asks the other side of a shared memory view to start
 * profiles through Configure, waits for the request to be echoed back, and probes only the lanes
 * whose bit is set in the returned mask. One stopwatch started with the object bounds the whole
 * run, so the 13.7, 14.5, 15 and 20 second limits count from construction, not from each call.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.ComponentModel;

namespace Rocket {
    // NetworkCalibrator — one wave at a time.
    internal sealed class NetworkCalibrator {
        private const string Host = "i.ytimg.com";
        /// <summary>
        /// Shared layout used here: the request is written at offset 0, echoed back at offset 4,
        /// and the applied lane mask is read from offset 8.
        /// </summary>
        private readonly MemoryMappedViewAccessor view;
        private readonly Action<string> display, log;
        private readonly Func<bool> active;
        private readonly Stopwatch clock = Stopwatch.StartNew();
        internal int[] Measurements;   // reported ONLY when every wave finished
        /// <summary>
        /// Set when Select returns a hinted combination whose first lane answered, or a ranked
        /// list; it stays false for cached, DNS-failure and inconclusive results.
        /// </summary>
        internal bool Confirmed;
        internal NetworkCalibrator(MemoryMappedViewAccessor view,
                                   Action<string> display, Action<string> log,
                                   Func<bool> active) {
            this.view = view; this.display = display; this.log = log;
            this.active = active;
        }
        private void CheckActive() {
            if(!active()) throw new OperationCanceledException(
                "Проверка сети остановлена.");
        }

        internal async Task<int> Configure(int[] ids, bool final) {
            CheckActive();
            // Adding 1000 for a final request makes it differ from a screening request for the
            // same ids, e.g. if Pack gave 12 the final request is 1012.
            int code = StrategyCatalog.Pack(ids), request = code + (final ? 1000 : 0);
            view.Write(0, request);
            var timeout = Stopwatch.StartNew();
            // Polls every 50 ms until the echo slot holds exactly this request, so a stale echo
            // from an earlier request never matches.
            while(view.ReadInt32(4) != request) {
                CheckActive();
                // Screening gives up quietly after 15 s in total; a 0 mask makes every lane in
                // Wave read 0.
                if(!final && clock.ElapsedMilliseconds >= 15000) return 0;
                // A final request may run until 20 s in total, and no call waits more than about
                // 4.5 s of its own.
                if(clock.ElapsedMilliseconds >= 20000 ||
                   timeout.ElapsedMilliseconds > 4500)
                    throw new IOException(
                        "Сетевой компонент не подтвердил запуск профилей.");
                await Task.Delay(50);
            }
            int applied = view.ReadInt32(8);
            // A final request must report mask 7, the low three bits set, matching the three lanes
            // Wave probes.
            if(final && applied != 7) throw new IOException(
                "Один из сетевых профилей не запустился.");
            return applied;
        }

        // Persisted cache, validated as one of the known combinations.
        internal static int Cached(string path) {
            // Any missing file, unreadable text, non-integer content or value that Decode rejects
            // yields 0.
            if(path == null) return 0;
            try {
                int value;
                return File.Exists(path) && int.TryParse(
                    File.ReadAllText(path), out value) &&
                    StrategyCatalog.Decode(value) != null ? value : 0;
            } catch(IOException) { return 0; }
            catch(UnauthorizedAccessException) { return 0; }
        }

        private static void Download(Stream stream, int offset, int size, bool reuse) {
            string path = "/vi/LXb3EKWsInQ/maxresdefault.jpg";
            // The Range end is inclusive: offset 65536 with size 16384 asks for bytes=65536-81919.
            byte[] request = Encoding.ASCII.GetBytes("GET " + path +
                " HTTP/1.1\r\nHost: " + Host + "\r\nAccept-Encoding: identity" +
                "\r\nRange: bytes=" + offset + "-" + (offset + size - 1) +
                "\r\nConnection: " + (reuse ? "keep-alive" : "close") + "\r\n\r\n");
            stream.Write(request, 0, request.Length); stream.Flush();
            var headers = new StringBuilder();
            // Reads the header one byte at a time until CRLF CRLF, capped at 16384 characters, so
            // no body byte is consumed here.
            while(headers.Length < 16384) {
                int value = stream.ReadByte(); if(value < 0) throw new EndOfStreamException();
                headers.Append((char) value);
                int length = headers.Length;
                if(length >= 4 && headers[length - 4] == '\r' &&
                   headers[length-3] == '\n' && headers[length-2] == '\r' &&
                   value == '\n') break;
            }
            string[] lines = headers.ToString().Split(
                new[] { "\r\n" }, StringSplitOptions.None);
            // The status line check is case-sensitive; the content type name is matched ignoring
            // case.
            if(!(lines[0].StartsWith("HTTP/1.1 200 ") ||
                 lines[0].StartsWith("HTTP/1.1 206 ")) ||
               !lines.Any(item => item.StartsWith(
                    "Content-Type: image/jpeg", StringComparison.OrdinalIgnoreCase)))
                throw new IOException("probe content");
            string lengthLine = lines.FirstOrDefault(item => item.StartsWith(
                "Content-Length:", StringComparison.OrdinalIgnoreCase));
            int available;
            // Substring(15) skips the 15 characters of "Content-Length:"; a body shorter than the
            // requested size counts as a failed probe.
            if(lengthLine == null || !int.TryParse(
                lengthLine.Substring(15).Trim(), out available) ||
               available < size || (reuse && available > 512 * 1024))
                throw new IOException("probe length");
            // With reuse the whole advertised body is drained so the next response starts cleanly
            // on the same connection; the 512 KiB cap above bounds that drain.
            int remaining = reuse ? available : size;
            var buffer = new byte[8192];
            while(remaining > 0) {
                int read = stream.Read(buffer, 0, Math.Min(remaining, buffer.Length));
                if(read == 0) throw new EndOfStreamException();
                remaining -= read;
            }
        }

        /// <summary>
        /// Returns elapsed milliseconds, at least 1, on success and 0 on an expected network
        /// failure, so 0 always means the lane failed.
        /// </summary>
        private static async Task<int> Probe(IPAddress[] addresses, int lane,
                                        int timeout, bool repeat) {
            var clock = Stopwatch.StartNew();
            // The timeout cancels dialing through the linked token, and after connecting the
            // registration closes the client, which ends blocked reads and writes.
            using(var cancel = new CancellationTokenSource(timeout)) {
                try {
                    Func<IPAddress, CancellationToken, Task<TcpClient>> race = async (address, token) => {
                        using(var linked = CancellationTokenSource.CreateLinkedTokenSource(
                            token, cancel.Token))
                            return await Direct.Dial(address, linked.Token, lane)
                                .ConfigureAwait(false);
                    };
                    using(TcpClient client = await Direct.Race(addresses, race)
                        .ConfigureAwait(false))
                    using(cancel.Token.Register(client.Close))
                    using(SslStream tls = new SslStream(client.GetStream(), false)) {
                        await tls.AuthenticateAsClientAsync(
                            Host, null, SslProtocols.Tls12, false).ConfigureAwait(false);
                        using(var stream = new BufferedStream(tls, 8192)) {
                            // Repeat mode fetches 64 KiB on a keep-alive connection, then 16 KiB
                            // more over the same TLS session.
                            Download(stream, 0, 65536, repeat);
                            if(repeat) Download(stream, 65536, 16384, false);
                        }
                    }
                    return Math.Max(1, (int) clock.ElapsedMilliseconds);
                } catch(Exception error) {
                    // Only these exception types become 0; any other exception faults the WhenAll
                    // in Wave.
                    if(error is IOException || error is SocketException ||
                       error is ObjectDisposedException ||
                       error is OperationCanceledException ||
                       error is AuthenticationException ||
                       error is Win32Exception || error is InvalidOperationException)
                        return 0;
                    throw;
                }
            }
        }

        // One wave of `count` profiles, bounded by the remaining
        // screen budget; timed-out profiles read 0.
        private async Task<int[]> Wave(int[] ids, IPAddress[] addresses,
                                       bool repeat, int count) {
            int mask = await Configure(ids, false);
            // Example: at 14000 ms elapsed a screening budget is min(3000, 1200) = 1200 ms; at
            // 15100 ms it is 100, and the wave returns null.
            int budget = (int) Math.Min(repeat ? 2800 : 3000,
                                        15200 - clock.ElapsedMilliseconds);
            if(budget < 150) return null;
            // Lane i is probed only if bit i of the mask is set; other lanes read 0 without any
            // network work.
            var results = Enumerable.Range(0, count).Select(i =>
                (mask >> i & 1) == 0 ? Task.FromResult(0) :
                Task.Run(() => Probe(addresses, i, budget, repeat))).ToArray();
            int[] measured = await Task.WhenAll(results);
            log("calibration " + (repeat ? "repeat" : "screen") +
                " ids=" + string.Join(",", ids.Take(count)) +
                " ms=" + string.Join(",", measured));
            return measured;
        }

        internal async Task<int[]> Select(int cached, int hint) {
            int[] defaults = { 0, 1, 2 };
            int[] carried = StrategyCatalog.Decode(cached);
            if(carried != null) {
                display("Включаем сохранённые способы");
                return carried;
            }
            display("Проверяем сеть");
            IPAddress[] addresses;
            // DNS gets at most 2 s; after a timeout the lookup is left running and its result is
            // ignored.
            var lookup = Dns.GetHostAddressesAsync(Host);
            if(!ReferenceEquals(await Task.WhenAny(lookup, Task.Delay(2000)),
                                lookup)) {
                log("calibration DNS timeout");
                return defaults;
            }
            try { addresses = await lookup; }
            catch(SocketException) {
                log("calibration DNS unavailable");
                return defaults;
            }
            int[] results = new int[8];
            var configured = StrategyCatalog.Decode(hint);
            if(configured != null) {
                display("Проверяем рекомендацию для вашей сети");
                int[] recommended = await Wave(configured, addresses, false, 3);
                // Only the first lane of the hinted combination decides whether it is accepted.
                if(recommended != null && recommended[0] > 0) {
                    Confirmed = true;
                    return configured;
                }
                log("calibration cohort leader unavailable");
            }
            // The three cohorts cover ids 0 to 7; the trailing 0 only fills the third wave, which
            // probes two lanes because count is min(3, 8 - 6) = 2.
            int[][] cohorts = { new[] { 0, 1, 2 }, new[] { 3, 4, 5 }, new[] { 6, 7, 0 } };
            int completed = 0;
            foreach(int[] cohort in cohorts) {
                // No new wave starts after 14.5 s, leaving the later result slots at 0.
                if(clock.ElapsedMilliseconds > 14500) break;
                int count = Math.Min(3, 8 - completed);
                display("Тест сети · способы " +
                        (completed + 1) + "–" + (completed + count) +
                        " из 8");
                int[] wave = await Wave(cohort, addresses, false, count);
                if(wave == null) break;
                // Slots fill in cohort order, so results[k] holds the time measured for id k.
                Array.Copy(wave, 0, results, completed, count);
                completed += count;
            }
            // Measurements is published only when all eight slots were measured and at least one
            // succeeded.
            if(completed == 8 &&
               results.Any(item => item > 0))
                Measurements = (int[])results.Clone();
            if(!results.Any(item => item > 0)) {
                log("calibration inconclusive; default slots");
                return defaults;
            }
            // The leaders are measured: rank by time before any recheck.
            int[] lead = StrategyCatalog.Rank(results);
            // A reuse recheck is attempted only before 13.7 s; the first three ids of lead are
            // probed with keep-alive downloads.
            if(clock.ElapsedMilliseconds < 13700) {
                display("Проверяем повторную загрузку");
                int[] second = await Wave(lead, addresses, true, 3);
                if(second != null &&
                   second.Any(item => item > 0))
                    lead = lead.Select((id, i) =>
                        new Tuple<int, int>(id, second[i])).OrderBy(item =>
                        item.Item2 > 0 ? item.Item2 : int.MaxValue)
                        .Select(item => item.Item1).ToArray();
            }
            Confirmed = true;
            return lead;
        }
    }
}
