/*
 * Installs, updates and removes a desktop application under Program Files from a zip archive
 * embedded in the executable as the resource "payload". Main picks the mode from the command line
 * or a small menu, relaunches itself elevated when needed, and sends each install or removal
 * through RunOperation, which holds a machine-wide mutex. Installing extracts the archive into a
 * staging folder, then InstallPayload moves each file into place through FileChanges, a journal
 * that keeps backups so that a later failure, including one during shortcut creation, restores the
 * earlier files. When the running executable is the installed Setup.exe, it first copies itself to
 * a temporary name and lets that copy do the work after the original exits.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

/// <summary>
/// Разворачивает и удаляет Rocket на Windows.
/// </summary>
internal static class Setup
{
    private static readonly string Version = typeof(Setup).Assembly.GetName().Version.ToString(3);
    private static readonly string ProgramFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
    private static readonly string InstallDirectory = Path.Combine(ProgramFiles, "YouTube Rocket Desktop");
    private static readonly string InstalledSetup = Path.Combine(InstallDirectory, "Setup.exe");
    /// <summary>
    /// Both shortcuts go to machine-wide folders; CreateShortcuts writes each one and Remove
    /// deletes each one.
    /// </summary>
    private static readonly string[] Shortcuts =
    {
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), "YouTube Rocket Desktop.lnk"),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), "YouTube Pro.lnk"),
    };
    /// <summary>
    /// The driver file is handled apart from the rest: it is replaced first and only when its bytes
    /// differ, and RemovePayload tolerates a locked copy.
    /// </summary>
    private const string Driver = "WinDivert64.sys";
    private const string SetupName = "Setup.exe";
    private const string Product = "YouTube Rocket Desktop";
    private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\YouTubeRocketDesktop";

    /// <summary>
    /// It is called with a null destination and flag 4 whenever a file or folder cannot be removed
    /// right away.
    /// </summary>
    [DllImport("kernel32", CharSet = CharSet.Unicode)]
    private static extern bool MoveFileEx(string from, string to, int flags);

    /// <summary>
    /// Walks from path up to the root and throws if any existing level is a reparse point, so no
    /// later step writes through a junction or symbolic link; levels that do not exist yet are
    /// skipped.
    /// </summary>
    private static void CheckDirectory(string path)
    {
        for (DirectoryInfo d = new DirectoryInfo(path); d != null; d = d.Parent)
        {
            if (d.Exists && ((d.Attributes & FileAttributes.ReparsePoint) != 0)) throw new IOException("Каталог перенаправлен: " + d.FullName);
        }
    }

    /// <summary>
    /// A missing file or missing parent folder passes silently, but a path that exists as a
    /// directory or reparse point is refused, because Apply, Replace and Delete expect a plain file
    /// there.
    /// </summary>
    private static void CheckFile(string path)
    {
        try
        {
            FileAttributes attributes = File.GetAttributes(path);
            if ((attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
                throw new IOException("Установщик не может заменить этот файл: " + path);
        }
        catch (FileNotFoundException) { }
        catch (DirectoryNotFoundException) { }
    }

    /// <summary>
    /// Reading MainModule fails for processes this one cannot inspect or that have already exited;
    /// either failure counts as not ours. In directory mode a separator is appended, so a sibling
    /// folder whose name merely starts with the install folder name does not match.
    /// </summary>
    private static bool IsOwnProcess(Process process, string path, bool matchDirectory)
    {
        try
        {
            string processPath = process.MainModule.FileName;
            return matchDirectory
                ? processPath.StartsWith(path + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                : string.Equals(processPath, path, StringComparison.OrdinalIgnoreCase);
        }
        catch (Win32Exception) { return false; }
        catch (InvalidOperationException) { return false; }
    }

    /// <summary>
    /// Only processes with these names that run from inside the install folder count. With the
    /// default zero wait, any such process fails the operation at once; otherwise each one gets up
    /// to waitMilliseconds to exit before the same error is raised.
    /// </summary>
    private static void EnsureClosed(int waitMilliseconds = 0)
    {
        foreach (string name in new[] { "Rocket", "RocketEngine", "winws" })
            foreach (Process p in Process.GetProcessesByName(name))
                using (p)
                {
                    if (!IsOwnProcess(p, InstallDirectory, true)) continue;
                    if (waitMilliseconds == 0 || !p.WaitForExit(waitMilliseconds))
                        throw new IOException("Завершите YouTube Rocket через пункт «Выход» в трее и повторите операцию.");
                }
    }

    /// <summary>
    /// The caller owns the returned archive and must dispose it; the archive reads the embedded
    /// resource stream directly.
    /// </summary>
    private static ZipArchive Payload()
    {
        return new ZipArchive(Assembly.GetExecutingAssembly().GetManifestResourceStream("payload"), ZipArchiveMode.Read);
    }

    /// <summary>
    /// Only flat, top-level entries are allowed. For "bin/a.dll" the Name is "a.dll" but FullName
    /// differs, so it throws, and directory entries fail because their Name is empty. This keeps
    /// Path.Combine with a folder inside that folder.
    /// </summary>
    private static string PayloadName(ZipArchiveEntry entry)
    {
        if (string.IsNullOrEmpty(entry.Name) || entry.Name != entry.FullName || entry.Name == "." || entry.Name == ".." ||
            entry.Name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            throw new IOException("В пакете найдено недопустимое имя файла.");
        return entry.Name;
    }

    /// <summary>
    /// CreateNew makes extraction fail if two entries share a name, rather than letting one
    /// overwrite the other. The running executable is copied in last so that the installed folder
    /// holds Setup.exe for later removal.
    /// </summary>
    private static void Extract(string stage)
    {
        using (ZipArchive archive = Payload()) foreach (ZipArchiveEntry entry in archive.Entries)
        {
            string name = PayloadName(entry);
            using (Stream input = entry.Open()) using (FileStream output = new FileStream(Path.Combine(stage, name), FileMode.CreateNew, FileAccess.Write))
                input.CopyTo(output);
        }
        File.Copy(Application.ExecutablePath, Path.Combine(stage, SetupName));
    }

    /// <summary>
    /// The file is opened with sharing that lets other handles write or delete it, so the installed
    /// driver can be hashed while it is in use.
    /// </summary>
    private static byte[] Hash(string file)
    {
        using (SHA256 sha = SHA256.Create()) using (FileStream stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            return sha.ComputeHash(stream);
    }

    /// <summary>
    /// If deletion fails because the file is locked or access is denied, the path goes to
    /// MoveFileEx with a null destination instead; the result of that call is not checked.
    /// </summary>
    private static void DeleteTemporaryFile(string path)
    {
        try { File.Delete(path); }
        catch (IOException) { MoveFileEx(path, null, 4); }
        catch (UnauthorizedAccessException) { MoveFileEx(path, null, 4); }
    }

    /// <summary>
    /// The sort keys place the driver (0) first, other files (1) next and Rocket.exe (2) last. If
    /// the driver cannot be replaced, nothing else has been touched yet, and Rocket.exe is swapped
    /// only after every other file.
    /// </summary>
    private static void ApplyPayload(string stage, string target, FileChanges changes)
    {
        foreach (string source in Directory.GetFiles(stage).OrderBy(file =>
        {
            string name = Path.GetFileName(file);
            if (name == Driver) return 0;
            if (name == "Rocket.exe") return 2;
            return 1;
        }))
        {
            string name = Path.GetFileName(source);
            string destination = Path.Combine(target, name);
            // An identical driver already on disk is left alone. Only a missing or differing
            // driver is replaced, and a failure there is rethrown with a message that asks for a
            // reboot.
            if (name == Driver)
            {
                CheckFile(destination);
                if (!File.Exists(destination) || !Hash(source).SequenceEqual(Hash(destination)))
                {
                    try { changes.Apply(source, destination); }
                    catch (IOException e) { throw new IOException("Windows удерживает файл сетевого драйвера. Перезагрузите компьютер и повторите обновление.", e); }
                    catch (UnauthorizedAccessException e) { throw new IOException("Не удалось заменить сетевой драйвер. Перезагрузите компьютер и повторите обновление.", e); }
                }
            }
            else changes.Apply(source, destination);
        }
    }

    /// <summary>
    /// publish runs inside the try, so a failure in the caller's follow-up steps also rolls back
    /// the files. Commit deletes the backups only after both ApplyPayload and publish succeed. On
    /// failure, a target folder created here is removed again if the rollback left it empty.
    /// </summary>
    internal static void InstallPayload(string stage, string target, Action<FileChanges> publish)
    {
        CheckDirectory(target);
        // existed is captured before CreateDirectory, so the rollback deletes only a folder that
        // this call made.
        bool existed = Directory.Exists(target);
        Directory.CreateDirectory(target);
        FileChanges changes = new FileChanges();
        try
        {
            ApplyPayload(stage, target, changes);
            publish(changes);
        }
        catch
        {
            changes.RollBack();
            if (!existed && Directory.GetFileSystemEntries(target).Length == 0) Directory.Delete(target);
            throw;
        }
        changes.Commit();
    }

    /// <summary>
    /// Each shortcut is saved under a random temporary name in its own destination folder and then
    /// moved over the real path through changes, so an existing shortcut is backed up and restored
    /// on rollback. After a successful Apply the temporary file has already moved away, so the
    /// finally block only cleans up after a failed Save or Apply.
    /// </summary>
    private static void CreateShortcuts(FileChanges changes)
    {
        dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
        foreach (string path in Shortcuts)
        {
            CheckDirectory(Path.GetDirectoryName(path));
            string temporaryPath = Path.Combine(Path.GetDirectoryName(path), "YTR-" + Guid.NewGuid().ToString("N") + ".lnk");
            try
            {
                dynamic shortcut = shell.CreateShortcut(temporaryPath);
                shortcut.TargetPath = Path.Combine(InstallDirectory, "Rocket.exe");
                shortcut.WorkingDirectory = InstallDirectory;
                shortcut.IconLocation = Path.Combine(InstallDirectory, "Rocket.exe") + ",0";
                shortcut.Save();
                changes.Apply(temporaryPath, path);
            }
            finally { DeleteTemporaryFile(temporaryPath); }
        }
    }

    /// <summary>
    /// Writes the uninstall entry. UninstallString points at the installed Setup.exe with /remove,
    /// which Main treats as a removal request, and InstalledVersion later reads DisplayVersion
    /// back.
    /// </summary>
    private static void RegisterInstallation()
    {
        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(UninstallKey))
        {
            key.SetValue("DisplayName", Product);
            key.SetValue("Publisher", "YouTube Rocket");
            key.SetValue("DisplayIcon", Path.Combine(InstallDirectory, "Rocket.exe"));
            key.SetValue("UninstallString", "\"" + InstalledSetup + "\" /remove");
            key.SetValue("DisplayVersion", Version);
        }
    }

    /// <summary>
    /// Running processes are checked only after extraction succeeds, and an update gives each one
    /// four seconds to exit.
    /// </summary>
    private static void Install(bool fromUpdate)
    {
        CheckDirectory(ProgramFiles);
        string stage = Path.Combine(ProgramFiles, "YTR-stage-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(stage);
        try
        {
            Extract(stage);
            EnsureClosed(fromUpdate ? 4000 : 0);
            InstallPayload(stage, InstallDirectory, changes =>
            {
                CreateShortcuts(changes);
                RegisterInstallation();
            });
        }
        finally
        {
            // Apply moves files out of the stage, so only files that were not installed remain
            // here. If any of them cannot be deleted now, the folder stays non-empty and is handed
            // to MoveFileEx instead of being deleted.
            foreach (string file in Directory.GetFiles(stage)) DeleteTemporaryFile(file);
            if (Directory.GetFileSystemEntries(stage).Length == 0) Directory.Delete(stage);
            else MoveFileEx(stage, null, 4);
        }
    }

    /// <summary>
    /// Deletes only the listed names, so files the archive does not know about stay and keep the
    /// folder from being removed. It returns true when only the driver could not be deleted; a
    /// locked or denied delete of any other file is rethrown. A missing target returns false and
    /// changes nothing.
    /// </summary>
    internal static bool RemovePayload(string target, IEnumerable<string> names)
    {
        CheckDirectory(target);
        if (!Directory.Exists(target)) return false;

        bool driverBusy = false;
        // Names that differ only in case refer to the same file on Windows, so each one is visited
        // once.
        foreach (string name in names.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            string path = Path.Combine(target, name);
            CheckFile(path);
            try { File.Delete(path); }
            catch (IOException)
            {
                if (name != Driver) throw;
                driverBusy = true;
            }
            catch (UnauthorizedAccessException)
            {
                if (name != Driver) throw;
                driverBusy = true;
            }
        }
        if (Directory.GetFileSystemEntries(target).Length == 0) Directory.Delete(target);
        return driverBusy;
    }

    /// <summary>
    /// The managed set is every archive entry name plus Setup.exe, which are the same files that
    /// Install places in the folder. EnsureClosed is given no wait, so a running app fails the
    /// removal immediately.
    /// </summary>
    private static bool Remove()
    {
        EnsureClosed();
        bool driverBusy;

        using (ZipArchive archive = Payload())
        {
            IEnumerable<string> managed = archive.Entries.Select(PayloadName).Concat(new[] { SetupName });
            driverBusy = RemovePayload(InstallDirectory, managed);
            foreach (string shortcut in Shortcuts)
            {
                CheckDirectory(Path.GetDirectoryName(shortcut));
                CheckFile(shortcut);
                // File.Delete does not throw for a missing file, so a shortcut that is already
                // gone is not an error.
                File.Delete(shortcut);
            }
            // The false arguments make a missing key or value not an error; the current user's Run
            // value named after Product is cleared too.
            Registry.LocalMachine.DeleteSubKeyTree(UninstallKey, false);
            using (RegistryKey run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true)) if (run != null) run.DeleteValue(Product, false);
        }
        return driverBusy;
    }

    private static string InstalledVersion()
    {
        // Returns null when the uninstall key is missing or when DisplayVersion is not a string.
        using (RegistryKey key = Registry.LocalMachine.OpenSubKey(UninstallKey)) return key == null ? null : key.GetValue("DisplayVersion") as string;
    }

    private static DialogResult Menu()
    {
        bool appPresent = File.Exists(Path.Combine(InstallDirectory, "Rocket.exe"));
        string installed = InstalledVersion();
        using (Form form = CreateMenu(installed, appPresent, Directory.Exists(InstallDirectory))) return form.ShowDialog();
    }

    /// <summary>
    /// present is true if any trace of an install exists. With nothing found, the primary button
    /// reads "Установить" and there is no remove button. A folder or registry entry without
    /// Rocket.exe gives "Восстановить". Rocket.exe with installed equal to Version, such as both
    /// "1.4.2", gives "Переустановить". Any other installed value, null included, gives "Обновить".
    /// </summary>
    internal static Form CreateMenu(string installed, bool appPresent, bool directoryPresent)
    {
        bool present = appPresent || directoryPresent || installed != null;
        string description = appPresent
            ? "Установленная версия: " + (installed ?? "неизвестна") + ". Вы можете обновить или удалить приложение."
            : present
                ? "Остались файлы предыдущей установки. Установщик может восстановить Rocket или удалить эти файлы."
                : "Установите Rocket для Windows. После установки на рабочем столе появится ярлык «YouTube Pro».";
        string primaryText = !present ? "Установить" : !appPresent ? "Восстановить" : installed == Version ? "Переустановить" : "Обновить";
        Form form = new Form
        {
            Text = Product,
            ClientSize = new Size(508, 194),
            StartPosition = FormStartPosition.CenterScreen,
            BackColor = Color.FromArgb(12, 12, 16),
            ForeColor = Color.WhiteSmoke,
            Font = new Font("Segoe UI", 10f),
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            AutoScaleMode = AutoScaleMode.Dpi,
        };
        form.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        form.Controls.Add(new Label { Text = "YouTube Rocket " + Version, Font = new Font("Segoe UI", 19f, FontStyle.Bold), Location = new Point(22, 16), Size = new Size(464, 42) });
        form.Controls.Add(new Label { Text = description, ForeColor = Color.FromArgb(205, 198, 207), Location = new Point(24, 65), Size = new Size(460, 54) });
        Button primary = MenuButton(primaryText, 24, DialogResult.Yes);
        primary.BackColor = Color.FromArgb(219, 33, 48);
        form.Controls.Add(primary);
        if (present) form.Controls.Add(MenuButton("Удалить", 183, DialogResult.No));
        Button cancel = MenuButton("Отмена", 343, DialogResult.Cancel);
        form.Controls.Add(cancel);
        form.AcceptButton = primary;
        form.CancelButton = cancel;
        return form;
    }

    /// <summary>
    /// All buttons share row 132 and differ only in x, so the three slots are at 24, 183 and 343;
    /// Yes means install, No means remove and Cancel means quit.
    /// </summary>
    private static Button MenuButton(string label, int x, DialogResult result)
    {
        Button button = new Button
        {
            Text = label,
            DialogResult = result,
            Location = new Point(x, 132),
            Size = new Size(141, 39),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(40, 38, 47),
            ForeColor = Color.WhiteSmoke
        };
        button.FlatAppearance.BorderSize = 0;
        return button;
    }

    private static bool IsAdministrator()
    {
        return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>
    /// The mutex name is global, so a second installer in any session fails at once instead of
    /// waiting, and an abandoned mutex from a crashed run counts as acquired. The mutex is released
    /// before the app is launched or the result message is shown.
    /// </summary>
    private static int RunOperation(bool remove, bool fromUpdate = false)
    {
        using (Mutex mutex = new Mutex(false, @"Global\YouTubeRocketDesktopSetup"))
        {
            bool locked;
            try { locked = mutex.WaitOne(0); }
            catch (AbandonedMutexException) { locked = true; }
            if (!locked) throw new IOException("Другая копия установщика уже выполняет операцию.");
            bool driverBusy = false;
            try
            {
                if (remove) driverBusy = Remove();
                else Install(fromUpdate);
            }
            finally { mutex.ReleaseMutex(); }

            // After an install or update, Rocket.exe is started through explorer.exe with its path
            // as the argument. A Win32Exception from that start only produces a hint to use the
            // desktop shortcut, and 0 is still returned.
            if (!remove)
            {
                try
                {
                    string explorer = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe");
                    ProcessStartInfo start = new ProcessStartInfo(explorer, "\"" + Path.Combine(InstallDirectory, "Rocket.exe") + "\"");
                    start.UseShellExecute = false;
                    using (Process.Start(start)) { }
                }
                catch (Win32Exception) { MessageBox.Show("Установка завершена. Откройте YouTube Pro с рабочего стола.", Product); }
                return 0;
            }
            MessageBox.Show(driverBusy
                ? "Rocket удалён. Windows пока использует файл драйвера. Его можно использовать при повторной установке."
                : "Rocket удалён.", Product, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return 0;
        }
    }

    /// <summary>
    /// Used when the running executable is the installed Setup.exe, which removal deletes and
    /// install replaces. It copies itself under Program Files with a random name matching the
    /// pattern that FinishStandaloneCopy checks, starts the copy with its own process id, and
    /// returns 0 without waiting.
    /// </summary>
    private static int RunStandaloneCopy(bool remove)
    {
        CheckDirectory(ProgramFiles);
        string temporary = Path.Combine(ProgramFiles, "YTR-setup-" + Guid.NewGuid().ToString("N") + ".exe");
        File.Copy(Application.ExecutablePath, temporary);
        Process current = Process.GetCurrentProcess();
        try { using (Process.Start(new ProcessStartInfo(temporary, (remove ? "/finish-remove" : "/finish-install") + " " + current.Id) { UseShellExecute = false })) { } }
        finally { current.Dispose(); }
        return 0;
    }

    /// <summary>
    /// Returns 2 unless the process is elevated, has a numeric id, and runs from Program Files
    /// under the YTR-setup-&lt;32 hex&gt;.exe name. The parent gets ten seconds to exit if it is
    /// the installed Setup.exe and any other copy of it gets four; an ArgumentException means the
    /// parent is already gone. The copy hands its own file to MoveFileEx in every outcome.
    /// </summary>
    private static int FinishStandaloneCopy(string[] args)
    {
        int parentProcess;
        string staging = Application.ExecutablePath;
        if (!IsAdministrator() || !int.TryParse(args[1], out parentProcess) ||
            !string.Equals(Path.GetDirectoryName(staging), ProgramFiles, StringComparison.OrdinalIgnoreCase) ||
            !Regex.IsMatch(Path.GetFileName(staging), @"^YTR-setup-[a-f0-9]{32}\.exe$")) return 2;
        try
        {
            try
            {
                using (Process parent = Process.GetProcessById(parentProcess))
                    if (IsOwnProcess(parent, InstalledSetup, false) && !parent.WaitForExit(10000))
                        throw new IOException("Закройте предыдущий установщик Rocket и повторите операцию.");
            }
            catch (ArgumentException) { }
            foreach (Process other in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(InstalledSetup)))
                using (other)
                    if (IsOwnProcess(other, InstalledSetup, false) && !other.WaitForExit(4000))
                        throw new IOException("Закройте предыдущий установщик Rocket и повторите операцию.");
            return RunOperation(args[0] == "/finish-remove");
        }
        finally { MoveFileEx(staging, null, 4); }
    }

    /// <summary>
    /// Takes the id of the running app. It returns 2 if not elevated, if the id is not positive, or
    /// if the process is still alive and is not Rocket.exe from the install folder. Otherwise it
    /// waits up to a minute for the app to exit, then installs in update mode; an id that no longer
    /// exists raises ArgumentException and goes straight to the install.
    /// </summary>
    private static int RunUpdate(string pidArgument)
    {
        int pid;
        if (!IsAdministrator() || !int.TryParse(pidArgument, out pid) || pid <= 0) return 2;
        try
        {
            using (Process app = Process.GetProcessById(pid))
            {
                if (!IsOwnProcess(app, Path.Combine(InstallDirectory, "Rocket.exe"), false) && !app.HasExited) return 2;
                if (!app.WaitForExit(60000)) throw new IOException("Rocket не завершился. Откройте приложение и повторите обновление.");
            }
        }
        catch (ArgumentException) { }
        return RunOperation(false, true);
    }

    /// <summary>
    /// Exit codes are 0 for success or a cancelled choice, 1 for a failure, and 2 for arguments
    /// rejected by the finish and update modes. /verify checks every entry name and decompresses
    /// every entry without showing any UI, and its failures return 1 silently.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        bool verify = args.Length == 1 && args[0] == "/verify";
        try
        {
            if (!Environment.Is64BitOperatingSystem) throw new IOException("Нужна 64-разрядная Windows.");
            if (verify)
            {
                using (ZipArchive archive = Payload()) foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    PayloadName(entry);
                    using (Stream stream = entry.Open()) stream.CopyTo(Stream.Null);
                }
                return 0;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // These modes skip both the menu and the removal confirmation.
            if (args.Length == 2 && (args[0] == "/finish-install" || args[0] == "/finish-remove"))
                return FinishStandaloneCopy(args);
            if (args.Length == 2 && args[0] == "/update")
                return RunUpdate(args[1]);

            bool alreadyAdmin = IsAdministrator();
            // /approved is honoured only when the process is already elevated. The non-elevated
            // instance passes it after the user has chosen, so the elevated child does not ask
            // again.
            bool elevatedRequest = alreadyAdmin && args.Length == 2 && args[1] == "/approved" && (args[0] == "/install" || args[0] == "/remove");
            bool remove = args.Length > 0 && args[0] == "/remove";
            // A plain /remove, as sent by UninstallString, skips the menu but still asks for
            // confirmation.
            if (!elevatedRequest)
            {
                if (!remove)
                {
                    DialogResult result = Menu();
                    if (result != DialogResult.Yes && result != DialogResult.No) return 0;
                    remove = result == DialogResult.No;
                }
                if (remove && MessageBox.Show("Удалить YouTube Rocket Desktop?", Product, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return 0;
            }
            // The runas verb requests elevation; this instance waits for the child and returns the
            // child's exit code.
            if (!alreadyAdmin)
            {
                ProcessStartInfo elevated = new ProcessStartInfo(Application.ExecutablePath, remove ? "/remove /approved" : "/install /approved") { UseShellExecute = true, Verb = "runas" };
                using (Process child = Process.Start(elevated)) { child.WaitForExit(); return child.ExitCode; }
            }
            // The installed Setup.exe does not operate on its own folder and passes the work to a
            // temporary copy instead.
            if (string.Equals(Application.ExecutablePath, InstalledSetup, StringComparison.OrdinalIgnoreCase))
                return RunStandaloneCopy(remove);

            return RunOperation(remove);
        }
        catch (Exception e)
        {
            // A Win32Exception with native error code 1223 returns 0 without a message. Any other
            // failure is shown in a message box unless verifying, and returns 1.
            if (e is Win32Exception && ((Win32Exception)e).NativeErrorCode == 1223) return 0;
            if (!verify) MessageBox.Show(e.Message, Product, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }

    /// <summary>
    /// A journal of the file placements made by Apply, kept in order so that RollBack can undo them
    /// newest first. InstallPayload ends each journal with Commit on success or RollBack on
    /// failure, and until then each replaced file's previous content sits in a .bak file beside it.
    /// </summary>
    internal sealed class FileChanges
    {
        /// <summary>
        /// Backup is null when the path did not exist before, which tells RollBack to delete the
        /// file rather than restore it.
        /// </summary>
        private sealed class Change { internal string Path, Backup; }
        private readonly List<Change> changes = new List<Change>();

        /// <summary>
        /// The source file is consumed, because File.Replace or File.Move leaves it at path. An
        /// existing file's content moves to a uniquely named backup beside it, such as
        /// Rocket.exe.ytr-&lt;32 hex&gt;.bak, with metadata errors ignored. The change is recorded
        /// only after the move succeeds, so a failed Apply leaves nothing to undo for that path.
        /// </summary>
        internal void Apply(string source, string path)
        {
            CheckFile(path);
            string backup = null;
            if (File.Exists(path))
            {
                backup = path + ".ytr-" + Guid.NewGuid().ToString("N") + ".bak";
                File.Replace(source, path, backup, true);
            }
            else File.Move(source, path);
            changes.Add(new Change { Path = path, Backup = backup });
        }

        internal void Commit()
        {
            // A backup that cannot be deleted now is passed on to MoveFileEx through
            // DeleteTemporaryFile.
            foreach (Change change in changes) if (change.Backup != null) DeleteTemporaryFile(change.Backup);
        }

        /// <summary>
        /// Undoes changes from last to first, so a path changed twice ends up with its oldest
        /// content. A failed step does not stop the rest: the first error is kept and rethrown,
        /// wrapped, once every step has been tried.
        /// </summary>
        internal void RollBack()
        {
            Exception failure = null;
            for (int i = changes.Count - 1; i >= 0; i--)
            {
                Change change = changes[i];
                try
                {
                    if (change.Backup == null) File.Delete(change.Path);
                    else File.Replace(change.Backup, change.Path, null, true);
                }
                catch (IOException e) { failure = failure ?? e; }
                catch (UnauthorizedAccessException e) { failure = failure ?? e; }
            }
            if (failure != null) throw new IOException("Не удалось полностью восстановить файлы. Запустите установщик ещё раз.", failure);
        }
    }
}
