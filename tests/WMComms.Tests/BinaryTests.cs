/*
 * Tests CommsManager over AP Binary against a simulated device that answers only at address 20.
 * Most tests first run Connect, which polls starter 20 with a revision-1 set and waits for its
 * first live data. They then send commands, transfer parameters or read registers and texts, and
 * use WaitFor to find the matching event after a noted list position. Other tests cover refusing
 * other addresses, a revision mismatch with and without override, an error reply, and a starter
 * that falls silent and then answers again.
 */
using System;
using System.Linq;
using System.Text;
using WMComms;
using WMComms.APBinary;
using WMDatabase;
using Xunit;

namespace WMComms.Tests
{
    public class BinaryTests
    {
        private const string Protocol = "AP Binary";
        /// <summary>
        /// The time limit for every wait in this class, larger than most waits in the other
        /// protocol tests.
        /// </summary>
        private const int Wait = 15000;

        /// <summary>Six parameters carrying the device's default parameters revision.</summary>
        private static ParameterSet Set(int revision = 1, int first = 0)
        {
            // The value of first is the first generated setting, so Set(1, 100) holds 100 to 105.
            ParameterSet set = Host.Params(6, first);
            set.ParametersRevision = revision;
            return set;
        }

        /// <summary>
        /// With only one starter on the link, any live data at all shows the poll succeeded.
        /// </summary>
        private static void Connect(Host host, SerialLink link)
        {
            host.GoOnline(Protocol, link);
            host.Comms.PollStarter(host.Starter(20, Set()));
            Assert.True(Pump.Until(() => Host.Snapshot(host.Live).Length > 0, Wait));
        }

        /// <summary>
        /// Waits for the first entry after from that meets the condition and returns it. A
        /// timed-out wait fails at the Assert instead of returning a default.
        /// </summary>
        private static T WaitFor<T>(System.Collections.Generic.List<T> list, int from, Func<T, bool> condition)
        {
            Assert.True(Pump.Until(() => Host.Snapshot(list).Skip(from).Any(condition), Wait));
            return Host.Snapshot(list).Skip(from).First(condition);
        }

        [Fact]
        public void SearchFindsTheStarterAt20AndOtherAddressesAreRefused()
        {
            using var link = new SerialLink("ap-binary", "20");
            using var host = new Host();
            host.GoOnline(Protocol, link);
            host.Comms.StartNetSearch();
            WaitFor(host.Search, 0, e => e.SearchComplete);
            // Exactly one starter is found. Address 20 gives model index 1 (20 % 4 + 1, the same
            // pattern as the ASCII and Modbus devices) and product code 7.
            NetSearchEventArgs found = Assert.Single(Host.Snapshot(host.Search), e => e.StarterFound);
            Assert.Equal(20, found.Address);
            Assert.Equal(7, found.ProductCode);
            Assert.Equal(1, found.ModelIndex);

            // Any address other than 20 is refused at once, with no wait: a log line and a network
            // error of type ErrorType_NOT_BINARY.
            host.Comms.PollStarter(host.Starter(3));
            Assert.Contains("AP Binary serves address 20 only, not 3", Host.Snapshot(host.Log));
            Assert.Contains(Host.Snapshot(host.Network), e => e.ErrorType == CommsErrorType.ErrorType_NOT_BINARY);

            // After Shutdown, a new search gets a new worker.
            host.Comms.Shutdown();
            // The seen value keeps the first search's events from ending the wait.
            int seen = Host.Snapshot(host.Search).Length;
            host.Comms.StartNetSearch();
            Assert.Equal(20, WaitFor(host.Search, seen, e => e.StarterFound).Address);
        }

