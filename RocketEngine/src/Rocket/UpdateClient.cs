using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Cache;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
namespace Rocket {
 sealed class UpdateRelease { public string product {get;set;} public string version {get;set;} public string file {get;set;} public long bytes {get;set;} public string sha256 {get;set;} }
 static class UpdateClient {
  private sealed class Envelope { public string payload {get;set;} public string signature {get;set;} }
  private static readonly Uri Feed=new Uri("https://updates.example/updates/desktop/");
  private const string Product="youtube-rocket-desktop-windows-x64";
  private const string KeyResource="UpdatePublicKey";
  internal static readonly string Cache=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"YouTubeRocketDesktop","update-cache");
  internal static readonly bool Configured=typeof(UpdateClient).Assembly.GetManifestResourceInfo(KeyResource)!=null;
  internal const long MaxInstallerSize=64L*1024*1024;
  internal static UpdateRelease Check(Version current){ using(var key=typeof(UpdateClient).Assembly.GetManifestResourceStream(KeyResource)){ if(key==null) return null; return VerifyManifest(Fetch(new Uri(Feed,"latest.json"),32768),ReadAtMost(key,4096),current); } }
  internal static UpdateRelease VerifyManifest(byte[] envelope,byte[] key,Version current){
   var serializer=new JavaScriptSerializer();
   var bytes=VerifyPayload(envelope,key);
   var release=serializer.Deserialize<UpdateRelease>(Encoding.UTF8.GetString(bytes));
   Version candidate;
   // The version must be exactly major.minor.build, and the file name must embed that same string.
   if(release==null || release.product!=Product || !Version.TryParse(release.version,out candidate) || candidate.Build<0 || candidate.Revision>=0 || candidate.ToString(3)!=release.version || release.file!="YouTube-Rocket-Desktop-"+release.version+"-Setup.exe" || release.bytes<1 || release.bytes>MaxInstallerSize || release.sha256==null || release.sha256.Length!=64 || !release.sha256.All(Uri.IsHexDigit)) throw new InvalidDataException("Недопустимый пакет обновления.");
   // The installed version is cut to three parts so its revision number never makes an equal
   // release look older.
   var installed=new Version(current.Major,current.Minor,current.Build);
   return candidate>installed ? release : null;
  }
  internal static byte[] VerifyPayload(byte[] envelope,byte[] key){
   var serializer=new JavaScriptSerializer {MaxJsonLength=32768,RecursionLimit=8};
   var value=serializer.Deserialize<Envelope>(Encoding.UTF8.GetString(envelope));
   if(value==null || String.IsNullOrEmpty(value.payload) || String.IsNullOrEmpty(value.signature)) throw new InvalidDataException("Пустые сведения об обновлении.");
   byte[] payload=Convert.FromBase64String(value.payload),signature=Convert.FromBase64String(value.signature);
   // The key resource holds two base64 lines, the modulus and then the exponent.
   var parts=Encoding.ASCII.GetString(key).Split(new[] {'\r','\n'},StringSplitOptions.RemoveEmptyEntries);
   if(parts.Length!=2) throw new InvalidDataException("Ключ обновлений имеет неверный формат.");
   // Provider type 24 is the RSA/AES provider, which can verify SHA-256 signatures; the key is not
   // kept in the store.
   var csp=new RSACryptoServiceProvider(new CspParameters(24));
   try{
    csp.PersistKeyInCsp=false;
    csp.ImportParameters(new RSAParameters {Modulus=Convert.FromBase64String(parts[0]),Exponent=Convert.FromBase64String(parts[1])});
    // Keys shorter than 2048 bits are rejected even when the signature matches.
    if(csp.KeySize<2048 || !csp.VerifyData(payload,"SHA256",signature)) throw new InvalidDataException("Подпись обновления не прошла проверку.");
   } finally { csp.Dispose(); }
   return payload;
  }
  /// <summary>
  /// Redirects and caches are disabled, so each answer comes straight from the feed URL and has not
  /// been stored locally.
  /// </summary>
  private static HttpWebRequest Request(Uri url){var r=(HttpWebRequest)WebRequest.Create(url);r.AllowAutoRedirect=false;r.Timeout=15000;r.ReadWriteTimeout=15000;r.UserAgent="YouTubeRocketDesktop";r.CachePolicy=new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);return r;}
  /// <summary>
  /// A missing Content-Length reads as -1 and passes here; ReadAtMost still enforces the limit
  /// while reading.
  /// </summary>
  internal static byte[] Fetch(Uri url,int limit){using(var response=(HttpWebResponse)Request(url).GetResponse()){if(response.StatusCode!=HttpStatusCode.OK || response.ContentLength>limit) throw new IOException("Сервер обновлений не вернул ожидаемый файл.");using(var source=response.GetResponseStream())return ReadAtMost(source,limit);}}
  /// <summary>
  /// The 30-second limit covers the whole read, not each chunk.
  /// </summary>
  internal static byte[] ReadAtMost(Stream source,int limit){using(var output=new MemoryStream()){byte[] buffer=new byte[4096];var clock=Stopwatch.StartNew();int read;while((read=source.Read(buffer,0,buffer.Length))>0){if(output.Length+read>limit || clock.Elapsed>TimeSpan.FromSeconds(30)) throw new InvalidDataException("Не удалось прочитать файл обновлений.");output.Write(buffer,0,read);}return output.ToArray();}}
  internal static FileStream Download(UpdateRelease update){
   Directory.CreateDirectory(Cache);
   // Leftover installers from earlier attempts are removed first; files that are locked are left
   // behind.
   foreach(string old in Directory.GetFiles(Cache,"YTR-update-*.exe")) Delete(old);
   string path=Path.Combine(Cache,"YTR-update-"+Guid.NewGuid().ToString("N")+".exe");
   FileStream result=null;
   try {
    using(var destination=new FileStream(path,FileMode.CreateNew,FileAccess.Write,FileShare.None))
    using(var response=(HttpWebResponse)Request(new Uri(Feed,update.file)).GetResponse()){
     // An unknown length (-1) is allowed; CopyExpected then checks the byte count.
     if(response.StatusCode!=HttpStatusCode.OK || (response.ContentLength>=0 && response.ContentLength!=update.bytes)) throw new InvalidDataException("Размер обновления не совпадает с опубликованным.");
     using(var source=response.GetResponseStream()) CopyExpected(source,destination,update.bytes);
     destination.Flush(true);
    }
    // The file is reopened read-only with read sharing, so it cannot be rewritten while the
    // returned stream is held. The hash is checked on that same handle.
    result=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read);
    VerifyInstaller(result,update);
    return result;
   } catch { if(result!=null)result.Dispose(); Delete(path); throw; }
  }
  /// <summary>
  /// Fails on more bytes than expected, on fewer bytes, or after 5 minutes.
  /// </summary>
  internal static void CopyExpected(Stream source,Stream destination,long expected){
   byte[] buffer=new byte[64*1024];
   int read;long total=0;Stopwatch download=Stopwatch.StartNew();
   while((read=source.Read(buffer,0,buffer.Length))>0){ total+=read;if(total>expected || download.Elapsed>TimeSpan.FromMinutes(5)) throw new InvalidDataException("Не удалось скачать обновление ожидаемого размера.");destination.Write(buffer,0,read);}
   if(total!=expected) throw new InvalidDataException("Загрузка обновления была прервана.");
  }
  internal static void VerifyInstaller(Stream installer,UpdateRelease update){
   if(installer.Length!=update.bytes) throw new InvalidDataException("Размер установщика изменился.");
   installer.Position=0;
   using(var hash=SHA256.Create()){string actual=BitConverter.ToString(hash.ComputeHash(installer)).Replace("-","");if(!actual.Equals(update.sha256,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Контрольная сумма установщика не совпадает.");}
  }
  /// <summary>
  /// Only I/O and access errors are ignored.
  /// </summary>
  internal static void Delete(string path){try{File.Delete(path);}catch(IOException){}catch(UnauthorizedAccessException){}}
 }
}
