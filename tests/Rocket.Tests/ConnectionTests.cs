/*
 * Checks connection pieces in isolation: Direct's local PAC and CONNECT endpoint over raw TCP
 * against a one-shot echo server, MediaHealth's fallback and reserve timing with explicit
 * timestamps, HelloRecovery.SingleHello on hand-built TLS records, and NetworkCalibrator's
 * handshake through a memory-mapped view with a task playing the engine. Each test builds its own
 * objects.
 */
using System;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace Rocket
{
    public class ConnectionTests
    {
        /// <summary>
        /// Sends request, then reads until the server closes; send, if given, is written once right
        /// after the first blank line ending the response headers, so a CONNECT test can push data
        /// through the tunnel. Bytes are read as single chars, so only ASCII replies come back
        /// intact.
        /// </summary>
        static string Exchange(int port, string request, string send = null)
        {
            using (TcpClient client = new TcpClient("127.0.0.1", port))
            {
                NetworkStream stream = client.GetStream();
                byte[] bytes = Encoding.ASCII.GetBytes(request);
                stream.Write(bytes, 0, bytes.Length);
                StringBuilder answer = new StringBuilder();
                for (int b; (b = stream.ReadByte()) >= 0;)
                {
                    answer.Append((char)b);
                    if (send != null && answer.ToString().EndsWith("\r\n\r\n"))
                    {
                        stream.Write(Encoding.ASCII.GetBytes(send), 0, send.Length);
                        send = null;
                    }
                }
                return answer.ToString();
            }
        }

        [Fact]
        public void ProxyServesPacAndTunnelsOnlyYouTube()
        {
            TcpListener echo = new TcpListener(IPAddress.Loopback, 0);
            echo.Start();
            // Accepts one connection and echoes up to five bytes, enough for "hello".
            Task.Run(async () => { using (TcpClient c = await echo.AcceptTcpClientAsync()) { byte[] b = new byte[5]; int n = await c.GetStream().ReadAsync(b, 0, 5); await c.GetStream().WriteAsync(b, 0, n); } });
            Meter meter = Service.Meter(Service.Home());
            meter.ApplyReply(Service.Reply("free"), 0, null);
            string asked = null;
            // The connector records the host Direct asks for and always dials the echo server
            // instead.
            using (Direct direct = new Direct(meter, host => { asked = host; return Task.FromResult(new TcpClient("127.0.0.1", ((IPEndPoint)echo.LocalEndpoint).Port)); }))
            {
                Uri pac = new Uri(direct.PacURL);
                Assert.Contains("'PROXY 127.0.0.1:" + pac.Port + "'", Exchange(pac.Port, "GET " + pac.AbsolutePath + " HTTP/1.1\r\n\r\n"));
                Assert.StartsWith("HTTP/1.1 403", Exchange(pac.Port, "GET /other.pac HTTP/1.1\r\n\r\n"));
                // The reply is the established header followed by the echoed payload; the host
                // reaches the connector lowercased, and Used counts the five tunnelled bytes.
                Assert.Equal("HTTP/1.1 200 Connection Established\r\n\r\nhello", Exchange(pac.Port, "CONNECT www.YouTube.com:443 HTTP/1.1\r\n\r\n", "hello"));
                Assert.Equal("www.youtube.com", asked);
                Assert.Equal(5, meter.Used);
                // A look-alike host and a port other than 443 are refused.
                Assert.StartsWith("HTTP/1.1 403", Exchange(pac.Port, "CONNECT youtube.com.example:443 HTTP/1.1\r\n\r\n"));
                Assert.StartsWith("HTTP/1.1 403", Exchange(pac.Port, "CONNECT www.youtube.com:80 HTTP/1.1\r\n\r\n"));
            }
            // A connector that throws ends in 403 rather than an established tunnel.
            using (Direct direct = new Direct(Service.Meter(Service.Home()), host => { throw new InvalidOperationException(); }))
                Assert.StartsWith("HTTP/1.1 403", Exchange(new Uri(direct.PacURL).Port, "CONNECT www.youtube.com:443 HTTP/1.1\r\n\r\n"));
        }

        [Fact]
        public void FallbackNeedsThreeRecentFailuresWithoutProgress()
        {
            MediaHealth health = new MediaHealth();
            int generation = health.Generation, count;
            health.Failure(generation, 100000);
            health.Failure(generation, 110000);
            // Failures at 100 s and 110 s make a count of 2; the third at 120 s is within 30 s of
            // the first and triggers, and the count is spent, so the next call is false.
            Assert.False(health.TryFallback(110000, out count));
            Assert.Equal(2, count);
            health.Failure(generation, 120000);
            Assert.True(health.TryFallback(120000, out count));
            Assert.False(health.TryFallback(120000));
            // Failures spread over more than 30 s start the count again.
            health.Failure(generation, 200000);
            health.Failure(generation, 215000);
            health.Failure(generation, 231000);
            // 231 s is 31 s after 200 s, so the count restarts at 1 rather than 3, even though no
            // gap between failures exceeds 16 s.
            Assert.False(health.TryFallback(231000, out count));
            Assert.Equal(1, count);
            // Progress clears the count, and failures within 8 s of it are dropped.
            health.Progress(generation, 300000);
            foreach (long at in new[] { 301000L, 303000L, 307000L }) health.Failure(generation, at);
            // All three failures fall within 8 s of the progress at 300 s, so the count stays 0.
            Assert.False(health.TryFallback(307000, out count));
            Assert.Equal(0, count);
            // Reports from before a reset are ignored.
            health.Reset();
            // generation was taken before Reset, so these reports are stale.
            foreach (long at in new[] { 400000L, 401000L, 402000L }) health.Failure(generation, at);
            Assert.False(health.TryFallback(402000));
        }

        [Fact]
        public void ReserveSkipsTriedAndPenalisedRoutes()
        {
            MediaHealth health = new MediaHealth();
            health.SampleDelivery(1, 500);
            health.SampleDelivery(2, 100);
            // With route 0 current and tried, route 2 beats route 1 by its lower sample, 100
            // against 500; adding route 2 to the mask leaves 1, and mask 7 covers all three
            // routes, giving -1.
            Assert.Equal(2, health.ChooseReserve(0, 1 << 0, 1000));
            Assert.Equal(1, health.ChooseReserve(0, 1 << 0 | 1 << 2, 1000));
            Assert.Equal(-1, health.ChooseReserve(0, 7, 1000));
            // Leaving route 2 puts it behind the others for 60 s.
            health.ChooseReserve(2, 1 << 2, 2000);
            // Route 2 was left at 2000, so at 3000 it is penalised and route 1 wins; at 62000, 60
            // s later, it wins again.
            Assert.Equal(1, health.ChooseReserve(0, 1 << 0, 3000));
            Assert.Equal(2, health.ChooseReserve(0, 1 << 0, 62000));
        }

        /// <summary>
        /// Builds a TLS record header (content type 22, version 3.1, two-byte body length) and a
        /// handshake header of type 1, ClientHello, with a three-byte length; the rest of the body
        /// stays zero.
        /// </summary>
        static byte[] Record(int body, int hello)
        {
            byte[] record = new byte[5 + body];
            record[0] = 22; record[1] = 3; record[2] = 1; record[3] = (byte)(body >> 8); record[4] = (byte)body;
            record[5] = 1; record[6] = (byte)(hello >> 16); record[7] = (byte)(hello >> 8); record[8] = (byte)hello;
            return record;
        }

        [Fact]
        public void SingleHelloFillsExactlyOneRecord()
        {
            // A 508-byte hello plus its 4-byte header fills a 512-byte body exactly; a shorter
            // hello, a tiny record, a body over the 16384-byte TLS limit, handshake type 2 and a
            // record cut to 300 bytes are all rejected.
            Assert.True(HelloRecovery.SingleHello(Record(512, 508)));
            Assert.False(HelloRecovery.SingleHello(Record(512, 400)));
            Assert.False(HelloRecovery.SingleHello(Record(40, 36)));
            Assert.False(HelloRecovery.SingleHello(Record(16385, 16381)));
            byte[] other = Record(512, 508);
            other[5] = 2;
            Assert.False(HelloRecovery.SingleHello(other));
            byte[] cut = Record(512, 508);
            Array.Resize(ref cut, 300);
            Assert.False(HelloRecovery.SingleHello(cut));
        }

        [Fact]
        public void CalibratorWaitsForTheAcknowledgedMask()
        {
            using (MemoryMappedFile map = MemoryMappedFile.CreateNew("YTRcal-test-" + Guid.NewGuid().ToString("N"), 16 + StrategyRelease.Limit))
            using (MemoryMappedViewAccessor view = map.CreateViewAccessor())
            {
                bool active = true, engineRuns = true;
                // Plays RocketEngine.exe: the mask first, then the echo of the request.
                Task engine = Task.Run(async () => { while (engineRuns) { int request = view.ReadInt32(0); if (request != view.ReadInt32(4)) { view.Write(8, 5); view.Write(4, request); } await Task.Delay(10); } });
                NetworkCalibrator calibrator = new NetworkCalibrator(view, text => { }, line => { }, () => active);
                try
                {
                    // Configure returns the mask; the request packs ids 2, 0, 5 one-based as
                    // digits: 3*100 + 1*10 + 6 = 316.
                    Assert.Equal(5, Service.Run(() => calibrator.Configure(new[] { 2, 0, 5 }, false)));
                    Assert.Equal(316, view.ReadInt32(4));
                    // With the second argument true the request gains 1000, giving 1316, and the
                    // test expects IOException even though the engine echoes it.
                    Assert.Throws<IOException>(() => Service.Run(() => calibrator.Configure(new[] { 2, 0, 5 }, true)));
                    Assert.Equal(1316, view.ReadInt32(4));
                    active = false;
                    // The fourth constructor argument is the keep-going check; once it returns
                    // false, Configure throws OperationCanceledException.
                    Assert.Throws<OperationCanceledException>(() => Service.Run(() => calibrator.Configure(new[] { 0, 1, 2 }, false)));
                }
                finally
                {
                    // Stopped and awaited in finally so the engine task never outlives the view it
                    // polls.
                    engineRuns = false;
                    engine.Wait();
                }
            }
        }
    }
}