        [Fact]
        public void PollStarterConnectsAndLiveDataFollows_AMismatchedRevisionOnlyWithOverride()
        {
            using var link = new SerialLink("ap-binary", "20", "--revision", "2");
            using var host = new Host();
            host.GoOnline(Protocol, link);
            // The device is set to revision 2 and the set carries 1, so the poll fails with a
            // StarterError.
            host.Comms.PollStarter(host.Starter(20, Set(1)));
            WaitFor(host.Network, 0, e => e.ErrorType == CommsErrorType.StarterError);
            // refused, and not tried again
            Assert.False(Pump.Until(() => Host.Snapshot(host.Network).Count(e => e.ErrorType == CommsErrorType.StarterError) > 1, 1500));
            // A refused Binary starter gets no state event at all, whereas ASCII reports a refused
            // starter as Offline.
            Assert.Empty(Host.Snapshot(host.States));
            Assert.False(host.Comms.IsStarterOnline(20));

            // With overrideRevision set, the same set is accepted. The state goes straight to
            // Stopped, and the first live data shows current 0, temperature 25 and no trip.
            host.Comms.PollStarter(host.Starter(20, Set(1), overrideRevision: true));
            LiveDataEventArgs live = WaitFor(host.Live, 0, e => true);
            StarterStateChangeEventArgs state = Assert.Single(Host.Snapshot(host.States));
            Assert.Equal(20, state.Address);
            Assert.Equal(StarterStatus.Stopped, state.State);
            Assert.Equal(StarterStatus.Stopped, live.StarterState);
            Assert.Equal(0, live.Current);
            Assert.Equal(25, live.Temperature);
            Assert.Equal(0, live.TripCode);
            Assert.True(host.Comms.IsStarterOnline(20));
        }

        [Fact]
        public void CommandsChangeTheStarterStateSeenInLiveData()
        {
            using var link = new SerialLink("ap-binary", "20");
            using var host = new Host();
            Connect(host, link);

            // Notes the length of the live-data list before sending, so only live data produced
            // after the command can match.
            void Expect(StarterCommand command, Func<LiveDataEventArgs, bool> condition)
            {
                int seen = Host.Snapshot(host.Live).Length;
                host.Comms.SendCommand(command, 20);
                WaitFor(host.Live, seen, condition);
            }

            // On this device, Running draws current 10 at temperature 45. Trip gives trip code 1,
            // and Reset clears it back to 0.
            Expect(StarterCommand.Start, e => e.StarterState == StarterStatus.Running && e.Current == 10 && e.Temperature == 45);
            Expect(StarterCommand.Stop, e => e.StarterState == StarterStatus.Stopped && e.Current == 0);
            Expect(StarterCommand.Trip, e => e.StarterState == StarterStatus.Tripped && e.TripCode == 1);
            Expect(StarterCommand.Reset, e => e.StarterState == StarterStatus.Stopped && e.TripCode == 0);
        }

        [Fact]
        public void ParameterSetsAndSingleParametersAreReadAndWritten()
        {
            using var link = new SerialLink("ap-binary", "20");
            using var host = new Host();
            Connect(host, link);

            ParameterSet read = Set();
            // The set passed in is the one filled and handed back in the completion event, so read
            // itself now holds the device's 10 to 60.
            host.Comms.DownloadParameters(read, 20, true);
            ParamDownloadEventArgs done = WaitFor(host.Downloads, 0, e => e.DownloadComplete);
            Assert.Same(read, done.ParamSet);
            Assert.Equal(new[] { 10, 20, 30, 40, 50, 60 }, read.ParameterGroups.SelectMany(g => g.ParameterList).Select(p => p.Setting));
            int[] percents = Host.Snapshot(host.Downloads).Select(e => e.Percent).ToArray();
            Assert.Equal(percents.OrderBy(p => p), percents);
            Assert.Equal(100, percents.Last());

            host.Comms.UploadParameters(Set(1, 100), 20);
            // The upload of 100 to 105 completes at 100 percent, and none of its events reports an
            // error.
            Assert.Equal(100, WaitFor(host.Uploads, 0, e => e.UploadComplete).Percent);
            Assert.DoesNotContain(Host.Snapshot(host.Uploads), e => e.UploadError);

            // Writes 777 into index 2 and reads it back on its own. The full read at the end then
            // shows it between the uploaded 101 and 103.
            host.Comms.UploadParameter(2, 777, "P3", 20);
            ParamUploadEventArgs single = WaitFor(host.SingleUploads, 0, e => true);
            Assert.True(single.UploadComplete);
            Assert.Equal("P3", single.ParameterName);

            host.Comms.DownloadParameter(2, 20, "P3");
            ParamDownloadEventArgs one = WaitFor(host.SingleDownloads, 0, e => true);
            Assert.True(one.DownloadComplete);
            Assert.Equal(777, one.ParameterValue);

            int before = Host.Snapshot(host.Downloads).Length;
            read = Set();
            // The set passed in is filled with false as the third argument too, so read again
            // holds the result.
            host.Comms.DownloadParameters(read, 20, false);
            WaitFor(host.Downloads, before, e => e.DownloadComplete);
            Assert.Equal(new[] { 100, 101, 777, 103, 104, 105 }, read.ParameterGroups.SelectMany(g => g.ParameterList).Select(p => p.Setting));
        }

