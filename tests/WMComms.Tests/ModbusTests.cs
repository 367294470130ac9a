/*
 * Tests CommsManager over Modbus against a simulated device answering at addresses 3 and 6. Online
 * checks that going online raises exactly one network event, in Online mode, and Connect polls
 * each starter with the default set, then waits for Stopped. AwaitLive and AwaitState look only at
 * the latest event for an address, so an older event can't pass. Download runs one set read and
 * returns the newest download event's set, so it expects no other download to be running.
 */
using System.Collections.Generic;
using System.Linq;
using WMComms;
using WMDatabase;
using Xunit;

namespace WMComms.Tests
{
    public class ModbusTests
    {
        // Both inside the net search's range, 1 to 8.
        private const int A = 3, B = 6;

        private static Host Online(SerialLink link)
        {
            var host = new Host();
            host.GoOnline("Modbus", link);
            // Reads the list directly, without waiting: the Online event must already be recorded
            // and be the only one.
            Assert.Equal(CommsMode.Online, Assert.Single(host.Network).Mode);
            return host;
        }

        private static void Connect(Host host, params int[] addresses)
        {
            foreach (int address in addresses) host.Comms.PollStarter(host.Starter(address));
            Assert.True(Pump.Until(() => addresses.All(a =>
                Host.Snapshot(host.States).Any(s => s.Address == a && s.State == StarterStatus.Stopped)), 5000));
        }

        /// <summary>
        /// Returns null when the address has had no live data; AwaitLive's ?. then makes the
        /// comparison false.
        /// </summary>
        private static LiveDataEventArgs LastLive(Host host, int address) =>
            Host.Snapshot(host.Live).LastOrDefault(l => l.Address == address);

        private static void AwaitLive(Host host, int address, StarterStatus state)
        {
            Assert.True(Pump.Until(() => LastLive(host, address)?.StarterState == state, 5000),
                $"starter {address} never reported {state}");
        }

        private static void AwaitState(Host host, int address, StarterStatus state)
        {
            Assert.True(Pump.Until(() => Host.Snapshot(host.States).LastOrDefault(s => s.Address == address)?.State == state, 5000),
                $"starter {address} never changed to {state}");
        }

        [Fact]
        public void NetSearchReportsProgressAndFindsBothStarters()
        {
            using var link = new SerialLink("modbus", A.ToString(), B.ToString());
            using var host = Online(link);

            host.Comms.StartNetSearch();

            Assert.True(Pump.Until(() => Host.Snapshot(host.Search).Any(s => s.SearchComplete), 10000));
            NetSearchEventArgs[] search = Host.Snapshot(host.Search);
            // Results come in address order. The model index is address % 4 + 1, so 3 gives 4 and
            // 6 gives 3.
            Assert.Equal(new[] { A, B }, search.Where(s => s.StarterFound).Select(s => s.Address));
            Assert.All(search.Where(s => s.StarterFound), s =>
            {
                Assert.Equal(7, s.ProductCode);
                Assert.Equal(s.Address % 4 + 1, s.ModelIndex);
            });
            int[] percents = search.Select(s => s.Percent).ToArray();
            // Percents never fall and finish at 100.
            Assert.Equal(percents.OrderBy(p => p), percents);
            Assert.Equal(100, percents.Last());
        }

        [Fact]
        public void PolledStartersConnectGiveLiveDataAndGoOfflineWhenRemoved()
        {
            using var link = new SerialLink("modbus", A.ToString(), B.ToString());
            using var host = Online(link);

            Connect(host, A, B);
            Assert.True(host.Comms.IsStarterOnline(A) && host.Comms.IsStarterOnline(B));

            // The active starter's full poll reports every time; the round-robin reports the
            // other starter only when its state changes.
            host.Comms.SetActiveStarter(A);
            int from = Host.Snapshot(host.Live).Length;
            Assert.True(Pump.Until(() => Host.Snapshot(host.Live).Skip(from).Count(l => l.Address == A) >= 3, 5000));
            Assert.DoesNotContain(Host.Snapshot(host.Live).Skip(from), l => l.Address == B);
            LiveDataEventArgs live = LastLive(host, A);
            Assert.Equal(StarterStatus.Stopped, live.StarterState);
            Assert.Equal(25, live.Temperature);
            Assert.True(live.ModelNumberAvailable);
            // B is not active, so its start shows only as a state change, never as live data.
            host.Comms.SendCommand(StarterCommand.Start, B);
            AwaitState(host, B, StarterStatus.Running);

            host.Comms.RemoveNetStarter(A);
            Assert.True(Pump.Until(() => Host.Snapshot(host.States).Any(s => s.Address == A && s.State == StarterStatus.Offline), 5000));
            Assert.False(host.Comms.IsStarterOnline(A));
            Assert.True(host.Comms.IsStarterOnline(B));
        }

