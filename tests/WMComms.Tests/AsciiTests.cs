/*
 * Drives CommsManager over the AP ASCII protocol against a simulated serial device that answers as
 * starters 3 and 5, then checks what reaches the host through its recorded event lists. Each test
 * opens a SerialLink, puts a Host online over it, calls CommsManager, and polls the host's lists
 * with Pump.Until, because the events arrive later from the comms worker. A test that wants a new
 * event first notes the list's length and skips that many entries, so an earlier event of the same
 * kind can't end the wait. Commands, transfers and live-data checks run only after Connect has
 * seen both starters Stopped.
 */
using System.Collections.Generic;
using System.Linq;
using WMComms;
using WMDatabase;
using Xunit;

namespace WMComms.Tests
{
    /// <summary>
    /// AP ASCII through CommsManager, against the device stand-in playing starters 3 and 5
    /// (parameter revision 1, parameters 10, 20, 30...).
    /// </summary>
    public class AsciiTests
    {
        /// <summary>
        /// The protocol name passed to GoOnline; it must be one of the names
        /// CommsManager.GetProtocols returns.
        /// </summary>
        private const string Protocol = "AP ASCII";

        /// <summary>
        /// One link per test, disposed together with the host by the using blocks in each test.
        /// </summary>
        private static SerialLink Link() => new SerialLink("ap-ascii", "3", "5");

        private static Host Online(SerialLink link)
        {
            var host = new Host();
            host.GoOnline(Protocol, link);
            return host;
        }

        /// <summary>
        /// Revision 1 is the one the device reports, so a starter polled with the default set is
        /// accepted, and passing 2 produces the refusal case. The value of first is the first
        /// generated setting, so Set(6, 101) holds 101 to 106.
        /// </summary>
        private static ParameterSet Set(int count, int first = 0, int revision = 1)
        {
            ParameterSet set = Host.Params(count, first);
            set.ParametersRevision = revision;
            return set;
        }

        /// <summary>
        /// Flattens the groups in order, so a set with more than one group still compares as a
        /// single array of six settings.
        /// </summary>
        private static int[] Settings(ParameterSet set) =>
            set.ParameterGroups.SelectMany(g => g.ParameterList).Select(p => p.Setting).ToArray();

        // Polls the starters and waits until the network poll has given each its state.
        private static void Connect(Host host, params int[] addresses)
        {
            // Every poll carries revision 1, so both starters pass the revision check. Stopped is
            // the state the device gives a starter that has not been started.
            foreach (int a in addresses) host.Comms.PollStarter(host.Starter(a, Set(6)));
            Assert.True(Pump.Until(() => addresses.All(a =>
                Host.Snapshot(host.States).Any(e => e.Address == a && e.State == StarterStatus.Stopped)), 10000));
        }

        /// <summary>
        /// Only the active starter produces live data, so this wait suits the starter chosen with
        /// SetActiveStarter.
        /// </summary>
        private static bool LiveState(Host host, int from, int address, StarterStatus state) =>
            Pump.Until(() => Host.Snapshot(host.Live).Skip(from).Any(e => e.Address == address && e.StarterState == state), 10000);

        /// <summary>
        /// Looks in the state-change list instead, which is the only place a starter that is not
        /// active shows its state.
        /// </summary>
        private static bool StateChange(Host host, int from, int address, StarterStatus state) =>
            Pump.Until(() => Host.Snapshot(host.States).Skip(from).Any(e => e.Address == address && e.State == state), 10000);

