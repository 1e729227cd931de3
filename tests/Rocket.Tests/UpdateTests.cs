/*
 * Tests StrategyRelease.Refresh against the catalog file the server serves, plus UpdateClient's
 * checks on update manifests, download lengths and installer hashes. Manifests are signed with
 * StandIn.Sign. They are verified with the public key embedded as the UpdatePublicKey resource, so
 * both sides must match.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

namespace Rocket
{
    public class UpdateTests
    {
        [Fact]
        public void RefreshKeepsTheHighestRevision()
        {
            string home = Service.Home(), path = Path.Combine(home, "strategies.json");
            Directory.CreateDirectory(home);
            // Revisions arrive as 3, 2, 4. Refresh keeps 3, ignores the older 2 and takes 4, so
            // the expected revisions are 3, 3, 4.
            foreach (int revision in new[] { 3, 2, 4 })
            {
                // Overwrites the catalog the server hands out, so each Refresh sees the new
                // revision.
                File.WriteAllText(Service.Catalog, "{\"product\":\"rocket-strategies-v1\",\"revision\":" + revision + ",\"repeats\":[0,0,0,0,0,0,0,0]}");
                StrategyRelease.Refresh(path);
                Assert.Equal(Math.Max(3, revision), StrategyRelease.Load(path).revision);
            }
        }

        [Fact]
        public void ManifestAndDownloadRefusals()
        {
            byte[] key;
            using (Stream resource = typeof(UpdateClient).Assembly.GetManifestResourceStream("UpdatePublicKey")) key = UpdateClient.ReadAtMost(resource, 4096);
            Func<string, string, byte[]> manifest = (product, version) => StandIn.Sign(Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(new { product = product, version = version, file = "YouTube-Rocket-Desktop-" + version + "-Setup.exe", bytes = 3, sha256 = new string('a', 64) })));
            Assert.Equal("1.2.3", UpdateClient.VerifyManifest(manifest("youtube-rocket-desktop-windows-x64", "1.2.3"), key, new Version(1, 0, 0)).version);
            Assert.Null(UpdateClient.VerifyManifest(manifest("youtube-rocket-desktop-windows-x64", "1.2.3"), key, new Version(1, 2, 3, 4)));
            Assert.Throws<InvalidDataException>(() => UpdateClient.VerifyManifest(manifest("other-product", "1.2.3"), key, new Version(1, 0, 0)));
            Assert.Throws<InvalidDataException>(() => UpdateClient.VerifyManifest(manifest("youtube-rocket-desktop-windows-x64", "1.2"), key, new Version(1, 0, 0)));
            Assert.Throws<InvalidDataException>(() => UpdateClient.VerifyManifest(manifest("youtube-rocket-desktop-windows-x64", "1.2.3.4"), key, new Version(1, 0, 0)));

            // CopyExpected throws whether the stream is shorter (2 bytes) or longer (4 bytes) than
            // the 3 expected.
            Assert.Throws<InvalidDataException>(() => UpdateClient.CopyExpected(new MemoryStream(new byte[2]), Stream.Null, 3));
            Assert.Throws<InvalidDataException>(() => UpdateClient.CopyExpected(new MemoryStream(new byte[4]), Stream.Null, 3));
            byte[] installer = Encoding.ASCII.GetBytes("abc");
            string sha256;
            using (SHA256 hash = SHA256.Create()) sha256 = BitConverter.ToString(hash.ComputeHash(installer)).Replace("-", "");
            // The expected hash is the SHA-256 of "abc" as lowercase hex, so a matching length and
            // hash pass.
            UpdateClient.VerifyInstaller(new MemoryStream(installer), new UpdateRelease { bytes = 3, sha256 = sha256.ToLowerInvariant() });
            // "abd" has the right length but a different hash, so it is refused.
            Assert.Throws<InvalidDataException>(() => UpdateClient.VerifyInstaller(new MemoryStream(Encoding.ASCII.GetBytes("abd")), new UpdateRelease { bytes = 3, sha256 = sha256 }));
        }
    }
}
