/*
 * Checks that Meter turns service replies into its state: readiness, paid status, login, bound
 * devices and the used-byte counter. Each test takes a Meter on a fresh temp data folder from
 * Service, talking to the StandIn server at the SyncUrl in App.config. Sync goes to that server,
 * while ApplyReply is fed dictionaries from Service.Reply. A "free" reply from Service.Reply
 * carries a ticket valid for 600 seconds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Xunit;

namespace Rocket
{
    public class MeterTests
    {
        [Fact]
        public void SyncGrantsFreeUseAndLogsInOnlyPaidAccounts()
        {
            Meter meter = Service.Meter(Service.Home());
            Assert.False(meter.Ready);
            // With no login, Sync falls back to free use, and the ticket in that reply is what
            // makes the meter Ready.
            Assert.Equal("free", meter.Sync(null));
            Assert.True(meter.Ready);
            Assert.Equal(4096, meter.Allocate(4096));
            string paid = "paid-" + Guid.NewGuid().ToString("N");
            // MakePaid registers the login on the server with an expiry one day ahead, so the next
            // Sync of it reports "active".
            Service.MakePaid(paid);
            Assert.Equal("active", meter.Sync(paid));
            Assert.True(meter.Paid);
            Assert.Equal(paid, meter.Login);
            // Logging in binds this machine: it shows up under the meter's own DeviceId as a "pc"
            // named after the machine.
            Assert.Contains(meter.BoundDevices, d => d.Id == meter.DeviceId && d.Kind == "pc" && d.Name == Environment.MachineName);
            Assert.Equal(4096, meter.Used);
            // A login that nobody made paid is refused and the stored one stays.
            Assert.Equal("not_found", meter.Sync("nobody-" + Guid.NewGuid().ToString("N")));
            Assert.Equal(paid, meter.Login);
            Assert.True(meter.Paid);
            // An empty login logs out: Sync returns to free use and clears the login, paid state
            // and device list.
            Assert.Equal("free", meter.Sync(""));
            Assert.Equal("", meter.Login);
            Assert.False(meter.Paid);
            Assert.Null(meter.BoundDevices);
        }

        [Fact]
        public void NewPeriodRestartsTheCounters()
        {
            Meter meter = Service.Meter(Service.Home());
            meter.ApplyReply(Service.Reply("free", "free", 500L), 0, null);
            Assert.Equal(500, meter.Used);
            // A reply for period 2 starts a new period, so Used takes the reply's 100 instead of
            // adding to 500.
            meter.ApplyReply(Service.Reply("free", "period", 2L, "free", 100L), 1, null);
            Assert.Equal(100, meter.Used);
            // In the same period a lower count (50) leaves Used at 100.
            meter.ApplyReply(Service.Reply("free", "period", 2L, "free", 50L), 2, null);
            Assert.Equal(100, meter.Used);
        }

        [Fact]
        public void RepliesGrantOnlyWhatTheyAllow()
        {
            Meter meter = Service.Meter(Service.Home());
            long now = Meter.Now;
            // allowed=false keeps the meter from becoming Ready even though the free reply carries
            // a ticket.
            meter.ApplyReply(Service.Reply("free", "allowed", false), 0, null);
            Assert.False(meter.Ready);
            // The reply asks for a ticket 5000 seconds ahead, but the private ticketUntil field
            // holds now + 600, so the grant is capped at ten minutes.
            meter.ApplyReply(Service.Reply("free", "ticket_until", now + 5000), 1, null);
            Assert.True(meter.Ready);
            Assert.Equal(now + 600, (long)typeof(Meter).GetField("ticketUntil", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(meter));

            var other = new Dictionary<string, object> { { "id", "pc-other" }, { "kind", "pc" } };
            // A paid reply whose device list lacks this DeviceId still sets Paid, but BoundDevices
            // stays null.
            meter.ApplyReply(Service.Reply("active", "expires", now + 3600, "devices_used", 1, "devices_limit", 2, "devices", new ArrayList { other }), 1, null);
            Assert.True(meter.Paid);
            Assert.Null(meter.BoundDevices);
            var self = new Dictionary<string, object> { { "id", meter.DeviceId }, { "kind", "pc" }, { "name", "PC" } };
            // Once this device is listed, BoundDevices holds both entries. With devices_used equal
            // to devices_limit (2 of 2) no slot is free, and DeviceSlots reads "Занято 2 из 2
            // устройств".
            meter.ApplyReply(Service.Reply("active", "expires", now + 3600, "devices_used", 2, "devices_limit", 2, "devices", new ArrayList { other, self }), 1, null);
            Assert.Equal(2, meter.BoundDevices.Length);
            Assert.False(meter.HasFreeDeviceSlot);
            Assert.Equal("Занято 2 из 2 устройств", meter.DeviceSlots);
            // An automatic sync that finds the service unavailable keeps a live subscription.
            meter.ApplyReply(Service.Reply("unavailable"), 1, null);
            Assert.True(meter.Paid);
            // An "expired" reply ends both the paid state and readiness.
            meter.ApplyReply(Service.Reply("expired"), 1, null);
            Assert.False(meter.Paid);
            Assert.False(meter.Ready);
        }
    }
}