        [Fact]
        public void NetSearchFindsBothStartersAndCancelEndsItEarly()
        {
            using (var link = Link())
            using (var host = Online(link))
            {
                host.Comms.StartNetSearch();
                Assert.True(Pump.Until(() => Host.Snapshot(host.Search).Any(e => e.SearchComplete), 15000));
                NetSearchEventArgs[] events = Host.Snapshot(host.Search);
                NetSearchEventArgs[] found = events.Where(e => e.StarterFound).ToArray();
                // Results come in address order. The model index follows address % 4 + 1: address
                // 3 gives 4 and address 5 gives 2.
                Assert.Equal(new[] { 3, 5 }, found.Select(e => e.Address));
                Assert.All(found, e => Assert.Equal(7, e.ProductCode));
                Assert.Equal(new[] { 4, 2 }, found.Select(e => e.ModelIndex));
                int[] percents = events.Select(e => e.Percent).ToArray();
                // More than three events whose percents never fall shows the search reports
                // progress, not only its findings.
                Assert.True(percents.Length > 3 && percents.SequenceEqual(percents.OrderBy(p => p)));
                Assert.Equal(100, percents.Last());

                // Cancelled on its first progress report, the search ends there.
                int before = events.Length;
                // The handler stays subscribed and cancels on any event that is not the final one,
                // so the second search gets one progress event and then its completion.
                host.Comms.NetSearchEvent += (s, e) => { if (!e.SearchComplete) host.Comms.CancelNetSearch(); };
                host.Comms.StartNetSearch();
                Assert.True(Pump.Until(() => Host.Snapshot(host.Search).Skip(before).Any(e => e.SearchComplete), 15000));
                NetSearchEventArgs[] second = Host.Snapshot(host.Search).Skip(before).ToArray();
                // The second search raises exactly two events: the progress report that caused the
                // cancel, and a SearchComplete event below 100 percent.
                Assert.Equal(2, second.Length);
                Assert.True(second[1].Percent < 100);
            }
        }

        [Fact]
        public void PollStarterConnectsBothAndLiveDataFavoursTheActiveOne()
        {
            using (var link = Link())
            using (var host = Online(link))
            {
                Connect(host, 3, 5);
                Assert.Contains(Host.Snapshot(host.States), e => e.Address == 3);
                Assert.Contains(Host.Snapshot(host.States), e => e.Address == 5);
                Assert.True(host.Comms.IsStarterOnline(3));
                Assert.True(host.Comms.IsStarterOnline(5));

                // After this call, starter 3's live data keeps arriving, always at the device's
                // stopped temperature of 25.
                host.Comms.SetActiveStarter(3);
                int from = Host.Snapshot(host.Live).Length;
                // Four events from starter 3 show that live data repeats and is not sent only once
                // at connect time.
                Assert.True(Pump.Until(() => Host.Snapshot(host.Live).Skip(from).Count(e => e.Address == 3) >= 4, 10000));
                Assert.All(Host.Snapshot(host.Live).Skip(from), e => Assert.Equal(25, e.Temperature));

                // The starter that is not active reports a change of state, and no live data.
                int states = Host.Snapshot(host.States).Length;
                host.Comms.SendCommand(StarterCommand.Start, 5);
                Assert.True(StateChange(host, states, 5, StarterStatus.Running));
                Assert.DoesNotContain(Host.Snapshot(host.Live), e => e.Address == 5);

                // Removing starter 5 reports it Offline and leaves starter 3 online.
                host.Comms.RemoveNetStarter(5);
                Assert.True(Pump.Until(() => Host.Snapshot(host.States).Any(e => e.Address == 5 && e.State == StarterStatus.Offline), 5000));
                Assert.False(host.Comms.IsStarterOnline(5));
                Assert.True(host.Comms.IsStarterOnline(3));

                // The worker adds and removes starter 5 while the host keeps reading the list.
                void CheckUntil(int from, StarterStatus state)
                {
                    // Unlike Pump.Until, this loop keeps calling IsStarterOnline(3) from the test
                    // thread, 1000 times per check. Any read of the starter list that collides
                    // with the worker adding or removing starter 5 would then fail an assertion.
                    var watch = System.Diagnostics.Stopwatch.StartNew();
                    while (!Host.Snapshot(host.States).Skip(from).Any(e => e.Address == 5 && e.State == state))
                    {
                        Assert.True(watch.ElapsedMilliseconds < 10000);
                        for (int k = 0; k < 1000; k++) Assert.True(host.Comms.IsStarterOnline(3));
                    }
                }
                for (int i = 0; i < 5; i++)
                {
                    int seen = Host.Snapshot(host.States).Length;
                    // Starter 5 was started above and the device keeps it running, so each new
                    // poll brings it back as Running, not Stopped.
                    host.Comms.PollStarter(host.Starter(5, Set(6)));
                    CheckUntil(seen, StarterStatus.Running);
                    host.Comms.RemoveNetStarter(5);
                    CheckUntil(seen, StarterStatus.Offline);
                }
            }
        }

