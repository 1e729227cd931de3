/*
 * Puts a tray icon and menu on top of a connection that Start builds in eight numbered stages and
 * Stop tears down. Connect and Disconnect set the wanted flag on the calling thread and queue
 * Start or Stop on a task chain, so network-bound steps run on pool threads one after another. A
 * one-second WinForms timer queues Watch while connected and the chain is idle, shows any balloon
 * left by Say and redraws the status line from the volatile fields that queued steps write. The
 * session objects (engine process, stop event, shared map, Direct, PAC URL) are created by Start
 * and disposed and nulled by Stop. Main runs a form-less message loop until Leave calls
 * ExitThread.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Rocket
{
    /// <summary>
    /// The tray app. It joins Meter, RocketEngine.exe, NetworkCalibrator, Direct and
    /// BrowserSettings into one connection. Work that waits on the network runs off the UI thread,
    /// one step after another; the UI thread only reads its results once a second.
    /// </summary>
    internal sealed class Tray : IDisposable
    {
        const string Product = "YouTube Rocket Desktop";
        /// <summary>
        /// The running assembly's version, which CheckUpdate hands to UpdateClient.Check.
        /// </summary>
        static readonly Version AppVersion = typeof(Tray).Assembly.GetName().Version;
        readonly string home;
        readonly Meter meter;
        readonly NotifyIcon icon = new NotifyIcon { Text = Product };
        readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 1000 };
        /// <summary>
        /// State is disabled because it only displays Status(); ShowState rewrites State and Toggle
        /// on every tick, while the other items change only in Refresh.
        /// </summary>
        internal readonly ToolStripMenuItem State = new ToolStripMenuItem { Enabled = false }, Toggle = new ToolStripMenuItem(),
            Account = new ToolStripMenuItem(), Devices = new ToolStripMenuItem("Устройства…"), Diagnostics = new ToolStripMenuItem("Отправлять диагностику"),
            Startup = new ToolStripMenuItem("Запускать вместе с Windows"), Update = new ToolStripMenuItem("Проверить обновления"), Exit = new ToolStripMenuItem("Выход");
        /// <summary>
        /// Shows an answer to something the user asked for.
        /// </summary>
        internal Func<string, MessageBoxButtons, DialogResult> Ask = (text, buttons) => MessageBox.Show(text, Product, buttons);
        /// <summary>
        /// Tail of the step chain built by Queue; it starts as a finished task so the first queued
        /// step runs at once. Queue replaces it under the lock, while Tick reads IsCompleted
        /// without it.
        /// </summary>
        Task work = Task.FromResult(0);
        /// <summary>
        /// Written by pool-thread steps and read by the timer and menu handlers on the UI thread.
        /// wanted is the user's intent and is set before any step runs; connected turns true only
        /// as Start's last step and false first thing in Stop.
        /// </summary>
        volatile bool wanted, connected;
        /// <summary>
        /// While progress is non-null it replaces the whole status line; notice is appended after
        /// the allowance until the next Start or a successful periodic sync clears it.
        /// </summary>
        volatile string progress, notice;
        /// <summary>
        /// Handed from Say, which may run on a pool thread, to Tick, which takes it with
        /// Interlocked.Exchange so each text becomes exactly one balloon.
        /// </summary>
        string balloon;
        /// <summary>
        /// Created stage by stage in Start and disposed and nulled in Stop; each is null-checked
        /// there, so Stop can undo a Start that failed at any stage.
        /// </summary>
        Direct direct;
        Process engine;
        EventWaitHandle stop;
        MemoryMappedFile map;
        MemoryMappedViewAccessor view;
        string pac;
        /// <summary>
        /// Next periodic sync time in MediaHealth.Now units; Start and Watch set it 300000 ahead,
        /// which the comment in Watch calls 5 minutes.
        /// </summary>
        long nextSync;

        [STAThread]
        static void Main(string[] args)
        {
            // A first argument "/watch" hands the process to BrowserSettings.Watch and returns
            // before any UI or Meter is set up.
            if (args.Length > 0 && args[0] == "/watch") { BrowserSettings.Watch(args); return; }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            string home = BrowserSettings.Folder;
            Meter meter;
            // Only InvalidDataException from Meter is turned into an error box and a quiet exit;
            // other exceptions are not caught here.
            try { meter = new Meter(home); }
            catch (InvalidDataException e) { MessageBox.Show(e.Message, Product, MessageBoxButtons.OK, MessageBoxIcon.Error); return; }
            using (Tray tray = new Tray(home, meter))
            {
                // Connect only queues Start and returns, so the message loop starts at once; Run
                // returns when Leave calls ExitThread, after which using disposes the tray.
                tray.Connect();
                Application.Run();
            }
        }

        internal Tray(string home, Meter meter)
        {
            this.home = home;
            this.meter = meter;
            ContextMenuStrip menu = new ContextMenuStrip();
            menu.Items.AddRange(new ToolStripItem[] { State, Toggle, new ToolStripSeparator(), Account, Devices, Diagnostics, Startup, Update, new ToolStripSeparator(), Exit });
            menu.Opening += (s, e) => Refresh();
            // Toggle follows wanted, not connected, so a click while Start is still calibrating
            // queues a Disconnect, and the calibrator sees wanted turn false.
            Toggle.Click += (s, e) => { if (wanted) Disconnect("manual"); else Connect(); };
            // With no login it shows the login dialog (Cancel gives null, which LogIn ignores);
            // otherwise it logs out. Errors from either surface through Answer.
            Account.Click += (s, e) => Answer(() => string.IsNullOrEmpty(meter.Login) ? LogIn(AskLogin()) : LogOut());
            Devices.Click += (s, e) => Ask(DeviceList(), MessageBoxButtons.OK);
            Diagnostics.Click += (s, e) => meter.SetDiagnostics(!meter.Diagnostics);
            Startup.Click += (s, e) => SetStartup(!StartsWithWindows);
            Update.Click += (s, e) => Answer(CheckUpdate);
            Exit.Click += (s, e) => Leave("app_exit");
            icon.ContextMenuStrip = menu;
            icon.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            icon.Visible = true;
            timer.Tick += (s, e) => Tick();
            timer.Start();
            SystemEvents.SessionEnding += SessionEnding;
            Refresh();
        }

        /// <summary>
        /// Blocks the event thread until the queued Stop and every step queued before it have run,
        /// so browser settings are recovered before the handler returns.
        /// </summary>
        void SessionEnding(object sender, SessionEndingEventArgs e) { Disconnect("windows_exit").Wait(); }

        /// <summary>
        /// Chains step after the current tail on the thread pool. The continuation runs whatever
        /// the previous task's outcome, so a step that throws doesn't block later ones; its
        /// exception lands only in the task returned here. The lock keeps two callers from chaining
        /// onto the same tail, which would let their steps run side by side.
        /// </summary>
        Task<T> Queue<T>(Func<T> step)
        {
            lock (timer)
            {
                Task<T> next = work.ContinueWith(_ => step(), TaskScheduler.Default);
                work = next;
                return next;
            }
        }

        /// <summary>
        /// wanted is set on the caller's thread so the menu shows the new intent at once; Start
        /// checks it again when its turn comes.
        /// </summary>
        internal Task Connect() { wanted = true; return Queue(() => { Start(); return 0; }); }

        /// <summary>
        /// Clearing wanted before the step runs lets an earlier Start, still calibrating, see the
        /// change and give up; its catch then records no failure.
        /// </summary>
        internal Task Disconnect(string reason) { wanted = false; return Queue(() => { Stop(reason); return 0; }); }

        /// <summary>
        /// A failed step records its number as the stop stage and undoes what was started.
        /// </summary>
        void Start()
        {
            // A Connect queued twice, or one overtaken by a Disconnect, ends here.
            if (connected || !wanted) return;
            int stage = 1;
            try
            {
                progress = "Подключение…";
                notice = null;
                // Syncs only when the meter has no usable state yet; a sync that throws fails the
                // start at stage 1.
                if (!meter.Ready) meter.Sync(null, false);
                // Message precedence: blocked device, then free limit, then service unavailable.
                if (!meter.Ready) throw new InvalidOperationException(meter.DeviceBlocked ? "Это устройство заблокировано." :
                    meter.FreeLimitReached ? "Бесплатные 10 ГБ в этом месяце израсходованы." : "Сервис Rocket сейчас недоступен.");
                stage = 2;
                // Waiting synchronously only blocks the pool thread running this step; a non-null
                // result is the message shown to the user.
                string conflict = NetworkDiagnostics.FindVpnConflict().GetAwaiter().GetResult();
                if (conflict != null) throw new InvalidOperationException(conflict);
                stage = 3;
                BrowserSettings.CheckAvailability();
                stage = 4;
                string catalogFile = Path.Combine(home, "strategies.json");
                StrategyRelease.Refresh(catalogFile);
                // A null catalog reports catalog version 1 and gives the engine an empty envelope.
                StrategyRelease catalog = StrategyRelease.Load(catalogFile);
                meter.CatalogVersion = catalog == null ? 1 : catalog.revision;
                stage = 5;
                // The random session id goes into both kernel object names and onto the engine's
                // command line with this process id, so the engine opens this run's event and map.
                string session = Guid.NewGuid().ToString("N");
                stop = new EventWaitHandle(false, EventResetMode.ManualReset, @"Local\YTRstop" + session);
                // Layout shared with RocketEngine.exe and NetworkCalibrator: offset 0 holds the
                // calibrator's request, 4 the engine's echo of it, 8 the engine's mask, 12 the
                // envelope length and 16 onward the envelope, up to StrategyRelease.Limit bytes.
                map = MemoryMappedFile.CreateNew(@"Local\YTRcal" + session, 16 + StrategyRelease.Limit);
                view = map.CreateViewAccessor();
                byte[] envelope = catalog == null ? new byte[0] : catalog.Envelope;
                view.Write(12, envelope.Length);
                view.WriteArray(16, envelope, 0, envelope.Length);
                // The runas verb asks for elevation and needs UseShellExecute; if elevation is
                // refused Process.Start throws and the catch records stage 5.
                using (Process self = Process.GetCurrentProcess())
                    engine = Process.Start(new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RocketEngine.exe"), self.Id + " " + session) { UseShellExecute = true, Verb = "runas" });
                meter.AttachEngineStop(stop);
                stage = 6;
                direct = new Direct(meter);
                direct.Diagnostic = line => ConnectionHistory.Log(home, line);
                // A missing registry key or value gives FromSaved null.
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(Meter.RegistrationPath))
                    direct.SelectProfile(ProfilePorts.FromSaved(key == null ? null : key.GetValue("Profile") as string));
                stage = 7;
                string network = ConnectionHistory.NetworkFile(home);
                int cached = NetworkCalibrator.Cached(network);
                // Zero means no strategy set is saved for this network, so one more sync asks the
                // service for a cohort hint before calibrating.
                if (cached == 0)
                {
                    meter.AskForCohort = true;
                    meter.Sync(null, false);
                }
                // The last argument is how the calibrator notices a Disconnect during its long
                // waits.
                NetworkCalibrator calibrator = new NetworkCalibrator(view, text => progress = text, line => ConnectionHistory.Log(home, line), () => wanted);
                int[] ids = calibrator.Select(cached, meter.CohortHint).GetAwaiter().GetResult();
                calibrator.Configure(ids, true).GetAwaiter().GetResult();
                // The chosen ids are saved only when the calibrator confirmed them and the network
                // file is known.
                if (calibrator.Confirmed && network != null) File.WriteAllText(network, StrategyCatalog.Pack(ids).ToString());
                if (calibrator.Measurements != null) meter.ReportCalibration(calibrator.Measurements);
                meter.BeginDiagnostics();
                stage = 8;
                direct.AutoRecovery = true;
                BrowserSettings.Enable(direct.PacURL);
                // pac is stored only after Enable returns, so Stop recovers browser settings only
                // when they were changed.
                pac = direct.PacURL;
                nextSync = MediaHealth.Now + 300000;
                // Set last so Watch and Flow never see a half-built session.
                connected = true;
            }
            catch (Exception e)
            {
                // No reason is passed because a failure is recorded below with its stage instead
                // of as an ordinary stop.
                Stop(null);
                // A stop that the user asked for is recorded by Disconnect, not as a failure.
                if (wanted)
                {
                    meter.RecordStop("failed", error: e.HResult, stage: stage);
                    Say(e.Message);
                }
                // Cleared in both cases so the toggle offers Connect again.
                wanted = false;
            }
            finally { progress = null; }
        }

        void Stop(string reason)
        {
            // Cleared first so Tick stops queuing Watch while teardown runs.
            connected = false;
            // Setting the named event is how the engine is told to quit; it gets up to 3 s, after
            // which only the handle is released.
            if (stop != null) stop.Set();
            if (engine != null)
            {
                engine.WaitForExit(3000);
                engine.Dispose();
                engine = null;
            }
            if (pac != null) BrowserSettings.Recover(pac);
            pac = null;
            if (direct != null) direct.Dispose();
            direct = null;
            // Detached before the event is disposed below.
            meter.AttachEngineStop(null);
            // A null reason leaves recording to the caller, which records failures and engine
            // exits with their own details.
            if (reason != null) meter.RecordStop(reason);
            if (view != null) view.Dispose();
            if (map != null) map.Dispose();
            if (stop != null) stop.Dispose();
            // Nulling makes a repeated Stop skip these and lets the next Start build fresh ones.
            view = null;
            map = null;
            stop = null;
        }

        /// <summary>
        /// Runs once a second while connected: the engine, the periodic sync and the route.
        /// </summary>
        void Watch()
        {
            if (!connected) return;
            // engine is non-null here because connected turns true only after stage 5 started it.
            if (engine.HasExited)
            {
                int code = engine.ExitCode;
                // Recorded with the exit code, so Stop gets no reason.
                meter.RecordStop("engine", engine: code);
                Stop(null);
                wanted = false;
                Say(EngineExit(code));
                return;
            }
            long now = MediaHealth.Now;
            if (now >= nextSync)
            {
                nextSync = now + 300000;
                // A free ticket lives at most 600 s, so a sync every 5 minutes keeps it fresh. A
                // failed sync only shows in the status line.
                try { meter.Sync(null, true); notice = null; }
                catch (Exception e) { notice = "нет связи с сервисом: " + e.Message; }
                // Checked even when the sync threw, using whatever state the meter holds.
                if (meter.DeviceBlocked)
                {
                    Stop(null);
                    wanted = false;
                    Say("Это устройство заблокировано. Соединение закрыто.");
                    return;
                }
                if (meter.FreeLimitReached)
                {
                    // Over the free limit the session stays up and only Direct is switched with
                    // SetQuotaBlocked.
                    direct.SetQuotaBlocked(true);
                    Say("Бесплатные 10 ГБ в этом месяце израсходованы.");
                }
                else if (meter.TryMarkFreeUsageWarning()) Say("Израсходовано 8 из 10 ГБ бесплатного трафика.");
            }
            int count;
            // The next profile is selected and saved one-based, so index 0 is stored as "1"; Start
            // passes the saved value to ProfilePorts.FromSaved.
            if (direct.Health.TryFallback(now, out count))
            {
                int next = ProfilePorts.Next(direct.Profile);
                direct.SelectProfile(next, true);
                ConnectionHistory.Log(home, "fallback failures=" + count + " profile=" + (next + 1));
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(Meter.RegistrationPath)) key.SetValue("Profile", (next + 1).ToString());
            }
        }

        static string EngineExit(int code)
        {
            // Codes without a case, say 3, give the generic text with the number in it.
            switch (code)
            {
                case 0: return "Сетевой компонент остановлен.";
                case 2: return "Сетевой компонент отклонил параметры запуска.";
                case 4: return "Сетевой компонент не успел запустить профили.";
                case 5: return "Один из сетевых профилей неожиданно завершился.";
                case 7: return "Файлы сетевого компонента изменены. Переустановите приложение.";
                default: return "Сетевой компонент завершился с ошибкой (код " + code + ").";
            }
        }

        void Say(string text)
        {
            // notice stays in the status line; balloon is shown once by the next Tick.
            notice = text;
            balloon = text;
        }

        void Tick()
        {
            // Watch is queued only when the chain is idle, so a slow Watch or Start never collects
            // a backlog of Watch steps.
            if (connected && work.IsCompleted) Queue(() => { Watch(); return 0; });
            string text = Interlocked.Exchange(ref balloon, null);
            if (text != null) icon.ShowBalloonTip(5000, Product, text, ToolTipIcon.Info);
            ShowState();
        }

        void ShowState()
        {
            State.Text = Status();
            Toggle.Text = wanted ? "Отключить" : "Подключить";
        }

        /// <summary>
        /// The rest of the menu changes only through its own items or a sync, so it is read when
        /// the menu opens.
        /// </summary>
        void Refresh()
        {
            ShowState();
            Account.Text = string.IsNullOrEmpty(meter.Login) ? "Войти…" : "Выйти (" + meter.Login + ")";
            Devices.Visible = meter.Paid;
            Diagnostics.Checked = meter.Diagnostics;
            Startup.Checked = StartsWithWindows;
            Update.Visible = UpdateClient.Configured;
        }

        internal string Status()
        {
            // Read once because a pool thread may change progress between the check and the use.
            string text = progress;
            if (text != null) return text;
            // Precedence is blocked, paid, free limit, then usage in decimal gigabytes, so Used of
            // 2500000000 shows "2.50 из 10 ГБ бесплатно".
            string allowance = meter.DeviceBlocked ? "устройство заблокировано" : meter.Paid ? "подписка: осталось " + meter.PremiumTimeLeft :
                meter.FreeLimitReached ? "бесплатные 10 ГБ израсходованы" : string.Format("{0:0.00} из 10 ГБ бесплатно", meter.Used / 1e9);
            return (connected ? "Подключено" + Flow() : "Отключено") + " · " + allowance + (notice == null ? "" : " · " + notice);
        }

        /// <summary>
        /// Whether video flows on the current route.
        /// </summary>
        string Flow()
        {
            // Copied because Stop may null the field on a pool thread while the UI thread reads
            // it.
            Direct current = direct;
            if (current == null) return "";
            if (current.Health.RecentlyHealthy(MediaHealth.Now)) return ", видео идёт";
            if (current.HasWaitingMedia()) return current.Health.HasProgress ? ", видео прерывается" : ", видео не загружается";
            return "";
        }

        /// <summary>
        /// async void lets it serve as a click handler; exceptions from job are caught here and
        /// shown so they don't escape the handler.
        /// </summary>
        async void Answer(Func<Task> job)
        {
            try { await job(); }
            catch (Exception e) { Ask(e.Message, MessageBoxButtons.OK); }
        }

        static string AskLogin()
        {
            using (Form form = new Form { Text = Product, ClientSize = new Size(320, 112), FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, StartPosition = FormStartPosition.CenterScreen })
            {
                TextBox field = new TextBox { Location = new Point(12, 36), Width = 296 };
                Button ok = new Button { Text = "Войти", DialogResult = DialogResult.OK, Location = new Point(152, 74) };
                Button cancel = new Button { Text = "Отмена", DialogResult = DialogResult.Cancel, Location = new Point(233, 74) };
                form.Controls.AddRange(new Control[] { new Label { Text = "Логин подписки:", Location = new Point(12, 12), AutoSize = true }, field, ok, cancel });
                form.AcceptButton = ok;
                form.CancelButton = cancel;
                // OK returns the text as typed, possibly blank; Cancel or closing returns null.
                return form.ShowDialog() == DialogResult.OK ? field.Text : null;
            }
        }

        internal async Task LogIn(string login)
        {
            if (login == null) return;
            if (login.Trim().Length == 0) { Ask("Введите логин.", MessageBoxButtons.OK); return; }
            // Runs as a queued step so it can't overlap Start or Watch; the status string Sync
            // returns picks the message below, and "active" needs none.
            string status = await Queue(() => meter.Sync(login.Trim(), connected));
            if (status == "active") return;
            Ask(status == "not_found" ? "Подписка с таким логином не найдена." : status == "inactive" ? "Подписка не активна." :
                status == "expired" ? "Срок подписки истёк." : status == "blocked" ? "Это устройство заблокировано." : "Войти не удалось: " + status + ".", MessageBoxButtons.OK);
        }

        /// <summary>
        /// An empty login is how Sync logs out.
        /// </summary>
        internal Task LogOut() { return Queue(() => meter.Sync("", connected)); }

        internal string DeviceList()
        {
            // No device list from the last sync gives an empty list.
            BoundDevice[] devices = meter.BoundDevices ?? new BoundDevice[0];
            return meter.DeviceSlots + Environment.NewLine + string.Concat(devices.Select(d => Environment.NewLine + (d.Kind == "pc" ? "Компьютер: " : "Браузер: ") + d.Name + (d.Id == meter.DeviceId ? " (это устройство)" : "")))
                + Environment.NewLine + Environment.NewLine + (meter.HasFreeDeviceSlot ? "Можно добавить ещё одно устройство." : "Свободных слотов нет.");
        }

        /// <summary>
        /// False when the Run key is missing as well as when the value is.
        /// </summary>
        static bool StartsWithWindows { get { using (RegistryKey key = Registry.CurrentUser.OpenSubKey(StartupOption.RunKey)) return key != null && key.GetValue(StartupOption.Name) != null; } }

        static void SetStartup(bool enabled)
        {
            // The path is quoted so a folder with spaces still runs; deleting a missing value
            // doesn't throw.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(StartupOption.RunKey))
                if (enabled) key.SetValue(StartupOption.Name, "\"" + Application.ExecutablePath + "\"");
                else key.DeleteValue(StartupOption.Name, false);
        }

        /// <summary>
        /// The installer is started while the verified download is still held open, so it cannot
        /// be changed before Setup.exe reads it; Setup then waits for this process to exit.
        /// </summary>
        internal async Task CheckUpdate()
        {
            // The network work runs on the pool while the continuation returns to the UI thread
            // for the dialogs.
            UpdateRelease release = await Task.Run(() => UpdateClient.Check(AppVersion));
            if (release == null) { Ask("Установлена последняя версия.", MessageBoxButtons.OK); return; }
            if (Ask("Доступна версия " + release.version + ". Установить обновление?", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
            // If the elevation prompt is refused, Process.Start throws, the stream closes, Answer
            // shows the error and the app keeps running.
            using (FileStream installer = await Task.Run(() => UpdateClient.Download(release)))
            using (Process self = Process.GetCurrentProcess())
            using (Process.Start(new ProcessStartInfo(installer.Name, "/update " + self.Id) { UseShellExecute = true, Verb = "runas" })) { }
            Leave("app_exit");
        }

        internal void Leave(string reason)
        {
            // Blocks the UI thread until the queue, including any running Start, has drained.
            Disconnect(reason).Wait();
            meter.Flush();
            icon.Visible = false;
            Application.ExitThread();
        }

        public void Dispose()
        {
            // SystemEvents is static, so the handler must be removed or it keeps calling into this
            // instance.
            SystemEvents.SessionEnding -= SessionEnding;
            timer.Dispose();
            icon.Dispose();
        }
    }
}