        [Fact]
        public void CommandsChangeTheStartersStatesSeenInLiveData()
        {
            using var link = new SerialLink("modbus", A.ToString(), B.ToString());
            using var host = Online(link);
            Connect(host, A, B);

            host.Comms.SetActiveStarter(A);
            // The group command starts both starters: A shows it in live data, B only in its
            // states.
            host.Comms.SendGroupCommand(StarterCommand.Start, new List<int> { A, B });
            AwaitLive(host, A, StarterStatus.Running);
            AwaitState(host, B, StarterStatus.Running);
            // A running starter draws current 10 at temperature 45, compared with 25 while
            // stopped.
            Assert.True(Pump.Until(() => LastLive(host, A).Current == 10, 5000));
            Assert.Equal(45, LastLive(host, A).Temperature);

            host.Comms.SendCommand(StarterCommand.Stop, A);
            host.Comms.SendCommand(StarterCommand.QuickStop, B);
            AwaitLive(host, A, StarterStatus.Stopped);
            AwaitState(host, B, StarterStatus.Stopped);
            // The starter that is not active reports its states only, with no live data.
            Assert.DoesNotContain(Host.Snapshot(host.Live), l => l.Address == B);

            host.Comms.SendCommand(StarterCommand.Trip, A);
            AwaitLive(host, A, StarterStatus.Tripped);
            // On this device a trip gives code 20, and the state event carries it too.
            Assert.Equal(20, LastLive(host, A).TripCode);
            Assert.Contains(Host.Snapshot(host.States), s => s.Address == A && s.State == StarterStatus.Tripped && s.TripCode == 20);

            host.Comms.SendCommand(StarterCommand.Reset, A);
            AwaitLive(host, A, StarterStatus.Stopped);
            Assert.Equal(0, LastLive(host, A).TripCode);
        }

        [Fact]
        public void ParameterSetsAndSingleParametersGoBothWays()
        {
            using var link = new SerialLink("modbus", A.ToString(), B.ToString());
            using var host = Online(link);
            Connect(host, A, B);

            ParameterSet read = Download(host, A);
            Assert.Equal(new[] { 10, 20, 30, 40, 50, 60 }, Settings(read));
            // Six events, the last of them also the completion: k * 100 / 6 truncated, for k = 1
            // to 6.
            Assert.Equal(new[] { 16, 33, 50, 66, 83, 100 }, Host.Snapshot(host.Downloads).Select(d => d.Percent));

            // Set transfers queued back to back run in turn, each with its own events.
            host.Comms.UploadParameters(Host.Params(6, 101), A);
            host.Comms.UploadParameters(Host.Params(6, 201), B);
            Assert.True(Pump.Until(() => Host.Snapshot(host.Uploads).Count(u => u.UploadComplete) == 2, 5000));
            ParamUploadEventArgs[] uploads = Host.Snapshot(host.Uploads);
            Assert.DoesNotContain(uploads, u => u.UploadError);
            // Each upload raises its own six events, told apart by address.
            foreach (int address in new[] { A, B })
                Assert.Equal(new[] { 16, 33, 50, 66, 83, 100 }, uploads.Where(u => u.StarterAddress == address).Select(u => u.Percent));

            // Writes 77 into index 1 (P2) of B; the later read of B shows it between 201 and 203.
            host.Comms.UploadParameter(1, 77, "P2", B);
            Assert.True(Pump.Until(() => host.SingleUploads.Count > 0, 5000));
            ParamUploadEventArgs single = Assert.Single(Host.Snapshot(host.SingleUploads));
            Assert.True(single.UploadComplete);
            Assert.Equal(B, single.StarterAddress);
            Assert.Equal("P2", single.ParameterName);

            int from = Host.Snapshot(host.Downloads).Length;
            host.Comms.DownloadParameters(Host.Params(6), A, false);
            host.Comms.DownloadParameters(Host.Params(6), B, false);
            Assert.True(Pump.Until(() => Host.Snapshot(host.Downloads).Skip(from).Count(d => d.DownloadComplete) == 2, 5000));
            ParamDownloadEventArgs[] done = Host.Snapshot(host.Downloads).Skip(from).Where(d => d.DownloadComplete).ToArray();
            // Completions follow queue order, A and then B.
            Assert.Equal(new[] { A, B }, done.Select(d => d.StarterAddress));
            Assert.Equal(new[] { 101, 102, 103, 104, 105, 106 }, Settings(done[0].ParamSet));
            Assert.Equal(new[] { 201, 77, 203, 204, 205, 206 }, Settings(done[1].ParamSet));
        }