        [Fact]
        public void CommandsChangeTheStartersStates()
        {
            using (var link = Link())
            using (var host = Online(link))
            {
                Connect(host, 3, 5);
                host.Comms.SetActiveStarter(3);

                int from = Host.Snapshot(host.Live).Length;
                // Start brings current 10 into starter 3's live data. Starter 5 is not active, so
                // none of its live data appears.
                host.Comms.SendCommand(StarterCommand.Start, 3);
                Assert.True(LiveState(host, from, 3, StarterStatus.Running));
                Assert.True(Pump.Until(() => Host.Snapshot(host.Live).Skip(from).Any(e => e.Address == 3 && e.Current == 10), 5000));
                Assert.DoesNotContain(Host.Snapshot(host.Live).Skip(from), e => e.Address == 5);

                host.Comms.SendCommand(StarterCommand.Stop, 3);
                Assert.True(LiveState(host, from, 3, StarterStatus.Stopped));

                from = Host.Snapshot(host.Live).Length;
                int states = Host.Snapshot(host.States).Length;
                // The group command reaches both starters: the active one shows Running in live
                // data, the other through a state change.
                host.Comms.SendGroupCommand(StarterCommand.Start, new List<int> { 3, 5 });
                Assert.True(LiveState(host, from, 3, StarterStatus.Running));
                Assert.True(StateChange(host, states, 5, StarterStatus.Running));

                // QuickStop ends in Stopped, the same state as Stop.
                host.Comms.SendCommand(StarterCommand.QuickStop, 5);
                Assert.True(StateChange(host, states, 5, StarterStatus.Stopped));

                // The from value is still the one taken before the group command. On this device a
                // trip carries trip code 99.
                host.Comms.SendCommand(StarterCommand.Trip, 3);
                Assert.True(LiveState(host, from, 3, StarterStatus.Tripped));
                Assert.Contains(Host.Snapshot(host.Live).Skip(from), e => e.Address == 3 && e.TripCode == 99);

                from = Host.Snapshot(host.Live).Length;
                // The from value moves on here, so the Stopped event from before the trip can't
                // end this wait.
                host.Comms.SendCommand(StarterCommand.Reset, 3);
                Assert.True(LiveState(host, from, 3, StarterStatus.Stopped));
            }
        }

