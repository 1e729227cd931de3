/*
 * Checks a signed, size-capped JSON release that tunes the repeat count and split position of each
 * of eight fixed strategies, and saves it to disk only when its revision is newer. Builds
 * command-line argument strings from that release. HelloRecovery reads a browser's first TLS
 * record and forwards it on a primary connection. If no reply byte comes back within a grace
 * period, or the read fails, it sends the same record again on a reserve connection.
 * StrategyCatalog packs three distinct strategy indexes into a three-digit code and ranks
 * strategies by measured time, preferring strategies from different families.
 */
using System.IO; using System.Linq; using System.Net.Sockets; using System.Text; using System.Text.RegularExpressions; using System.Threading.Tasks; using System.Web.Script.Serialization;
namespace Rocket {
/// <summary>
/// Envelope keeps the raw signed bytes so that Refresh writes to disk exactly what was verified.
/// </summary>
internal sealed class StrategyRelease { internal const int Limit=8192; public string product { get; set; } public int revision { get; set; } public int[] repeats { get; set; } public int[] split { get; set; } internal byte[] Envelope;
/// <summary>
/// The size check runs before signature checking and parsing. A nonzero split entry is accepted
/// only for strategies whose base arguments already hold a split-pos option, so Arguments always
/// has a value to replace.
/// </summary>
internal static StrategyRelease Verify(byte[] bytes,byte[] key){ if(bytes.Length>Limit)throw new InvalidDataException("catalog size");var value=new JavaScriptSerializer().Deserialize<StrategyRelease>(Encoding.UTF8.GetString(UpdateClient.VerifyPayload(bytes,key)));if(value==null||value.product!="rocket-strategies-v1"||value.revision<2||value.repeats==null||value.repeats.Length!=8||value.repeats.Any(n=>n<0||n>12))throw new InvalidDataException("catalog fields");if(value.split!=null){if(value.split.Length!=8)throw new InvalidDataException("split fields");for(var i=0;i<8;i++)if(value.split[i]<0||value.split[i]>32||(value.split[i]>0&&!StrategyCatalog.Arguments[i].Contains("--dpi-desync-split-pos=")))throw new InvalidDataException("split position");}value.Envelope=bytes;return value; }
/// <summary>
/// The embedded key is read up to 4096 bytes, and a missing resource throws.
/// </summary>
internal static StrategyRelease Verify(byte[] bytes){ using(var key=typeof(StrategyRelease).Assembly.GetManifestResourceStream("UpdatePublicKey")){ if(key==null)throw new InvalidDataException("missing key"); return Verify(bytes,UpdateClient.ReadAtMost(key,4096)); } }
/// <summary>
/// The split regex replaces the whole value, including lists such as "2,sniext+1". For a nonzero
/// repeat count, any existing repeats option is removed and a new one is appended. For example, id
/// 1 with repeats 3 drops "--dpi-desync-repeats=8" and ends with "--dpi-desync-repeats=3".
/// </summary>
internal string Arguments(int id){ var arguments=StrategyCatalog.Arguments[id]; if(split!=null&&split[id]>0)arguments=Regex.Replace(arguments,"--dpi-desync-split-pos=[^ ]+","--dpi-desync-split-pos="+split[id]); if(repeats[id]==0)return arguments;return Regex.Replace(arguments," --dpi-desync-repeats=\\d+","")+" --dpi-desync-repeats="+repeats[id]; }
/// <summary>
/// Any failure, such as a missing file or a bad signature, returns null, so callers treat it as
/// having no release.
/// </summary>
internal static StrategyRelease Load(string path){try{using(var file=File.OpenRead(path))return Verify(UpdateClient.ReadAtMost(file,Limit));}catch(System.Exception){return null;}}
/// <summary>
/// Every error is swallowed. The file changes only when the fetched revision is strictly greater,
/// and the new bytes are fully written to ".new" before they replace the current file.
/// </summary>
internal static void Refresh(string path){try{var release=Verify(UpdateClient.Fetch(new System.Uri(System.Configuration.ConfigurationManager.AppSettings["StrategiesUrl"]??"https://updates.example/updates/desktop/strategies.json"),Limit));var current=Load(path);if(current!=null&&current.revision>=release.revision)return;File.WriteAllBytes(path+".new",release.Envelope);if(File.Exists(path))File.Replace(path+".new",path,null);else File.Move(path+".new",path);}catch(System.Exception){}}
}
internal static class HelloRecovery {
/// <summary>
/// Returns the offset it reached, which is less than end if the stream ended early.
/// </summary>
static async Task<int> Fill(Stream source,byte[] buffer,int offset,int end){while(offset<end){int read=await source.ReadAsync(buffer,offset,end-offset).ConfigureAwait(false);if(read==0)break;offset+=read;}return offset;}
/// <summary>
/// Accepts only a handshake record holding exactly one ClientHello and nothing else. For example, a
/// body of 512 needs a hello length of 508, since the 4-byte message header makes up the
/// difference.
/// </summary>
internal static bool SingleHello(byte[] record){if(record.Length<9||record[0]!=22||record[1]!=3||record[2]>3||record[5]!=1)return false;int body=(record[3]<<8)+record[4];int hello=(record[6]<<16)+(record[7]<<8)+record[8];return body==record.Length-5&&body<=16384&&hello>=41&&hello+4==body;}
internal static async Task<TcpClient> Start(Stream browser,TcpClient primary,System.Func<Task<TcpClient>> reserve,System.Func<bool> enabled,System.Func<byte,Task> deliver,int grace){
// Only a handshake header with a length from 1 to 16384 grows the buffer to the whole record.
var hello=new byte[5];var buffered=await Fill(browser,hello,0,5).ConfigureAwait(false);var upstream=primary.GetStream();if(buffered==5&&hello[0]==22&&hello[1]==3){var size=(hello[3]<<8)+hello[4];if(size>0&&size<=16384){System.Array.Resize(ref hello,5+size);buffered=await Fill(browser,hello,5,hello.Length).ConfigureAwait(false);}}
// Anything that is not one complete ClientHello is passed through unchanged on primary.
if(buffered!=hello.Length||!SingleHello(hello)){if(buffered>0)await upstream.WriteAsync(hello,0,buffered).ConfigureAwait(false);return primary;}
var reply=new byte[1];bool finished=false;
// If grace milliseconds pass first while enabled, closing primary makes the pending read fail, and
// that failure is caught below. Cancelling then stops the delay task.
try{await upstream.WriteAsync(hello,0,buffered).ConfigureAwait(false);var pending=upstream.ReadAsync(reply,0,1);using(var cancel=new System.Threading.CancellationTokenSource()){var done=await Task.WhenAny(pending,Task.Delay(grace,cancel.Token)).ConfigureAwait(false);if(!ReferenceEquals(done,pending)&&enabled())primary.Close();cancel.Cancel();finished=await pending.ConfigureAwait(false)==1;}}catch(IOException){}catch(System.ObjectDisposedException){}catch(SocketException){}
// The reply byte is handed to deliver because the read has already consumed it. The reserve
// connection is closed before the exception is rethrown.
if(finished)await deliver(reply[0]).ConfigureAwait(false);else{if(!enabled())throw new IOException("TLS handshake interrupted");primary.Close();var reserved=await reserve().ConfigureAwait(false);try{if(!enabled())throw new IOException("Tunnel stopped");await reserved.GetStream().WriteAsync(hello,0,buffered).ConfigureAwait(false);}catch{reserved.Close();throw;}return reserved;}return primary;}}
internal static class StrategyCatalog {
/// <summary>
/// Digits are 1-based indexes, so {2,0,7} packs to 318. Any invalid input gives 0.
/// </summary>
internal static int Pack(int[] ids){if(ids.Length!=3||ids.Distinct().Count()!=3||ids.Any(id=>id<0||id>=Arguments.Length))return 0;return(ids[0]+1)*100+(ids[1]+1)*10+ids[2]+1;}
/// <summary>
/// Round-tripping through Pack rejects codes with zero or repeated digits. For example, 318 decodes
/// to {2,0,7}, while 311 decodes to null.
/// </summary>
internal static int[] Decode(int code){var ids=new[]{code/100-1,code/10%10-1,code%10-1};return code>0&&Pack(ids)==code?ids:null;}
/// <summary>
/// Times of zero or less sort last. The method takes up to three of the fastest strategies whose
/// families differ, then fills any remaining places in time order.
/// </summary>
internal static int[] Rank(int[] times){var order=Enumerable.Range(0,Arguments.Length).OrderBy(i=>times[i]>0?times[i]:int.MaxValue).ToArray();var top=new System.Collections.Generic.List<int>();foreach(var id in order.Where(i=>times[i]>0))if(top.All(other=>Family[other]!=Family[id])&&top.Count<3)top.Add(id);return top.Concat(order.Except(top)).Take(3).ToArray();}
internal static readonly string[] Arguments={"--dpi-desync=multisplit --dpi-desync-split-seqovl=681 --dpi-desync-split-pos=1 --dpi-desync-split-seqovl-pattern=tls_clienthello_www_google_com.bin","--dpi-desync=fake,fakedsplit --dpi-desync-split-pos=1 --dpi-desync-fooling=badseq --dpi-desync-badseq-increment=2 --dpi-desync-repeats=8 --dpi-desync-fake-tls-mod=rnd,dupsid,sni=www.google.com","--dpi-desync=hostfakesplit --dpi-desync-fooling=ts --dpi-desync-hostfakesplit-mod=host=www.google.com","--dpi-desync=multisplit --dpi-desync-split-pos=2,sniext+1 --dpi-desync-split-seqovl=679 --dpi-desync-split-seqovl-pattern=tls_clienthello_www_google_com.bin","--dpi-desync=fake --dpi-desync-repeats=6 --dpi-desync-fooling=ts --dpi-desync-fake-tls=tls_clienthello_www_google_com.bin","--dpi-desync=fake,hostfakesplit --dpi-desync-fake-tls-mod=rnd,dupsid,sni=www.google.com --dpi-desync-hostfakesplit-mod=host=www.google.com,altorder=1 --dpi-desync-fooling=ts","--dpi-desync=fake,multisplit --dpi-desync-repeats=6 --dpi-desync-fooling=badseq --dpi-desync-badseq-increment=1000 --dpi-desync-fake-tls=tls_clienthello_www_google_com.bin","--dpi-desync=fake --dpi-desync-fake-tls-mod=none --dpi-desync-repeats=6 --dpi-desync-fooling=badseq --dpi-desync-badseq-increment=2"};
/// <summary>
/// Indexes parallel Arguments, and a shared number marks strategies of the same kind.
/// </summary>
internal static readonly int[] Family={0,1,2,0,3,2,4,3};
}}
