/*
 * Checks a signed update feed for a newer release and downloads its installer. Check reads the
 * embedded public key and fetches latest.json, and VerifyManifest, through VerifyPayload, accepts
 * the payload only after an RSA signature check. It returns the release only when it is newer than
 * the running version. Download then fetches the named installer into a cache folder with an exact
 * length check, reopens it read-only and compares its SHA-256 with the signed manifest. Download
 * returns that open stream, and the caller must dispose it. Failures surface as exceptions, apart
 * from a missing key, which makes Check return null.
 */
namespace Rocket {
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Cache;
    using System.Reflection;
    using System.Security.Cryptography;
    using System.Text;
    using System.Web.Script.Serialization;

    /// <summary>
    /// JSON shape of the signed payload; property names are matched to the manifest's keys.
    /// </summary>
    internal sealed class UpdateRelease
    {
        public string product { get; set; }
        public string version { get; set; }
        public string file { get; set; }
        public long bytes { get; set; }
        public string sha256 { get; set; }
    }

    internal static class UpdateClient
    {
        const string Product = "youtube-rocket-desktop-windows-x64";
        const string KeyResource = "UpdatePublicKey";
        /// <summary>
        /// 64 MiB, that is 67,108,864 bytes, is the largest installer size a manifest may publish.
        /// </summary>
        internal const long MaxInstallerSize = 64L * 1024L * 1024L;
        /// <summary>
        /// Relative names such as latest.json resolve against this URI, so it needs a trailing
        /// slash, or the last path segment would be replaced.
        /// </summary>
        static readonly Uri Feed = new Uri(System.Configuration.ConfigurationManager.AppSettings["UpdateFeed"] ?? "https://downloads.example/updates/desktop/");
        internal static readonly string Cache = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "YouTubeRocketDesktop", "update-cache");
        /// <summary>
        /// True only when the public key resource is embedded; without it, Check returns null and
        /// never contacts the feed.
        /// </summary>
        internal static readonly bool Configured =
            Assembly.GetExecutingAssembly().GetManifestResourceInfo(KeyResource) != null;

        internal static UpdateRelease Check(Version current)
        {
            using (Stream key = Assembly.GetExecutingAssembly().GetManifestResourceStream(KeyResource))
            {
                if (key == null) return null;
                // The manifest is capped at 32 KB, matching MaxJsonLength in VerifyPayload, and
                // the key text is capped at 4096 bytes.
                return VerifyManifest(Fetch(new Uri(Feed, "latest.json"), 32 * 1024),
                                      ReadAtMost(key, 4096), current);
            }
        }

