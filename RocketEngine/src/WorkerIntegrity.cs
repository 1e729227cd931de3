using System;
using System.IO;
using System.Security.Cryptography;
/// <summary>
/// Missing files throw rather than return false; Main maps that to exit code 6.
/// </summary>
internal static class WorkerIntegrity { internal static bool Valid(string dir) { using(var hash=SHA256.Create()) {
    // Hashes are compared as uppercase hex without separators, exactly as BitConverter prints
    // them.
    using(var file=File.OpenRead(Path.Combine(dir,"winws.exe"))) if(BitConverter.ToString(hash.ComputeHash(file)).Replace("-","") != "AFFB4F69D2EA302A7ABCCD5325D81826E140DDAE014F1E070BC4A6C0DD555188") return false;
    using(var file=File.OpenRead(Path.Combine(dir,"WinDivert.dll"))) if(BitConverter.ToString(hash.ComputeHash(file)).Replace("-","") != "C1E060EE19444A259B2162F8AF0F3FE8C4428A1C6F694DCE20DE194AC8D7D9A2") return false;
    using(var file=File.OpenRead(Path.Combine(dir,"WinDivert64.sys"))) if(BitConverter.ToString(hash.ComputeHash(file)).Replace("-","") != "8DA085332782708D8767BCACE5327A6EC7283C17CFB85E40B03CD2323A90DDC2") return false;
    using(var file=File.OpenRead(Path.Combine(dir,"cygwin1.dll"))) if(BitConverter.ToString(hash.ComputeHash(file)).Replace("-","") != "103104A52E5293CE418944725DF19E2BF81AD9269B9A120D71D39028E821499B") return false;
    using(var file=File.OpenRead(Path.Combine(dir,"youtube-domains.txt"))) if(BitConverter.ToString(hash.ComputeHash(file)).Replace("-","") != "267BDE917A1DC80650A32D3B0201F9D4F8749E66E3A10729074FDCDA0F987B9B") return false;
    using(var file=File.OpenRead(Path.Combine(dir,"tls_clienthello_www_google_com.bin"))) if(BitConverter.ToString(hash.ComputeHash(file)).Replace("-","") != "936C2BEE4CFB80AA3C426B2DCBCC834B3FBCD1ADB17172959DC569C73A14275C") return false;
    return true;
}}}
