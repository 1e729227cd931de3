using System;
using System.Diagnostics;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using System.Threading;
namespace Rocket {
    public static class Engine {
        /// <summary>
        /// Field order and widths mirror the native basic and extended job-limit structures, so
        /// Marshal.SizeOf gives the size SetInformationJobObject expects.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] private struct BasicLimits { public long processTime; public long jobTime; public uint flags; public UIntPtr minWorkingSet; public UIntPtr maxWorkingSet; public uint processCount; public UIntPtr affinity; public uint priority; public uint scheduling; }
        [StructLayout(LayoutKind.Sequential)] private struct ExtendedLimits { public BasicLimits basic; public ulong readOperations,writeOperations,otherOperations,readBytes,writeBytes,otherBytes; public UIntPtr processMemory; public UIntPtr jobMemory; public UIntPtr peakProcessMemory; public UIntPtr peakJobMemory; }
        [DllImport("kernel32", SetLastError=true)] static extern IntPtr CreateJobObject(IntPtr attributes, string name);
        [DllImport("kernel32", SetLastError=true)] static extern bool SetInformationJobObject(IntPtr job,int infoClass,IntPtr info,uint length);
        [DllImport("kernel32", SetLastError=true)] static extern bool AssignProcessToJobObject(IntPtr job,IntPtr process);
        [DllImport("kernel32")] static extern bool CloseHandle(IntPtr handle);
        /// <summary>
        /// Creates an unnamed job that kills every assigned helper when its last handle closes, so
        /// no helper outlives this worker even if the worker crashes.
        /// </summary>
        static IntPtr Job() {
            IntPtr h=CreateJobObject(IntPtr.Zero,null); if(h==IntPtr.Zero) throw new IOException("job");
            // 0x2000 is the kill-on-job-close limit flag; class 9 below is the extended limit
            // information class that carries it.
            var limits=new ExtendedLimits(); limits.basic.flags=0x2000; int size=Marshal.SizeOf(limits); var p=Marshal.AllocHGlobal(size);
            // The handle is closed before the throw because the caller never receives it on
            // failure.
            try { Marshal.StructureToPtr(limits,p,false); if(!SetInformationJobObject(h,9,p,(uint)size)){CloseHandle(h);throw new IOException("job limit");} } finally { Marshal.FreeHGlobal(p); }
            return h;
        }
        /// <summary>
        /// Profile i only sees TLS traffic whose local port lies in its own range, so the three
        /// helpers never touch the same connection. Profile 1 covers ports 28000 to 35999.
        /// </summary>
        static Process StartWorker(string dir,int profile,int strategyId,IntPtr job,StrategyRelease catalog) {
            int start=ProfilePorts.Start(profile), end=start+ProfilePorts.Count;
            string strategy=catalog==null?StrategyCatalog.Arguments[strategyId]:catalog.Arguments(strategyId);
            // The environment is emptied and rebuilt with only the Windows folder and System32, so
            // the helper never sees variables inherited from the user session.
            var info=new ProcessStartInfo(Path.Combine(dir,"winws.exe"),"--wf-raw=\"!loopback and !impostor and tcp and ((outbound and tcp.DstPort == 443 and tcp.SrcPort >= "+start+" and tcp.SrcPort < "+end+") or (inbound and tcp.SrcPort == 443 and tcp.DstPort >= "+start+" and tcp.DstPort < "+end+"))\" --filter-tcp=443 --hostlist=youtube-domains.txt --ip-id=zero "+strategy) { WorkingDirectory=dir, UseShellExecute=false, CreateNoWindow=true }; info.EnvironmentVariables.Clear(); string windows=Environment.GetFolderPath(Environment.SpecialFolder.Windows); info.EnvironmentVariables["SystemRoot"]=windows; info.EnvironmentVariables["WINDIR"]=windows; info.EnvironmentVariables["PATH"]=Path.Combine(windows,"System32");
            var p=Process.Start(info);
            // A helper that cannot join the job is killed and disposed before rethrowing, so it
            // never runs outside the job.
            try { if(!AssignProcessToJobObject(job,p.Handle)) throw new IOException("job assignment"); return p; }
            catch { try { if(!p.HasExited) p.Kill(); } finally { p.Dispose(); } throw; }
        }
        /// <summary>
        /// Exit codes: 0 stop or parent gone, 2 bad arguments, parent or catalog, 4 timeout or
        /// failed restart, 5 helper died while running, 6 any exception, 7 helper files altered.
        /// </summary>
        [STAThread] public static int Main(string[] args) {
            if(args.Length!=2) return 2;
            int parent; Guid session;
            if(!int.TryParse(args[0],out parent) || !Guid.TryParseExact(args[1],"N",out session)) return 2;
            string dir=AppDomain.CurrentDomain.BaseDirectory;
            try { using(var p=Process.GetProcessById(parent)) using(var stop=EventWaitHandle.OpenExisting(@"Local\YTRstop"+session.ToString("N"))) using(var map=MemoryMappedFile.OpenExisting(@"Local\YTRcal"+session.ToString("N"))) using(var v=map.CreateViewAccessor()) {
                // Runs only when the parent process is Rocket.exe from this same folder.
                if(!string.Equals(Path.GetFullPath(p.MainModule.FileName), Path.Combine(dir,"Rocket.exe"), StringComparison.OrdinalIgnoreCase)) return 2;
                if(!WorkerIntegrity.Valid(dir)) return 7;
                // Shared memory layout: 0 request code, 4 acknowledged code, 8 alive mask, 12
                // catalog length, 16 signed catalog bytes. A length of 0 means the built-in
                // strategies are used.
                int catalogLength=v.ReadInt32(12); if(catalogLength<0 || catalogLength>StrategyRelease.Limit) return 2; StrategyRelease catalog=null;
                if(catalogLength>0) { var bytes=new byte[catalogLength]; if(v.ReadArray(16,bytes,0,catalogLength)!=catalogLength) return 2; catalog=StrategyRelease.Verify(bytes); }
                // childLife limits the whole test phase to 35 seconds, whether or not requests
                // arrive.
                IntPtr job=Job(); var workers=new Process[ProfilePorts.Profiles]; var current=new int[] {-1,-1,-1}; int acknowledged=0, requests=0; Stopwatch childLife=Stopwatch.StartNew();
                try {
                    while(!stop.WaitOne(40) && !p.HasExited) {
                        // Codes of 1000 or more ask for run mode; the remainder after subtracting
                        // 1000 is the packed strategy triple.
                        int value=v.ReadInt32(0); bool run=value>=1000;
                        if(value==0 || value==acknowledged) { if(childLife.ElapsedMilliseconds>35000) return 4; continue; }
                        // At most 8 new requests are handled before the worker gives up.
                        if(++requests>8 || childLife.ElapsedMilliseconds>35000) return 4;
                        int[] ids=StrategyCatalog.Decode(value-(run?1000:0)); if(ids==null) return 2;
                        // A helper is restarted only when its strategy changed or it has died.
                        for(int i=0;i<ProfilePorts.Profiles;i++) if(current[i]!=ids[i] || workers[i]==null || workers[i].HasExited) {
                            if(workers[i]!=null){ if(!workers[i].HasExited){workers[i].Kill();if(!workers[i].WaitForExit(650))return 4;} workers[i].Dispose(); }
                            workers[i]=StartWorker(dir,i,ids[i],job,catalog); current[i]=ids[i];
                        }
                        // Gives the helpers time to start or fail before the alive mask is
                        // sampled; a stop during this wait ends cleanly.
                        if(stop.WaitOne(run?600:350) || p.HasExited) return 0;
                        int mask=0;
                        for(int i=0;i<ProfilePorts.Profiles;i++) if(!workers[i].HasExited) mask|=(1<<i);
                        // The mask is written before the acknowledgement, so a reader that sees
                        // its code echoed at offset 4 also sees the matching mask.
                        v.Write(8,mask); v.Write(4, value); acknowledged=value;
                        if(run) {
                            // Run mode needs all three helpers alive (mask 7), then watches them
                            // until stop or parent exit.
                            if(mask!=7) return 4;
                            while(!stop.WaitOne(250) && !p.HasExited) foreach(var child in workers) if(child.HasExited) return 5;
                            return 0;
                        }
                    }
                    return 0;
                } finally { CloseHandle(job); foreach(var child in workers) if(child!=null) child.Dispose(); }
            } } catch(Exception) { return 6; }
        }
    }
}