        [Fact]
        public void RegistersAndTextsAreReadFromTheStarter()
        {
            using var link = new SerialLink("ap-binary", "20");
            using var host = new Host();
            Connect(host, link);
            host.Comms.SendCommand(StarterCommand.Start, 20);
            WaitFor(host.Live, 0, e => e.StarterState == StarterStatus.Running);

            // The starter is started first, so current and temperature read 10 and 45. This reads
            // 18 registers from register 0, and Values is indexed by the Registers constants.
            host.Comms.ReadRegisters(20, 0, 18);
            RegisterEventArgs regs = WaitFor(host.Registers, 0, e => true);
            Assert.False(regs.ReadError);
            Assert.Equal(0, regs.StartRegister);
            // Device details hold product code 7 in the high byte and model index 1 in the low
            // byte: 7 << 8 | 1 = 1793.
            Assert.Equal(7 << 8 | 1, regs.Values[Registers.DEVICE_DETAILS]);
            Assert.Equal(10, regs.Values[Registers.CURRENT]);
            Assert.Equal(45, regs.Values[Registers.TEMPERATURE]);
            Assert.Equal(1, regs.Values[Registers.PARAMETERS_REVISION]);

            // secondary pointer 2 plus supplementary index 1: the temperature text
            host.Comms.ReadText(20, 1, 1, 0, 2, Encoding.GetEncoding("iso-8859-1"));
            // The expected text contains the degree sign U+00B0, which Latin-1 holds in one byte
            // and ASCII cannot represent.
            ReadTextEventArgs text = WaitFor(host.Texts, 0, e => true);
            Assert.False(text.ReadError);
            Assert.Equal("45 \u00b0C", text.Text);
        }

        [Fact]
        public void AnErrorReplyIsLoggedByItsCodeAndTheReadFails()
        {
            using var link = new SerialLink("ap-binary", "20");
            using var host = new Host();
            Connect(host, link);

            // Text address 9 draws an error reply with code 7. The read event carries ReadError,
            // and the log names the code.
            host.Comms.ReadText(20, 9, 0, 0, 0, Encoding.ASCII);
            Assert.True(WaitFor(host.Texts, 0, e => true).ReadError);
            Assert.Contains("Invalid text address (7) error received from starter", Host.Snapshot(host.Log));
            // the exchange that failed dropped the starter; it is connected again and polled
            int seen = Host.Snapshot(host.Live).Length;
            // The state wait starts at 0 because there was no earlier Disconnected state. The live
            // wait starts at seen, so only polling after the reconnection can match.
            WaitFor(host.States, 0, e => e.State == StarterStatus.Disconnected);
            WaitFor(host.Live, seen, e => e.StarterState == StarterStatus.Stopped);
        }

        [Fact]
        public void ASilentStarterIsDisconnectedThenReconnected_AndTrafficIsLogged()
        {
            using var link = new SerialLink("ap-binary", "20");
            using var host = new Host();
            Connect(host, link);
            // Traffic is written to the same log as error messages, as Sent: and Received: lines
            // of bracketed byte values.
            host.Comms.LogNetworkTraffic = true;
            // the live data read of registers 4 to 7 and its reply
            WaitFor(host.Log, 0, m => m == "Sent: [1] [0] [4] [4] [247] ");
            WaitFor(host.Log, 0, m => m.StartsWith("Received: [1] "));

            int seen = Host.Snapshot(host.States).Length;
            // A Binary starter that stops answering is reported Disconnected, not Offline. Once it
            // answers again, it is connected afresh and reported Stopped.
            link.Control("mute 20");
            WaitFor(host.States, seen, e => e.State == StarterStatus.Disconnected);

            seen = Host.Snapshot(host.States).Length;
            link.Control("answer 20");
            WaitFor(host.States, seen, e => e.State == StarterStatus.Stopped);
        }
    }
}