        [Fact]
        public void SixWireFlcParametersAreConvertedBothWaysUntilSixWireIsOff()
        {
            using var link = new SerialLink("modbus", A.ToString(), B.ToString());
            using var host = Online(link);
            NetStarterInfo starter = host.Starter(A);
            // Six-wire is set on the starter info before polling; UpdateSixWireFlag later turns it
            // off without a new poll.
            starter.SixWireConnection = true;
            host.Comms.PollStarter(starter);
            Assert.True(Pump.Until(() => host.Comms.IsStarterOnline(A), 5000));

            // P5, the second of the second group, is an FLC parameter: the starter's 50 reads as 87.
            Assert.Equal(new[] { 10, 20, 30, 40, 87, 60 }, Settings(Download(host, A, Flc(Host.Params(6)))));

            // Its 104 is written as 60 (104 / sqrt 3), read back as it is once six-wire is off.
            host.Comms.UploadParameters(Flc(Host.Params(6, 100)), A);
            Assert.True(Pump.Until(() => Host.Snapshot(host.Uploads).Any(u => u.UploadComplete), 5000));
            host.Comms.UpdateSixWireFlag(A, false);
            Assert.Equal(new[] { 100, 101, 102, 103, 60, 105 }, Settings(Download(host, A, Flc(Host.Params(6)))));
        }

        [Fact]
        public void AStarterOfAnotherParametersRevisionIsRefusedUnlessOverridden()
        {
            using var link = new SerialLink("modbus", A.ToString(), B.ToString(), "--revision", "2");
            using var host = Online(link);

            host.Comms.PollStarter(host.Starter(A));
            // B passes a null set with the override, so only A is refused against the device's
            // revision 2.
            host.Comms.PollStarter(host.Starter(B, null, true));
            Assert.True(Pump.Until(() => host.Comms.IsStarterOnline(B), 5000));
            Assert.False(host.Comms.IsStarterOnline(A));
            Assert.Contains(Host.Snapshot(host.States), s => s.Address == A && s.State == StarterStatus.Offline);
            Assert.Contains(Host.Snapshot(host.Network), n => n.Mode == CommsMode.Error && n.ErrorMessage == "Parameter revision mismatch");
        }

        [Fact]
        public void ASilentStarterGoesOfflineAndAnExceptionReplyIsLoggedByItsCode()
        {
            using var link = new SerialLink("modbus", A.ToString(), B.ToString());
            using var host = Online(link);
            Connect(host, A, B);

            // From here, the device stops answering at B. Modbus reports it Offline with a network
            // error, while A stays online.
            link.Control("mute " + B);
            Assert.True(Pump.Until(() => Host.Snapshot(host.States).Any(s => s.Address == B && s.State == StarterStatus.Offline), 10000));
            Assert.False(host.Comms.IsStarterOnline(B));
            Assert.True(host.Comms.IsStarterOnline(A));
            Assert.Contains(Host.Snapshot(host.Network), n => n.Mode == CommsMode.Error && n.ErrorMessage == "Starter offline");

            // The stand-in holds 20 parameters: a write to the 31st is refused with code 8.
            host.Comms.UploadParameter(30, 5, "P31", A);
            Assert.True(Pump.Until(() => host.SingleUploads.Count > 0, 5000));
            Assert.True(Assert.Single(Host.Snapshot(host.SingleUploads)).UploadError);
            Assert.Single(Host.Snapshot(host.Log), "Modbus illegal parameter write (8) error response");
            Assert.True(host.Comms.IsStarterOnline(A));
        }

        private static ParameterSet Download(Host host, int address, ParameterSet set = null)
        {
            // Counts completions rather than events, so the wait ends at this download's
            // completion, whatever events came before.
            int seen = Host.Snapshot(host.Downloads).Count(d => d.DownloadComplete);
            host.Comms.DownloadParameters(set ?? Host.Params(6), address, false);
            Assert.True(Pump.Until(() => Host.Snapshot(host.Downloads).Count(d => d.DownloadComplete) > seen, 5000));
            ParamDownloadEventArgs[] downloads = Host.Snapshot(host.Downloads);
            // Checks every download so far, including earlier ones.
            Assert.DoesNotContain(downloads, d => d.DownloadError);
            ParamDownloadEventArgs last = downloads.Last();
            Assert.Equal(100, last.Percent);
            Assert.Equal(address, last.StarterAddress);
            return last.ParamSet;
        }

        private static ParameterSet Flc(ParameterSet set)
        {
            // Changes and returns the same set, so group 1 must exist. Index 1 in FLCIndexList is
            // a position within the group, which here is P5.
            set.ParameterGroups[1].ContainsFLC = true;
            set.ParameterGroups[1].FLCIndexList = new[] { 1 };
            return set;
        }

        private static int[] Settings(ParameterSet set) =>
            set.ParameterGroups.SelectMany(g => g.ParameterList).Select(p => p.Setting).ToArray();
    }
}
