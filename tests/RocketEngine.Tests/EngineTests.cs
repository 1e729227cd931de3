/*
 * Tests Engine.Main's argument checks, StrategyCatalog's packing, decoding and ranking, and
 * StrategyRelease.Verify. Verify must check both the signature and the fields of a strategy
 * catalog. The Signed and PublicKey helpers build the signed envelope and key file from a fresh
 * RSA key, so Verify is tested without any real key.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

namespace Rocket
{
    public class EngineTests
    {
        [Fact]
        public void MainRefusesBadArguments()
        {
            // Main returns 2 for no arguments, a second argument that is not a GUID, or a first
            // argument that is not a number.
            Assert.Equal(2, Engine.Main(new string[0]));
            Assert.Equal(2, Engine.Main(new[] { "12", "not-a-guid" }));
            Assert.Equal(2, Engine.Main(new[] { "x", Guid.NewGuid().ToString("N") }));
        }

        [Fact]
        public void CatalogPacksDecodesAndRanks()
        {
            // Three distinct strategy indices pack into one code, and Decode turns 316 back into
            // 2, 0, 5.
            Assert.Equal(316, StrategyCatalog.Pack(new[] { 2, 0, 5 }));
            Assert.Equal(new[] { 2, 0, 5 }, StrategyCatalog.Decode(316));
            // Pack returns 0 for a repeated index, an index of 8 or more, or fewer than three
            // indices.
            Assert.Equal(0, StrategyCatalog.Pack(new[] { 1, 1, 2 }));
            Assert.Equal(0, StrategyCatalog.Pack(new[] { 0, 8, 2 }));
            Assert.Equal(0, StrategyCatalog.Pack(new[] { 0, 1 }));
            // Decode returns null for zero, negative, malformed or wrong-length codes.
            foreach (int code in new[] { 0, -123, 103, 193, 112, 1234, 12 }) Assert.Null(StrategyCatalog.Decode(code));
            // 0 and 3 share a family, as do 2 and 5: one of each, then the rest in ranked order.
            Assert.Equal(new[] { 3, 5, 2 }, StrategyCatalog.Rank(new[] { 300, 0, 250, 100, 0, 200, 0, 0 }));
            // With all scores zero, the first three strategies come back in index order.
            Assert.Equal(new[] { 0, 1, 2 }, StrategyCatalog.Rank(new int[8]));
        }

        /// <summary>
        /// Signs the JSON payload with RSA, SHA-256 and PKCS#1 v1.5, then wraps payload and
        /// signature as base64 in a JSON envelope. The change callback alters the payload after
        /// signing, so the signature no longer matches it.
        /// </summary>
        static byte[] Signed(RSA key, object catalog, Func<byte[], byte[]> change = null)
        {
            byte[] payload = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(catalog));
            byte[] signature = key.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            if (change != null) payload = change(payload);
            return Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(new { payload = Convert.ToBase64String(payload), signature = Convert.ToBase64String(signature) }));
        }

        /// <summary>
        /// Writes the key as ASCII: the base64 modulus, a newline, the base64 exponent and a
        /// newline.
        /// </summary>
        static byte[] PublicKey(RSA key)
        {
            RSAParameters p = key.ExportParameters(false);
            return Encoding.ASCII.GetBytes(Convert.ToBase64String(p.Modulus) + "\n" + Convert.ToBase64String(p.Exponent) + "\n");
        }

        [Fact]
        public void ReleaseVerifiesSignatureAndFields()
        {
            using (RSA key = new RSACryptoServiceProvider(2048))
            {
                byte[] publicKey = PublicKey(key);
                var good = new { product = "rocket-strategies-v1", revision = 3, repeats = new[] { 0, 0, 0, 0, 3, 0, 0, 0 }, split = new[] { 0, 5, 0, 0, 0, 0, 0, 0 } };
                StrategyRelease release = StrategyRelease.Verify(Signed(key, good), publicKey);
                Assert.Equal(3, release.revision);
                // Strategy 4 has repeats 3, so its arguments end with --dpi-desync-repeats=3, and
                // that option appears only once.
                Assert.EndsWith("--dpi-desync-repeats=3", release.Arguments(4));
                Assert.Equal(1, release.Arguments(4).Split(new[] { "--dpi-desync-repeats=" }, StringSplitOptions.None).Length - 1);
                // Strategy 1's split of 5 shows up as --dpi-desync-split-pos=5 within its
                // arguments.
                Assert.Contains("--dpi-desync-split-pos=5 ", release.Arguments(1));
                // With no repeats or split for strategy 0, its arguments are the catalog's base
                // ones unchanged.
                Assert.Equal(StrategyCatalog.Arguments[0], release.Arguments(0));

                // Flipping one bit near the end of the payload after signing makes Verify reject
                // it.
                Assert.Throws<InvalidDataException>(() => StrategyRelease.Verify(Signed(key, good, p => { p[p.Length - 2] ^= 1; return p; }), publicKey));
                // Strategy 2 has no split position, so a split for it is refused.
                Assert.Throws<InvalidDataException>(() => StrategyRelease.Verify(Signed(key, new { product = "rocket-strategies-v1", revision = 3, repeats = new int[8], split = new[] { 0, 0, 4, 0, 0, 0, 0, 0 } }), publicKey));
                // A revision of 1 is refused, and so is a repeats value of 13.
                Assert.Throws<InvalidDataException>(() => StrategyRelease.Verify(Signed(key, new { product = "rocket-strategies-v1", revision = 1, repeats = new int[8] }), publicKey));
                Assert.Throws<InvalidDataException>(() => StrategyRelease.Verify(Signed(key, new { product = "rocket-strategies-v1", revision = 3, repeats = new[] { 0, 0, 0, 0, 13, 0, 0, 0 } }), publicKey));
            }
        }
    }
}
