/*
 * Drives CommsManager's offline mode, in which polled starters are simulated from their parameter
 * sets. Motor builds those sets, Offline brings a Host to the point where every starter reports
 * starter_flying, and the tests then issue commands and wait through Pump for the events Host
 * records. Host's lists keep growing for the whole test. Each check therefore takes the list
 * length as a mark first and matches only later events, so an earlier event in the same state
 * cannot satisfy a later wait.
 */
using System.Collections.Generic;
using System.Linq;
using SoftStarter;
using WMDatabase;
using Xunit;

namespace WMComms.Tests
{
    public class SimulatorTests
    {
        /// <summary>A set holding the five settings the engine reads, times in ms.</summary>
        private static ParameterSet Motor(int ramp, int fla, int limit, int lockedRotor, int stop)
        {
            ParameterRecord Rec(string name, RegisteredParameterID id, int setting) =>
                new ParameterRecord { Name = name, RegisteredID = id, Setting = setting };
            return new ParameterSet
            {
                ParameterGroups = new[]
                {
                    new ParamGroupRecord { ParameterList = new[]
                    {
                        Rec("Start ramp", RegisteredParameterID.START_RAMP_TIME, ramp),
                        Rec("FLA", RegisteredParameterID.FLA_SETTING, fla),
                        Rec("Current limit", RegisteredParameterID.CURRENT_LIMIT, limit),
                    } },
                    new ParamGroupRecord { ParameterList = new[]
                    {
                        Rec("Locked rotor", RegisteredParameterID.LOCKED_ROTOR_TIME_LIMIT, lockedRotor),
                        Rec("Stop ramp", RegisteredParameterID.STOP_RAMP_TIME, stop),
                    } },
                },
            };
        }

        /// <summary>
        /// Switches to offline, polls one starter per pair and waits up to 5 s for each address to
        /// report starter_flying; the caller owns and disposes the returned host.
        /// </summary>
        private static Host Offline(params (int address, ParameterSet set)[] starters)
        {
            var host = new Host();
            host.Comms.SetMode(CommsMode.Offline);
            foreach (var s in starters) host.Comms.PollStarter(host.Starter(s.address, s.set));
            // Every pair needs at least one matching event, so the wait ends only when the last
            // starter has come up.
            Assert.True(Pump.Until(() => starters.All(s => Host.Snapshot(host.States).Any(e =>
                e.Address == s.address && e.State == StarterStatus.starter_flying)), 5000));
            return host;
        }

        /// <summary>Pumps until a state event after the first skip ones matches.</summary>
        private static bool StateAfter(Host host, int skip, int address, StarterStatus state, int tripCode = 0) =>
            Pump.Until(() => Host.Snapshot(host.States).Skip(skip).Any(e =>
                e.Address == address && e.State == state && e.TripCode == tripCode), 6000);

        /// <summary>
        /// Same as StateAfter but over live data, matched on StarterState; the tests set an active
        /// starter before using it. The trip code must match too, so with the default of 0 a
        /// Stopped event still carrying code 42 does not count.
        /// </summary>
        private static bool LiveAfter(Host host, int skip, int address, StarterStatus state, int tripCode = 0) =>
            Pump.Until(() => Host.Snapshot(host.Live).Skip(skip).Any(e =>
                e.Address == address && e.StarterState == state && e.TripCode == tripCode), 6000);

        [Fact]
        public void OfflineModeBringsPolledStartersOnline()
        {
            var host = new Host();
            // The inner using ends first, so the host is shut down before the link and its device
            // process are killed.
            using (var link = new SerialLink("ap-ascii", "3", "5"))
            using (host)
            {
                host.GoOnline("AP ASCII", link);
                host.Comms.PollStarter(host.Starter(5));
                // Online over the link, starter 5 is answered by the device process and must
                // report Stopped.
                Assert.True(StateAfter(host, 0, 5, StarterStatus.Stopped));
                Assert.True(host.Comms.SetMode(CommsMode.Offline));
                Assert.Contains(Host.Snapshot(host.Network), e => e.Mode == CommsMode.Offline);

                // After the switch to offline, starters 1 and 2 are simulated from their Motor
                // sets; address 3 has not been polled, so it must not be online.
                host.Comms.PollStarter(host.Starter(1, Motor(500, 100, 300, 1000, 300)));
                host.Comms.PollStarter(host.Starter(2, Motor(400, 50, 250, 1000, 200)));
                Assert.True(StateAfter(host, 0, 1, StarterStatus.starter_flying));
                Assert.True(StateAfter(host, 0, 2, StarterStatus.starter_flying));
                Assert.True(host.Comms.IsStarterOnline(1));
                Assert.True(host.Comms.IsStarterOnline(2));
                Assert.False(host.Comms.IsStarterOnline(3));

                // Online again: the serial protocol chosen before comes back, with a new worker.
                int from = Host.Snapshot(host.States).Length;
                Assert.True(host.Comms.SetMode(CommsMode.Online));
                Assert.Equal(CommsMode.Online, Host.Snapshot(host.Network).Last().Mode);
                host.Comms.PollStarter(host.Starter(3));
                Assert.True(StateAfter(host, from, 3, StarterStatus.Stopped));
            }
        }

