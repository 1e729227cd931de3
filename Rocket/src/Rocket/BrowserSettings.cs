/*
 * Points the current user's WinINet connection settings at a PAC script, then restores the earlier
 * settings. Enable checks that no proxy or PAC is already on and saves that state to a JSON file.
 * It then starts this executable again in /watch mode, writes the new settings and reads them
 * back. Recover runs under a named mutex: it puts the saved state back only while the live
 * settings still match what Enable wrote, then deletes the file. The watcher calls Recover when
 * the parent exits, unless the file disappears or stops naming its PAC path first.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.IO;
using System.Threading;
using System.Web.Script.Serialization;

namespace Rocket
{
    internal static class BrowserSettings
    {
        [DllImport("wininet.dll", EntryPoint = "InternetQueryOptionW", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool InternetQueryOptionW(IntPtr h, int key, ref OptionList data, ref int size);
        [DllImport("wininet.dll", EntryPoint = "InternetSetOptionW", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool InternetSetOptionW(IntPtr h, int key, ref OptionList data, int size);
        [DllImport("wininet.dll", EntryPoint = "InternetSetOptionW")]
        static extern bool Notify(IntPtr h, int key, IntPtr data, int size);
        [DllImport("kernel32", EntryPoint = "GlobalFree")] static extern IntPtr GlobalFree(IntPtr ptr);

        [StructLayout(LayoutKind.Sequential)]
        struct OptionList
        {
            public int size;
            public IntPtr connection;
            public int count;
            public int error;
            public IntPtr options;
        }
        /// <summary>
        /// Because value starts at offset 8, each entry is 16 bytes and the second entry sits at
        /// data plus size.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size=16)]
        struct Option
        {
            [FieldOffset(0)] public int key;
            [FieldOffset(8)] public IntPtr value;
        }

        internal static readonly string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "YouTubeRocketDesktop");
        static readonly string FileName = Path.Combine(Folder, "system-proxy.json");
        internal sealed class Saved
        {
            public int flags;
            public string previous;
            public string installed;
        }
        /// <summary>
        /// Reads or writes two per-connection options in one call: the first entry holds the flags,
        /// the second the string. A string that comes back from a read is freed with GlobalFree. If
        /// the first read with key 10 fails with error 87 or 120, it retries once with key 1; the
        /// retry cannot loop because flagsOption is then 1.
        /// </summary>
        static void Transfer(bool write, Saved state, int flagsOption = 10)
        {
            int size = Marshal.SizeOf(typeof(Option)); var data = Marshal.AllocHGlobal(size * 2); var prior = IntPtr.Zero;
            try{
                if(write&&state.previous!=null) prior=Marshal.StringToHGlobalUni(state.previous);
                Marshal.StructureToPtr(new Option{key=write?1:flagsOption,value=write?new IntPtr(state.flags):IntPtr.Zero},data,false);
                Marshal.StructureToPtr(new Option{key=4,value=prior},IntPtr.Add(data,size),false);
                var l=new OptionList{size=Marshal.SizeOf(typeof(OptionList)),count=2,options=data}; var n=l.size;
                if(!(write?InternetSetOptionW(IntPtr.Zero,75,ref l,n):InternetQueryOptionW(IntPtr.Zero,75,ref l,ref n))){var error=Marshal.GetLastWin32Error();if(!write&&flagsOption==10&&(error==87||error==120)){Transfer(false,state,1);return;}throw new System.ComponentModel.Win32Exception(error);}
                if(!write){state.flags=((Option)Marshal.PtrToStructure(data,typeof(Option))).value.ToInt32();var p=((Option)Marshal.PtrToStructure(IntPtr.Add(data,size),typeof(Option))).value;if(p!=IntPtr.Zero)try{state.previous=Marshal.PtrToStringUni(p);}finally{GlobalFree(p);}}
                else{Notify(IntPtr.Zero,39,IntPtr.Zero,0);Notify(IntPtr.Zero,37,IntPtr.Zero,0);}
            }finally{if(prior!=IntPtr.Zero)Marshal.FreeHGlobal(prior);Marshal.FreeHGlobal(data);}
        }
        internal static void CheckAvailability(){ ReadAvailableSettings(null); }
        /// <summary>
        /// Recover(null) first undoes state left by an earlier run, so a leftover Rocket PAC
        /// setting is not taken for the user's own. Flag bit 2 (proxy) or bit 4 (PAC) aborts with a
        /// message for the user.
        /// </summary>
        static Saved ReadAvailableSettings(string pac){ Recover(null); var state=new Saved{installed=pac}; Transfer(false,state); if((state.flags&2)!=0)throw new InvalidOperationException("В Windows включён прокси-сервер. Отключите его в настройках Windows."); if((state.flags&4)!=0)throw new InvalidOperationException("В Windows включён сценарий прокси (PAC). Отключите его в настройках Windows."); return state; }
        internal static void Enable(string pac)
        {
            var before=ReadAvailableSettings(pac);
            // Writing to a .new file and then moving it means readers never see half-written JSON.
            // Recover(null) has already deleted any earlier file, so the move's target is free.
            var temp=FileName+".new";
            File.WriteAllText(temp,new JavaScriptSerializer().Serialize(before));
            File.Move(temp,FileName);
            try{
                // The watcher gets this process id and the PAC URL's path without its leading
                // slash: a path of /rocket.pac gives "rocket.pac". Recover and Watch match against
                // that form.
                using(var self=Process.GetCurrentProcess()){ var info=new ProcessStartInfo(self.MainModule.FileName,"/watch "+self.Id+" "+new Uri(pac).AbsolutePath.Substring(1)){UseShellExecute=false,CreateNoWindow=true}; Process.Start(info).Dispose(); }
                Transfer(true,new Saved{flags=5,previous=pac});
                // Any failure inside this try runs Recover(pac) before rethrowing, which restores
                // the old state only if Windows took Rocket's settings.
                var actual=new Saved(); Transfer(false,actual); if(actual.previous!=pac||actual.flags!=5)throw new InvalidOperationException("Windows не применила настройки прокси Rocket.");
            }catch{Recover(pac);throw;}
        }
        /// <summary>
        /// With a null owner, any saved state is restored. Otherwise owner must equal the saved PAC
        /// URL or its path form, or the file is left for its own watcher.
        /// </summary>
        internal static void Recover(string owner)
        {
            using(var gate=new Mutex(false,@"Local\YTR-restore-proxy"))
            {
                // An abandoned mutex still grants ownership, so the code simply proceeds.
                try{gate.WaitOne();}catch(AbandonedMutexException){}
                try{
                    if(!File.Exists(FileName)) return;
                    var before=new JavaScriptSerializer().Deserialize<Saved>(File.ReadAllText(FileName));
                    if(owner!=null&&owner!=before.installed&&owner!=new Uri(before.installed).AbsolutePath.Substring(1))return;
                    var wininet=new Saved();
                    Transfer(false,wininet);
                    // If the user has changed the settings since Enable, they are kept; the file
                    // is deleted either way.
                    if(wininet.previous==before.installed&&wininet.flags==5)Transfer(true,before);
                    File.Delete(FileName);
                }finally{gate.ReleaseMutex();}
            }
        }
        internal static void Watch(string[] args)
        {
            int id;
            if(args.Length!=3||!int.TryParse(args[1],out id))return;
            // Polls every 1.5 s while the parent runs. It quits without restoring once the file is
            // gone or no longer holds this path. An ArgumentException means the parent is already
            // gone, so it restores at once.
            try{using(var app=Process.GetProcessById(id))while(!app.WaitForExit(1500)) if(!File.Exists(FileName)||!File.ReadAllText(FileName).Contains(args[2]))return;}catch(ArgumentException){}
            Recover(args[2]);
        }
    }
}
