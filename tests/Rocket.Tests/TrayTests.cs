/*
 * Drives Tray against a Meter and a fresh data folder: connecting, logging in and out from the
 * menu, the diagnostics and startup toggles, and self-update. Results are read back in three ways.
 * Service.Ledger parses meter.dat, the registry is opened directly, and dialog texts are caught by
 * replacing Tray.Ask. Async menu actions go through Service.Run so they don't wait on the test
 * thread's Windows Forms context.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace Rocket
{
    public class TrayTests
    {
        [Fact]
        public void ConnectStopsAtProxySettingsWithoutWinINet()
        {
            string home = Service.Home();
            using (Tray tray = new Tray(home, Service.Meter(home)))
            {
                // Connect fails at stage 3 here. The ledger records stop reason "failed", that
                // stage, and the HResult of a DllNotFoundException.
                tray.Connect().Wait();
                Ledger ledger = Service.Ledger(home);
                Assert.Equal("failed", ledger.stopReason);
                Assert.Equal(3, ledger.pendingReport.stage);
                Assert.Equal(new DllNotFoundException().HResult, ledger.pendingReport.error);
                // Replacing '.' with ',' makes the check hold whatever decimal separator the
                // current culture uses.
                Assert.StartsWith("Отключено · 0,00 из 10 ГБ", tray.Status().Replace('.', ','));
                // strategies.json is never written, so the run stops before any strategy catalog
                // is fetched.
                Assert.False(File.Exists(Path.Combine(home, "strategies.json")));
            }
        }

        [Fact]
        public void ConnectLooksPastAVpnAdapterWithoutIPv6()
        {
            // A veth pair whose VPN-like end is up with IPv6 disabled and no IPv4 address (needs root).
            Ip("link add amneziatest type veth peer name rockettest");
            try
            {
                File.WriteAllText("/proc/sys/net/ipv6/conf/amneziatest/disable_ipv6", "1");
                Ip("link set rockettest up");
                Ip("link set amneziatest up");
                string home = Service.Home();
                using (Tray tray = new Tray(home, Service.Meter(home)))
                {
                    tray.Connect().Wait();
                    // Connect still reaches stage 3, so the down-IPv6 adapter does not stop it at
                    // an earlier stage.
                    Assert.Equal(3, Service.Ledger(home).pendingReport.stage);
                }
            }
            finally { Ip("link delete amneziatest"); }
        }

        /// <summary>
        /// Runs the ip tool and waits for it. A nonzero exit fails the test, so a half-built
        /// adapter setup is never tested.
        /// </summary>
        static void Ip(string arguments)
        {
            using (Process ip = Process.Start(new ProcessStartInfo("ip", arguments) { UseShellExecute = false }))
            {
                ip.WaitForExit();
                Assert.Equal(0, ip.ExitCode);
            }
        }

        [Fact]
        public void LogInAndDevicesFromTheMenu()
        {
            string home = Service.Home();
            Meter meter = Service.Meter(home);
            using (Tray tray = new Tray(home, meter))
            {
                var asked = new List<string>();
                // Each dialog text is recorded and answered OK, so no window blocks the test.
                tray.Ask = (text, buttons) => { asked.Add(text); return DialogResult.OK; };
                // A login of only spaces just prompts "Введите логин." and never syncs, so the
                // meter stays not Ready.
                Service.Run(() => tray.LogIn("  "));
                Assert.Equal(new[] { "Введите логин." }, asked);
                Assert.False(meter.Ready);
                Service.Run(() => tray.LogIn("nobody-" + Guid.NewGuid().ToString("N")));
                Assert.Equal("Подписка с таким логином не найдена.", asked[1]);
                string login = "paid-" + Guid.NewGuid().ToString("N");
                Service.MakePaid(login);
                // The login is trimmed before use: the stored login has no spaces, and no new
                // dialog is added (the count stays 2).
                Service.Run(() => tray.LogIn(" " + login + " "));
                Assert.Equal(2, asked.Count);
                Assert.Equal(login, meter.Login);
                // The device list marks this computer as "это устройство" and says one more device
                // can be added.
                Assert.Contains("Компьютер: " + Environment.MachineName + " (это устройство)", tray.DeviceList());
                Assert.Contains("Можно добавить ещё одно устройство.", tray.DeviceList());
                Service.Run(tray.LogOut);
                Assert.Equal("", meter.Login);
            }
        }

        [Fact]
        public void DiagnosticsOffDropsThePendingReport()
        {
            string home = Service.Home();
            Meter meter = Service.Meter(home);
            meter.RecordStop("failed", stage: 3);
            Assert.NotNull(Service.Ledger(home).pendingReport);
            // Clicking Diagnostics turns it off and drops the stored report at once.
            using (Tray tray = new Tray(home, meter)) tray.Diagnostics.PerformClick();
            Assert.Null(Service.Ledger(home).pendingReport);
            // The setting persists in the data folder: a new Meter on the same home reads it as
            // off and records no further report.
            Meter again = Service.Meter(home);
            Assert.False(again.Diagnostics);
            again.RecordStop("failed", stage: 1);
            Assert.Null(Service.Ledger(home).pendingReport);
        }

        [Fact]
        public void StartWithWindowsWritesAndDeletesTheRunValue()
        {
            string home = Service.Home();
            using (Tray tray = new Tray(home, Service.Meter(home)))
            {
                tray.Startup.PerformClick();
                // Turning startup on writes the quoted executable path under the current user's
                // Run key, and the second click deletes that value.
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(StartupOption.RunKey)) Assert.Equal("\"" + Application.ExecutablePath + "\"", key.GetValue(StartupOption.Name));
                tray.Startup.PerformClick();
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(StartupOption.RunKey)) Assert.Null(key.GetValue(StartupOption.Name));
            }
        }

        [Fact]
        public void UpdateIsDownloadedAndHandedToSetup()
        {
            string home = Service.Home();
            using (Tray tray = new Tray(home, Service.Meter(home)))
            {
                var asked = new List<string>();
                // Answering Yes accepts the offered update.
                tray.Ask = (text, buttons) => { asked.Add(text); return DialogResult.Yes; };
                Service.Run(tray.CheckUpdate);
                Assert.Equal(new[] { "Доступна версия 1.0.1. Установить обновление?" }, asked);
                // The installer downloads to UpdateClient.Cache as a YTR-update-*.exe file, byte
                // for byte the file the server publishes.
                string downloaded = Assert.Single(Directory.GetFiles(UpdateClient.Cache, "YTR-update-*.exe"));
                Assert.Equal(File.ReadAllBytes(Service.Installer), File.ReadAllBytes(downloaded));
                // Handing over to setup records "app_exit" as the stop reason.
                Assert.Equal("app_exit", Service.Ledger(home).stopReason);
            }
        }
    }
}