        [Fact]
        public void ParameterTransfersReadWriteAndCancel()
        {
            using (var link = Link())
            using (var host = Online(link))
            {
                Connect(host, 3, 5);

                // The six progress percents are k * 100 / 6 truncated, for k = 1 to 6 (16, 33, 50,
                // 66, 83, 100). A seventh event marks completion, also at 100. The returned set
                // holds the device's settings, 10 to 60.
                host.Comms.DownloadParameters(Set(6), 3, false);
                Assert.True(Pump.Until(() => Host.Snapshot(host.Downloads).Any(e => e.DownloadComplete), 10000));
                ParamDownloadEventArgs[] down = Host.Snapshot(host.Downloads);
                Assert.Equal(new[] { 16, 33, 50, 66, 83, 100, 100 }, down.Select(e => e.Percent));
                Assert.Equal(new[] { 10, 20, 30, 40, 50, 60 }, Settings(down.Last().ParamSet));

                // Set transfers queued back to back run in turn, each with its own events.
                host.Comms.UploadParameters(Set(6, 101), 5);
                host.Comms.UploadParameters(Set(6, 201), 3);
                // Completions follow queue order, 5 and then 3. Each upload raises six progress
                // events above zero, so the two uploads give 12.
                Assert.True(Pump.Until(() => Host.Snapshot(host.Uploads).Count(e => e.UploadComplete) == 2, 10000));
                Assert.Equal(new[] { 5, 3 }, Host.Snapshot(host.Uploads).Where(e => e.UploadComplete).Select(e => e.StarterAddress));
                Assert.Equal(12, Host.Snapshot(host.Uploads).Count(e => !e.UploadComplete && e.Percent > 0));
                // Writes 555 into index 2 (P3) of starter 5, which the download below reads back
                // in that place.
                host.Comms.UploadParameter(2, 555, "P3", 5);
                Assert.True(Pump.Until(() => Host.Snapshot(host.SingleUploads).Any(e => e.UploadComplete && e.ParameterName == "P3"), 10000));

                int from = Host.Snapshot(host.Downloads).Length;
                host.Comms.DownloadParameters(Set(6), 5, false);
                host.Comms.DownloadParameters(Set(6), 3, false);
                Assert.True(Pump.Until(() => Host.Snapshot(host.Downloads).Skip(from).Count(e => e.DownloadComplete) == 2, 10000));
                ParamDownloadEventArgs[] done = Host.Snapshot(host.Downloads).Skip(from).Where(e => e.DownloadComplete).ToArray();
                Assert.Equal(new[] { 5, 3 }, done.Select(e => e.StarterAddress));
                // Starter 5 holds the uploaded 101 to 106, except index 2, which holds 555 from
                // the single write. Starter 3 holds its own 201 to 206.
                Assert.Equal(new[] { 101, 102, 555, 104, 105, 106 }, Settings(done[0].ParamSet));
                Assert.Equal(new[] { 201, 202, 203, 204, 205, 206 }, Settings(done[1].ParamSet));

                // Cancelled on the first progress report, each transfer stops after one parameter.
                host.Comms.ParameterDownloadEvent += (s, e) => host.Comms.CancelParamDownload();
                host.Comms.ParameterUploadEvent += (s, e) => host.Comms.CancelParamUpload();
                from = Host.Snapshot(host.Downloads).Length;
                int upFrom = Host.Snapshot(host.Uploads).Length;
                host.Comms.DownloadParameters(Set(6), 3, false);
                host.Comms.UploadParameters(Set(6, 201), 3);
                int singles = Host.Snapshot(host.SingleUploads).Length;
                // This single write is queued after the two cancelled transfers, and queued
                // transfers run in turn. Its report therefore shows that both have finished before
                // their events are counted.
                host.Comms.UploadParameter(5, 66, "P6", 3);
                Assert.True(Pump.Until(() => Host.Snapshot(host.SingleUploads).Length > singles, 10000));
                Assert.Single(Host.Snapshot(host.Downloads).Skip(from));
                Assert.Single(Host.Snapshot(host.Uploads).Skip(upFrom));
                // The cancelled upload raised only its progress event and never a completion.
                Assert.DoesNotContain(Host.Snapshot(host.Uploads).Skip(upFrom), e => e.UploadComplete);
            }
        }

        [Fact]
        public void StarterThatStopsAnsweringIsReportedOfflineWhileTheOtherKeepsItsLiveData()
        {
            using (var link = Link())
            using (var host = Online(link))
            {
                Connect(host, 3, 5);
                host.Comms.SetActiveStarter(3);

                // From here on, the device stops answering at address 5.
                link.Control("mute 5");
                Assert.True(Pump.Until(() => Host.Snapshot(host.States).Any(e => e.Address == 5 && e.State == StarterStatus.Offline), 10000));
                Assert.False(host.Comms.IsStarterOnline(5));
                int from = Host.Snapshot(host.Live).Length;
                // Starter 3 keeps sending live data after 5 drops, so one silent starter does not
                // stall polling of the other.
                Assert.True(Pump.Until(() => Host.Snapshot(host.Live).Skip(from).Count(e => e.Address == 3) >= 2, 10000));
                // Losing the starter is also reported as a network event in Error mode.
                Assert.Contains(Host.Snapshot(host.Network), e => e.Mode == CommsMode.Error);
            }
        }

        [Fact]
        public void RevisionMismatchRefusesTheStarterUnlessOverridden()
        {
            using (var link = Link())
            using (var host = Online(link))
            {
                // The device reports revision 1 and both sets carry 2. Only starter 5 passes the
                // override flag, so it is accepted while starter 3 is refused.
                host.Comms.PollStarter(host.Starter(3, Set(6, 0, 2)));
                host.Comms.PollStarter(host.Starter(5, Set(6, 0, 2), true));
                Assert.True(Pump.Until(() => Host.Snapshot(host.States).Any(e => e.Address == 5), 10000));
                Assert.Contains(Host.Snapshot(host.States), e => e.Address == 3 && e.State == StarterStatus.Offline);
                // Starter 3's refusal shows both as an Offline state and as a network error
                // carrying this message.
                Assert.Contains(Host.Snapshot(host.Network), e => e.ErrorMessage == "Parameter revision mismatch");
                Assert.False(host.Comms.IsStarterOnline(3));
                Assert.True(host.Comms.IsStarterOnline(5));
            }
        }
    }
}