        [Fact]
        public void StartRampsTheCurrentUpToRunningAndStopBringsItDown()
        {
            // 2 s ramp: live data (about every 500 ms) samples it several times.
            using (Host host = Offline((1, Motor(2000, 100, 300, 5000, 400)), (2, Motor(2000, 100, 300, 5000, 400))))
            {
                // Live data is expected for the active starter, so starter 1 is made active before
                // its ramp is sampled.
                host.Comms.SetActiveStarter(1);
                int mark = Host.Snapshot(host.Live).Length;
                host.Comms.SendCommand(StarterCommand.Start, 1);
                Assert.True(LiveAfter(host, mark, 1, StarterStatus.Running));

                LiveDataEventArgs[] seen = Host.Snapshot(host.Live).Skip(mark).Where(e => e.Address == 1).ToArray();
                // With ramp 2000 ms, FLA 100 and limit 300, every Starting sample must rise
                // strictly and stay between 0 and 300, and the first Running sample must read
                // exactly the FLA, 100.
                int[] ramp = seen.Where(e => e.StarterState == StarterStatus.Starting).Select(e => e.Current).ToArray();
                Assert.True(ramp.Length >= 2, "ramp samples: " + ramp.Length);
                for (int i = 1; i < ramp.Length; i++) Assert.True(ramp[i] > ramp[i - 1]);
                Assert.True(ramp.All(c => c > 0 && c < 300));
                Assert.Equal(100, seen.First(e => e.StarterState == StarterStatus.Running).Current);

                mark = Host.Snapshot(host.Live).Length;
                host.Comms.SendCommand(StarterCommand.Stop, 1);
                Assert.True(LiveAfter(host, mark, 1, StarterStatus.Stopped));
                // After Stop reaches Stopped, the newest live sample must show zero current.
                Assert.Equal(0, Host.Snapshot(host.Live).Last().Current);

                // Group commands are checked through state events, which do not depend on an
                // active starter.
                host.Comms.ClearActiveStarter();
                mark = Host.Snapshot(host.States).Length;
                host.Comms.SendGroupCommand(StarterCommand.Start, new List<int> { 1, 2 });
                Assert.True(StateAfter(host, mark, 1, StarterStatus.Running));
                Assert.True(StateAfter(host, mark, 2, StarterStatus.Running));
                mark = Host.Snapshot(host.States).Length;
                host.Comms.SendGroupCommand(StarterCommand.Stop, new List<int> { 1, 2 });
                Assert.True(StateAfter(host, mark, 1, StarterStatus.Stopped));
                Assert.True(StateAfter(host, mark, 2, StarterStatus.Stopped));
            }
        }

        [Fact]
        public void StallTripsAndSimulateTripSetsAndClearsTheCode()
        {
            // Locked-rotor time 200 ms, ramp 1000 ms: the start cannot finish.
            using (Host host = Offline((5, Motor(1000, 100, 300, 200, 300))))
            {
                int mark = Host.Snapshot(host.States).Length;
                host.Comms.SendCommand(StarterCommand.Start, 5);
                Assert.True(StateAfter(host, mark, 5, StarterStatus.Tripped, StarterEngine.StallTripCode));

                mark = Host.Snapshot(host.States).Length;
                // SimulateTrip with code 0 clears the trip and brings the starter to Stopped; a
                // nonzero code, such as 42 below, trips it with that code.
                host.Comms.SimulateTrip(5, 0);
                Assert.True(StateAfter(host, mark, 5, StarterStatus.Stopped));

                mark = Host.Snapshot(host.States).Length;
                host.Comms.SimulateTrip(5, 42);
                Assert.True(StateAfter(host, mark, 5, StarterStatus.Tripped, 42));

                host.Comms.SetActiveStarter(5);
                Assert.True(LiveAfter(host, 0, 5, StarterStatus.Tripped, 42));
                int liveMark = Host.Snapshot(host.Live).Length;
                host.Comms.SimulateTrip(5, 0);
                Assert.True(LiveAfter(host, liveMark, 5, StarterStatus.Stopped));
            }
        }

