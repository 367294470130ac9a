/*
 * Checks CommsManager's protocol list and selection, and how DisableComms and EnableComms act both
 * in Offline simulation and over a Modbus serial link. The second test needs no link, because in
 * Offline mode the starters are simulated. The third test follows shutdown through to going online
 * again with a new worker.
 */
using System.Linq;
using WMComms;
using Xunit;

namespace WMComms.Tests
{
    public class CommsManagerTests
    {
        [Fact]
        public void OffersTheThreeProtocolsAndBuildsEach()
        {
            var comms = new CommsManager();
            // An unknown name is refused with false. GetProtocols lists the three known names in
            // this fixed order.
            Assert.False(comms.SetProtocol("Profibus"));
            string[] names = comms.GetProtocols();
            Assert.Equal(new[] { "AP Binary", "AP ASCII", "Modbus" }, names);
            foreach (string name in names)
            {
                Assert.True(comms.SetProtocol(name));
                // Each protocol's own state is built by Initialise: these calls use it.
                comms.RemoveNetStarter(20);
                Assert.False(comms.IsStarterOnline(20));
            }
            comms.Shutdown();
        }

        [Fact]
        public void DisableCommsTakesSimulatedStartersOffAndEnableCommsBringsThemBack()
        {
            using var host = new Host();
            // In Offline mode, a polled starter is simulated and reported as starter_flying.
            host.Comms.SetMode(CommsMode.Offline);
            host.Comms.PollStarter(host.Starter(1));
            Assert.True(Pump.Until(() => Host.Snapshot(host.States).Any(e => e.State == StarterStatus.starter_flying), 5000));

            host.Comms.DisableComms();
            // The starter_off state is already recorded when DisableComms returns, so it is
            // checked without waiting.
            Assert.Equal(StarterStatus.starter_off, Host.Snapshot(host.States).Last().State);
            int seen = Host.Snapshot(host.States).Length;
            host.Comms.EnableComms();
            Assert.True(Pump.Until(() => Host.Snapshot(host.States).Skip(seen).Any(e => e.State == StarterStatus.starter_flying), 5000));
        }

        [Fact]
        public void DisableCommsClosesTheSerialPortAndTheNetworkGoesOffline()
        {
            using var link = new SerialLink("modbus", "3");
            using var host = new Host();
            host.GoOnline("Modbus", link);
            host.Comms.PollStarter(host.Starter(3));
            Assert.True(Pump.Until(() => host.Comms.IsStarterOnline(3), 5000));
            // An unknown protocol name leaves the running one as it is.
            Assert.False(host.Comms.SetProtocol("Profibus"));
            Assert.True(host.Comms.IsStarterOnline(3));

            // Closing the port is reported as an Offline network event whose message names the
            // link's port.
            host.Comms.DisableComms();
            Assert.True(Pump.Until(() => Host.Snapshot(host.Network).Any(e =>
                e.Mode == CommsMode.Offline && e.ErrorMessage == link.PortName + " has been closed or has an error"), 5000));
            // The event comes before the worker empties the list and shuts the network down.
            Assert.True(Pump.Until(() => !host.Comms.IsStarterOnline(3), 5000));

            // Online again once the network is down, a new worker serves the starter.
            Assert.True(Pump.Until(() => host.Comms.SetMode(CommsMode.Online), 5000));
            // A fresh poll is needed, because shutdown emptied the starter list.
            host.Comms.PollStarter(host.Starter(3));
            Assert.True(Pump.Until(() => host.Comms.IsStarterOnline(3), 5000));
        }
    }
}
