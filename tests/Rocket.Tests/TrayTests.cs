using Microsoft.Win32;
using System;
using System.Collections.Generic;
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
                tray.Connect().Wait();
                Ledger ledger = Service.Ledger(home);
                Assert.Equal("failed", ledger.stopReason);
                Assert.Equal(3, ledger.pendingReport.stage);
                Assert.Equal(new DllNotFoundException().HResult, ledger.pendingReport.error);
                Assert.StartsWith("Отключено · 0,00 из 10 ГБ", tray.Status().Replace('.', ','));
                Assert.False(File.Exists(Path.Combine(home, "strategies.json")));
            }
        }
    }
}
