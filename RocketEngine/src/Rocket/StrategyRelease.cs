using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
namespace Rocket {
 sealed class StrategyRelease {
  /// <summary>
  /// Limit caps the signed envelope at 8192 bytes wherever a catalog is read or fetched.
  /// </summary>
  internal const int Limit=8192; public string product {get;set;} public int revision {get;set;} public int[] repeats {get;set;} public int[] split {get;set;} internal byte[] Envelope;
  /// <summary>
  /// repeats must hold 8 values from 0 to 12. split is optional, but when present it must hold 8
  /// values from 0 to 32, and a nonzero value is allowed only for strategies that already have a
  /// split position. The original envelope is kept so Refresh stores the signed bytes, not a
  /// re-serialized copy.
  /// </summary>
  internal static StrategyRelease Verify(byte[] bytes,byte[] key){ if(bytes.Length>Limit) throw new InvalidDataException("catalog size"); var value=new JavaScriptSerializer().Deserialize<StrategyRelease>(Encoding.UTF8.GetString(UpdateClient.VerifyPayload(bytes,key))); if(value==null || value.product!="rocket-strategies-v1" || value.revision<2 || value.repeats==null || value.repeats.Length!=8 || value.repeats.Any(n=>n<0||n>12)) throw new InvalidDataException("catalog fields"); if(value.split!=null){ if(value.split.Length!=8) throw new InvalidDataException("split fields"); for(int i=0;i<8;i++) if(value.split[i]<0 || value.split[i]>32 || (value.split[i]>0 && !StrategyCatalog.Arguments[i].Contains("--dpi-desync-split-pos="))) throw new InvalidDataException("split position"); } value.Envelope=bytes; return value; }
  internal static StrategyRelease Verify(byte[] bytes){ using(var stream=typeof(StrategyRelease).Assembly.GetManifestResourceStream("UpdatePublicKey")){ if(stream==null) throw new InvalidDataException("missing key"); return Verify(bytes,UpdateClient.ReadAtMost(stream,4096)); }}
  /// <summary>
  /// A repeats value of 0 keeps the built-in arguments; otherwise any existing repeats option is
  /// replaced. With repeats[4]=3, strategy 4 ends in "--dpi-desync-repeats=3".
  /// </summary>
  internal string Arguments(int id){ string value=StrategyCatalog.Arguments[id]; if(split!=null && split[id]>0) value=Regex.Replace(value,"--dpi-desync-split-pos=[^ ]+", "--dpi-desync-split-pos="+split[id]); if(repeats[id]==0) return value; return Regex.Replace(value, " --dpi-desync-repeats=\\d+", "")+" --dpi-desync-repeats="+repeats[id]; }
  /// <summary>
  /// Any read or verification failure yields null, so the caller falls back to the built-in
  /// catalog.
  /// </summary>
  internal static StrategyRelease Load(string path){ try { using(var source=File.OpenRead(path)) return Verify(UpdateClient.ReadAtMost(source,Limit)); } catch(Exception) { return null; } }
  /// <summary>
  /// Only a strictly higher revision replaces the stored file. It is written to ".new" first and
  /// then swapped in, so a partial write never replaces a good catalog. All failures are ignored.
  /// </summary>
  internal static void Refresh(string path) { try { var fresh=Verify(UpdateClient.Fetch(new Uri("https://updates.example/updates/desktop/strategies.json"),Limit)); var current=Load(path); if(current!=null && current.revision>=fresh.revision) return; File.WriteAllBytes(path+".new",fresh.Envelope); if(File.Exists(path)) File.Replace(path+".new",path,null); else File.Move(path+".new",path); } catch(Exception) {} }
 }
 internal static class StrategyCatalog { internal static readonly string[] Arguments=new[]{
  "--dpi-desync=multisplit --dpi-desync-split-seqovl=681 --dpi-desync-split-pos=1 --dpi-desync-split-seqovl-pattern=tls_clienthello_www_google_com.bin",
  "--dpi-desync=fake,fakedsplit --dpi-desync-split-pos=1 --dpi-desync-fooling=badseq --dpi-desync-badseq-increment=2 --dpi-desync-repeats=8 --dpi-desync-fake-tls-mod=rnd,dupsid,sni=www.google.com",
  "--dpi-desync=hostfakesplit --dpi-desync-fooling=ts --dpi-desync-hostfakesplit-mod=host=www.google.com",
  "--dpi-desync=multisplit --dpi-desync-split-pos=2,sniext+1 --dpi-desync-split-seqovl=679 --dpi-desync-split-seqovl-pattern=tls_clienthello_www_google_com.bin",
  "--dpi-desync=fake --dpi-desync-repeats=6 --dpi-desync-fooling=ts --dpi-desync-fake-tls=tls_clienthello_www_google_com.bin",
  "--dpi-desync=fake,hostfakesplit --dpi-desync-fake-tls-mod=rnd,dupsid,sni=www.google.com --dpi-desync-hostfakesplit-mod=host=www.google.com,altorder=1 --dpi-desync-fooling=ts",
  "--dpi-desync=fake,multisplit --dpi-desync-repeats=6 --dpi-desync-fooling=badseq --dpi-desync-badseq-increment=1000 --dpi-desync-fake-tls=tls_clienthello_www_google_com.bin",
  "--dpi-desync=fake --dpi-desync-fake-tls-mod=none --dpi-desync-repeats=6 --dpi-desync-fooling=badseq --dpi-desync-badseq-increment=2"};
  /// <summary>
  /// Strategies with equal Family values are treated as alternatives; Rank picks at most one from
  /// each family.
  /// </summary>
  internal static readonly int[] Family=new[]{0,1,2,0,3,2,4,3};
  /// <summary>
  /// Ids must be three distinct values in 0..7, each stored as a digit one higher: {2,0,5} packs to
  /// 316. Any invalid input gives 0.
  /// </summary>
  internal static int Pack(int[] ids){ return ids.Length!=3 || ids.Distinct().Count()!=3 || ids.Any(id=>id<0 || id>=Arguments.Length) ? 0 : (ids[0]+1)*100+(ids[1]+1)*10+ids[2]+1; }
  /// <summary>
  /// The round trip through Pack rejects 0 digits, 9 digits, repeated digits and codes outside
  /// three digits.
  /// </summary>
  internal static int[] Decode(int code){ var ids=new[]{code/100-1,code/10%10-1,code%10-1}; if(code<=0 || Pack(ids)!=code) return null; return ids; }
  /// <summary>
  /// Times of zero or less mean no result. The fastest measured ids are taken one per family, and
  /// the list is padded with the remaining ids in order to exactly three.
  /// </summary>
  internal static int[] Rank(int[] times){ var order=Enumerable.Range(0,Arguments.Length).OrderBy(i=>times[i]>0?times[i]:int.MaxValue).ToArray(); var selected=new System.Collections.Generic.List<int>(); foreach(int id in order.Where(i=>times[i]>0)) if(selected.All(other=>Family[other]!=Family[id]) && selected.Count<3) selected.Add(id); return selected.Concat(order.Except(selected)).Take(3).ToArray(); }
 }
}