        [Fact]
        public void TripCommandHoldsOffStartsUntilResetAndQuickStopSkipsTheRamp()
        {
            // Stop ramp 5 s: only a quick stop reaches Stopped within the wait below.
            using (Host host = Offline((4, Motor(200, 100, 300, 1000, 5000))))
            {
                host.Comms.SendCommand(StarterCommand.Trip, 4);
                // No mark is needed here: this is the first trip for address 4, and Offline left
                // it at starter_flying.
                Assert.True(StateAfter(host, 0, 4, StarterStatus.Tripped, StarterEngine.CommandTripCode));
                int mark = Host.Snapshot(host.States).Length;
                // Start is sent while tripped and before Reset, so it must be held off; no
                // Starting event may appear after the mark.
                host.Comms.SendCommand(StarterCommand.Start, 4);
                host.Comms.SendCommand(StarterCommand.Reset, 4);
                Assert.True(StateAfter(host, mark, 4, StarterStatus.Stopped));
                Assert.DoesNotContain(Host.Snapshot(host.States).Skip(mark), e => e.State == StarterStatus.Starting);

                host.Comms.SendCommand(StarterCommand.Start, 4);
                // Reusing the old mark is sound because the only event after it so far is Stopped,
                // so Running can come only from this Start.
                Assert.True(StateAfter(host, mark, 4, StarterStatus.Running));
                mark = Host.Snapshot(host.States).Length;
                host.Comms.SendCommand(StarterCommand.QuickStop, 4);
                // The stop ramp is 5 s, so reaching Stopped within 2 s shows the quick stop
                // skipped it.
                Assert.True(Pump.Until(() => Host.Snapshot(host.States).Skip(mark).Any(e =>
                    e.Address == 4 && e.State == StarterStatus.Stopped), 2000));
            }
        }

        [Fact]
        public void ParameterTransfersReportProgressAndKeepTheValues()
        {
            using (Host host = Offline((7, Host.Params(6))))
            {
                // Params(6, 100) carries settings 100 to 105.
                host.Comms.UploadParameters(Host.Params(6, 100), 7);
                Assert.True(Pump.Until(() => Host.Snapshot(host.Uploads).Any(e => e.UploadComplete), 5000));
                int[] up = Host.Snapshot(host.Uploads).Select(e => e.Percent).ToArray();
                // The percentages for six parameters are 100·n/6 truncated; for example, 4 of 6
                // gives 66, not 67.
                Assert.Equal(new[] { 16, 33, 50, 66, 83, 100 }, up);

                host.Comms.DownloadParameters(Host.Params(6), 7, false);
                Assert.True(Pump.Until(() => Host.Snapshot(host.Downloads).Any(e => e.DownloadComplete), 5000));
                ParamDownloadEventArgs[] down = Host.Snapshot(host.Downloads);
                Assert.Equal(new[] { 16, 33, 50, 66, 83, 100 }, down.Select(e => e.Percent));
                int[] values = down.Last().ParamSet.ParameterGroups.SelectMany(g => g.ParameterList).Select(p => p.Setting).ToArray();
                // The set sent down held zeros, yet 100 to 105 come back: the values uploaded
                // before were kept for address 7.
                Assert.Equal(new[] { 100, 101, 102, 103, 104, 105 }, values);

                // P2 is one of the set's names and Nope is not, so the second upload must report
                // an error.
                host.Comms.UploadParameter(2, 55, "P2", 7);
                host.Comms.UploadParameter(2, 55, "Nope", 7);
                // Read straight after the calls without pumping, so both single-upload events must
                // already be recorded when the calls return.
                ParamUploadEventArgs[] single = Host.Snapshot(host.SingleUploads);
                Assert.True(single[0].UploadComplete && !single[0].UploadError);
                Assert.True(!single[1].UploadComplete && single[1].UploadError);
            }
        }

        [Fact]
        public void RemovedStarterIsReportedOff()
        {
            using (Host host = Offline((3, Host.Params(4))))
            {
                int mark = Host.Snapshot(host.States).Length;
                host.Comms.RemoveNetStarter(3);
                // Checked without pumping: RemoveNetStarter must raise starter_off before it
                // returns.
                Assert.Contains(Host.Snapshot(host.States).Skip(mark), e => e.Address == 3 && e.State == StarterStatus.starter_off);
                Assert.False(host.Comms.IsStarterOnline(3));
            }
        }
    }
}