        internal static UpdateRelease VerifyManifest(byte[] envelope, byte[] key, Version current)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            byte[] payload = VerifyPayload(envelope, key);
            UpdateRelease release = serializer.Deserialize<UpdateRelease>(Encoding.UTF8.GetString(payload));
            Version published;
            // Requiring the file name to be built from the validated version leaves update.file
            // with no slashes or other path parts when Download resolves it against the feed.
            if (release == null || release.product != Product || !Version.TryParse(release.version, out published)
                || published.Build < 0 || published.Revision >= 0 || published.ToString(3) != release.version
                || release.file != "YouTube-Rocket-Desktop-" + release.version + "-Setup.exe"
                || release.bytes < 1 || release.bytes > MaxInstallerSize
                || release.sha256 == null || release.sha256.Length != 64
                || !release.sha256.All(Uri.IsHexDigit)) throw new InvalidDataException("Недопустимый пакет обновления.");
            Version installed = new Version(current.Major, current.Minor, current.Build);
            return published > installed ? release : null;
        }

        /// <summary>
        /// The envelope is JSON holding a base64 payload and a base64 signature. The key is ASCII
        /// text holding a base64 modulus line and then a base64 exponent line, with blank lines
        /// ignored. The payload bytes are returned only after the signature verifies.
        /// </summary>
        internal static byte[] VerifyPayload(byte[] envelope, byte[] key)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = 32768, RecursionLimit = 8 };
            Envelope signed = serializer.Deserialize<Envelope>(Encoding.UTF8.GetString(envelope));
            if (signed == null || String.IsNullOrEmpty(signed.payload) || String.IsNullOrEmpty(signed.signature))
                throw new InvalidDataException("Пустые сведения об обновлении.");

            // Invalid base64 throws FormatException here rather than InvalidDataException, so
            // callers see both exception types.
            byte[] payload = Convert.FromBase64String(signed.payload);
            byte[] signature = Convert.FromBase64String(signed.signature);
            string[] parts = Encoding.ASCII.GetString(key).Split(
                new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 2) throw new InvalidDataException("Ключ обновлений имеет неверный формат.");

            // Provider type 24 selects the RSA and AES provider, which supports SHA-256
            // signatures.
            CspParameters cspParameters = new CspParameters(24);
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(cspParameters))
            {
                // Keeps the imported public key from being stored in a key container.
                rsa.PersistKeyInCsp = false;
                rsa.ImportParameters(new RSAParameters
                {
                    Modulus = Convert.FromBase64String(parts[0]),
                    Exponent = Convert.FromBase64String(parts[1])
                });
                // Keys under 2048 bits are rejected even when the signature matches.
                if (rsa.KeySize < 2048 || !rsa.VerifyData(payload, "SHA256", signature))
                    throw new InvalidDataException("Подпись обновления не прошла проверку.");
            }
            return payload;
        }

        /// <summary>
        /// Redirects are disabled, so a response must come from the requested URL. Each request and
        /// each read times out after 15 seconds, and the local HTTP cache is bypassed, so a stale
        /// manifest or installer is never served from it.
        /// </summary>
        static HttpWebRequest Request(Uri url)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.AllowAutoRedirect = false; request.Timeout = 15000; request.ReadWriteTimeout = 15000;
            request.UserAgent = "YouTubeRocketDesktop";
            request.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
            return request;
        }

        internal static byte[] Fetch(Uri url, int limit)
        {
            using (HttpWebResponse response = (HttpWebResponse)Request(url).GetResponse())
            {
                // ContentLength is -1 when no length is sent, which passes this check; ReadAtMost
                // then enforces the limit while reading.
                if (response.StatusCode != HttpStatusCode.OK || response.ContentLength > limit)
                    throw new IOException("Сервер обновлений не вернул ожидаемый файл.");
                using (Stream source = response.GetResponseStream())
                    return ReadAtMost(source, limit);
            }
        }

        /// <summary>
        /// Reads to the end of the stream and throws once the total would exceed limit or 30
        /// seconds have passed. Exactly limit bytes is accepted. The timer is checked only after
        /// each Read returns, so a blocked Read is bounded only by the stream's own timeout.
        /// </summary>
        internal static byte[] ReadAtMost(Stream source, int limit)
        {
            using (MemoryStream destination = new MemoryStream())
            {
                byte[] buffer = new byte[4096];
                Stopwatch timer = Stopwatch.StartNew();
                int count;
                while ((count = source.Read(buffer, 0, buffer.Length)) > 0)
                {
                    if (destination.Length + count > limit || timer.Elapsed > TimeSpan.FromSeconds(30))
                        throw new InvalidDataException("Не удалось прочитать файл обновлений.");
                    destination.Write(buffer, 0, count);
                }
                return destination.ToArray();
            }
        }

        internal static FileStream Download(UpdateRelease update)
        {
            Directory.CreateDirectory(Cache);
            // Removes leftover installers from earlier runs; a locked file stays, because Delete
            // ignores that error.
            foreach (string old in Directory.GetFiles(Cache, "YTR-update-*.exe")) Delete(old);
            // A random name with FileMode.CreateNew never reuses or overwrites an existing file.
            string path = Path.Combine(Cache, "YTR-update-" + Guid.NewGuid().ToString("N") + ".exe");
            FileStream fileStream = null;
            try
            {
                using (FileStream destination = new FileStream(path, FileMode.CreateNew,
                           FileAccess.Write, FileShare.None))
                using (HttpWebResponse response = (HttpWebResponse)Request(new Uri(Feed, update.file)).GetResponse())
                {
                    // A missing length (-1) is allowed here, because CopyExpected enforces the
                    // size anyway.
                    if (response.StatusCode != HttpStatusCode.OK ||
                        (response.ContentLength >= 0 && response.ContentLength != update.bytes))
                        throw new InvalidDataException("Размер обновления не совпадает с опубликованным.");
                    using (Stream source = response.GetResponseStream()) CopyExpected(source, destination, update.bytes);
                    // Flush(true) writes the data to disk before the file is reopened for hashing.
                    destination.Flush(true);
                }

                // FileShare.Read blocks other writers while this handle is open, so the bytes
                // hashed are the bytes the caller receives.
                fileStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                VerifyInstaller(fileStream, update);
                return fileStream;
            }
            catch
            {
                // Any failure, including a hash mismatch, closes the handle and deletes the
                // partial file before rethrowing.
                if (fileStream != null) fileStream.Dispose();
                Delete(path);
                throw;
            }
        }

        /// <summary>
        /// Throws as soon as more than expected bytes arrive, after five minutes in total, or when
        /// the stream ends short: with 1000 expected, 900 bytes followed by the end fails.
        /// </summary>
        internal static void CopyExpected(Stream source, Stream destination, long expected)
        {
            byte[] buffer = new byte[65536];
            int count;
            long sum = 0;
            Stopwatch timer = Stopwatch.StartNew();
            while ((count = source.Read(buffer, 0, buffer.Length)) > 0)
            {
                sum += count;
                if (sum > expected || timer.Elapsed > TimeSpan.FromMinutes(5))
                    throw new InvalidDataException("Не удалось скачать обновление ожидаемого размера.");
                destination.Write(buffer, 0, count);
            }
            if (sum != expected) throw new InvalidDataException("Загрузка обновления была прервана.");
        }

        internal static void VerifyInstaller(Stream installer, UpdateRelease update)
        {
            // Checking the length first skips hashing a file of the wrong size.
            if (installer.Length != update.bytes) throw new InvalidDataException("Размер установщика изменился.");
            // Rewinds the stream, because ComputeHash reads from the current position.
            installer.Position = 0;
            using (SHA256 hash = SHA256.Create())
            {
                // BitConverter yields uppercase pairs joined by dashes, so the dashes are stripped
                // and the manifest hash is compared without regard to case.
                string actual = BitConverter.ToString(hash.ComputeHash(installer)).Replace("-", "");
                if (!actual.Equals(update.sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Контрольная сумма установщика не совпадает.");
            }
        }

        /// <summary>
        /// Best effort: I/O and access errors are ignored, so a file that cannot be deleted stays
        /// in place.
        /// </summary>
        internal static void Delete(string path)
        {
            try { File.Delete(path); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// Signed wrapper read from latest.json; the signature covers the decoded payload bytes.
        /// </summary>
        sealed class Envelope
        {
            public string payload { get; set; }
            public string signature { get; set; }
        }
    }
}
