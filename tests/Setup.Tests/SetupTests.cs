/*
 * Tests the Setup program: its /verify mode as a separate process, InstallPayload with its
 * rollback, RemovePayload, and the main menu. InstallPayload moves files from a staging folder
 * into a target folder and calls back to publish the changes. Each test works under its own temp
 * root, created in the constructor and deleted with everything in it by Dispose.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class SetupTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own root.
    /// </summary>
    readonly string root = Path.Combine(Path.GetTempPath(), "setup-" + Guid.NewGuid().ToString("N"));

    public SetupTests() { Directory.CreateDirectory(root); }

    public void Dispose() { Directory.Delete(root, true); }

    /// <summary>
    /// Writes each name as a file holding "new &lt;name&gt;" into root/stage. The folder is reused
    /// across calls, so a test can stage again after an install.
    /// </summary>
    string Stage(params string[] names)
    {
        string stage = Path.Combine(root, "stage");
        Directory.CreateDirectory(stage);
        foreach (string name in names) File.WriteAllText(Path.Combine(stage, name), "new " + name);
        return stage;
    }

    [Fact]
    public void VerifyReadsThePayload()
    {
        // Runs the Setup assembly itself with /verify. It must exit with code 0 within 60 seconds.
        using (Process setup = Process.Start(new ProcessStartInfo(typeof(Setup).Assembly.Location, "/verify") { UseShellExecute = false }))
        {
            Assert.True(setup.WaitForExit(60000));
            Assert.Equal(0, setup.ExitCode);
        }
    }

    [Fact]
    public void InstallAppliesDriverFirstAndProgramLast()
    {
        string stage = Stage("WinDivert64.sys", "a.dll", "Rocket.exe"), target = Path.Combine(root, "target");
        // A folder where a.dll belongs stops the run at that file.
        Directory.CreateDirectory(Path.Combine(target, "a.dll"));
        // The folder in a.dll's place makes the install throw IOException.
        Assert.Throws<IOException>(() => Setup.InstallPayload(stage, target, changes => { }));
        // Rocket.exe and a.dll stay staged while WinDivert64.sys has left the stage, so the driver
        // is handled before the other files. Ordinal sorting keeps the check independent of the
        // order GetFiles returns.
        Assert.Equal(new[] { "Rocket.exe", "a.dll" }, Directory.GetFiles(stage).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
        // The driver is not left in the target after the failure, though the target folder
        // remains.
        Assert.False(File.Exists(Path.Combine(target, "WinDivert64.sys")));
        Assert.True(Directory.Exists(target));
    }

    [Fact]
    public void FailedPublishRollsBack()
    {
        string stage = Stage("WinDivert64.sys", "Rocket.exe"), created = Path.Combine(root, "created"), kept = Path.Combine(root, "kept");
        // When the publish callback throws, a target folder the install created is removed.
        Assert.Throws<InvalidOperationException>(() => Setup.InstallPayload(stage, created, changes => { throw new InvalidOperationException(); }));
        Assert.False(Directory.Exists(created));

        Directory.CreateDirectory(kept);
        File.WriteAllText(Path.Combine(kept, "Rocket.exe"), "old");
        stage = Stage("WinDivert64.sys", "Rocket.exe");
        Assert.Throws<InvalidOperationException>(() => Setup.InstallPayload(stage, kept, changes => { throw new InvalidOperationException(); }));
        // An existing folder is restored to just its old Rocket.exe with content "old".
        Assert.Equal(new[] { "Rocket.exe" }, Directory.GetFileSystemEntries(kept).Select(Path.GetFileName));
        Assert.Equal("old", File.ReadAllText(Path.Combine(kept, "Rocket.exe")));

        stage = Stage("WinDivert64.sys", "Rocket.exe");
        Setup.InstallPayload(stage, kept, changes => { });
        Assert.Equal("new Rocket.exe", File.ReadAllText(Path.Combine(kept, "Rocket.exe")));
        // A successful install replaces Rocket.exe and adds the driver, leaving two entries.
        Assert.Equal(2, Directory.GetFileSystemEntries(kept).Length);
    }

    [Fact]
    public void RemoveDeletesOnlyGivenNames()
    {
        string target = Path.Combine(root, "target");
        Directory.CreateDirectory(target);
        foreach (string name in new[] { "Rocket.exe", "Setup.exe", "user.txt" }) File.WriteAllText(Path.Combine(target, name), name);
        // Only the listed names are deleted. The upper-case duplicate and a missing file are
        // tolerated, and the call returns false.
        Assert.False(Setup.RemovePayload(target, new[] { "Rocket.exe", "ROCKET.EXE", "Setup.exe", "missing.dll" }));
        Assert.Equal(new[] { "user.txt" }, Directory.GetFileSystemEntries(target).Select(Path.GetFileName));
        Assert.False(Setup.RemovePayload(target, new[] { "user.txt" }));
        // Removing the last file also removes the folder, and a later call on the missing folder
        // still returns false.
        Assert.False(Directory.Exists(target));
        Assert.False(Setup.RemovePayload(target, new[] { "user.txt" }));
    }

    /// <summary>
    /// No install found gives "Установить" with no remove option. A folder left without an install
    /// gives "Восстановить". Installed 1.0.0 gives "Переустановить" and 0.9.0 gives "Обновить".
    /// "Отмена" is always offered.
    /// </summary>
    [Theory]
    [InlineData(null, false, false, "Установить", false)]
    [InlineData(null, false, true, "Восстановить", true)]
    [InlineData("1.0.0", true, true, "Переустановить", true)]
    [InlineData("0.9.0", true, true, "Обновить", true)]
    public void MenuNamesTheOperation(string installed, bool appPresent, bool directoryPresent, string primary, bool remove)
    {
        using (Form menu = Setup.CreateMenu(installed, appPresent, directoryPresent))
        {
            string[] buttons = menu.Controls.OfType<Button>().Select(b => b.Text).ToArray();
            Assert.Equal(primary, ((Button)menu.AcceptButton).Text);
            Assert.Equal(remove, buttons.Contains("Удалить"));
            Assert.Contains("Отмена", buttons);
        }
    }
}
