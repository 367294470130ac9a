/*
 * Shared fixtures for the tests. SerialLink joins two pseudo-terminals with socat, names one as a
 * COM port and can run StarterDevice on the other end. Host registers every CommsManager callback
 * and event and records them in lists under a lock. Tests read those lists through Snapshot inside
 * Pump.Until, which also runs the message loop the simulator needs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using WMComms;
using WMDatabase;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WMComms.Tests
{
    /// <summary>
    /// Test fixture: socat links a pseudo-terminal named as a COM port in the port folder (the
    /// win32serial stand-in's WMCOMMS_PORT_DIR) to a device end, where the StarterDevice stand-in
    /// plays starters when a protocol is given. Both are ended on Dispose.
    /// </summary>
    public sealed class SerialLink : IDisposable
    {
        public static readonly string PortDir = Path.Combine(Path.GetTempPath(), "wmcomms-ports");
        /// <summary>
        /// Counts up across the process, so each link gets a fresh name: COM1 for the first link,
        /// COM2 for the next, and so on.
        /// </summary>
        private static int next = 1;
        private readonly Process socat;
        private readonly Process device;

        /// <summary>
        /// Runs once before the first link is made, setting WMCOMMS_PORT_DIR for the whole process
        /// to the folder where the links are created.
        /// </summary>
        static SerialLink()
        {
            Directory.CreateDirectory(PortDir);
            Environment.SetEnvironmentVariable("WMCOMMS_PORT_DIR", PortDir);
        }

        public SerialLink(string protocol = null, params string[] deviceArgs)
        {
            PortName = "COM" + next++;
            DevicePath = Path.Combine(PortDir, PortName + "-device");
            string portPath = Path.Combine(PortDir, PortName);
            // Stale links from an earlier run are removed so that the existence wait below cannot
            // pass early on old files.
            File.Delete(portPath);
            File.Delete(DevicePath);
            socat = Process.Start(new ProcessStartInfo("socat",
                $"pty,raw,echo=0,link={portPath} pty,raw,echo=0,link={DevicePath}") { UseShellExecute = false });
            // Waits up to 5 s for socat to create both links; the result is not checked.
            Pump.Until(() => File.Exists(portPath) && File.Exists(DevicePath), 5000);
            if (protocol != null)
            {
                string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "StarterDevice.exe");
                // The protocol and device path come first, then any extra arguments, joined with
                // spaces.
                device = Process.Start(new ProcessStartInfo("mono",
                    $"\"{exe}\" {protocol} {DevicePath} {string.Join(" ", deviceArgs)}")
                    { UseShellExecute = false, RedirectStandardInput = true });
                // A fixed pause lets the device process open its end before the test starts
                // talking.
                Thread.Sleep(500);
            }
        }

        public string PortName { get; }
        public string DevicePath { get; }

        /// <summary>Sends a control line ("mute 3", "answer 3") to the device stand-in.</summary>
        public void Control(string line)
        {
            // Needs a link made with a protocol, because only then is the device process started
            // with redirected input.
            device.StandardInput.WriteLine(line);
            device.StandardInput.Flush();
        }

        public void Dispose()
        {
            // The device is ended before socat, so it loses its terminal last; device is null when
            // no protocol was given.
            foreach (Process p in new[] { device, socat })
            {
                if (p != null && !p.HasExited)
                {
                    p.Kill();
                    p.WaitForExit();
                }
            }
        }
    }

    public static class Pump
    {
        /// <summary>
        /// Runs the host's message loop (the simulator's timers tick on it) until the condition
        /// holds or the time runs out; returns the condition.
        /// </summary>
        public static bool Until(Func<bool> condition, int timeoutMs)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > timeoutMs) return false;
                Application.DoEvents();
                Thread.Sleep(10);
            }
            return true;
        }
    }

    /// <summary>
    /// A CommsManager as a host drives it: log and message-template callbacks, and every event
    /// recorded.
    /// </summary>
    public sealed class Host : IDisposable
    {
        public readonly CommsManager Comms = new CommsManager();
        public readonly List<string> Log = new List<string>();
        public readonly List<NetworkStatusEventArgs> Network = new List<NetworkStatusEventArgs>();
        public readonly List<StarterStateChangeEventArgs> States = new List<StarterStateChangeEventArgs>();
        public readonly List<LiveDataEventArgs> Live = new List<LiveDataEventArgs>();
        public readonly List<NetSearchEventArgs> Search = new List<NetSearchEventArgs>();
        public readonly List<ParamDownloadEventArgs> Downloads = new List<ParamDownloadEventArgs>();
        public readonly List<ParamUploadEventArgs> Uploads = new List<ParamUploadEventArgs>();
        public readonly List<ParamDownloadEventArgs> SingleDownloads = new List<ParamDownloadEventArgs>();
        public readonly List<ParamUploadEventArgs> SingleUploads = new List<ParamUploadEventArgs>();
        public readonly List<RegisterEventArgs> Registers = new List<RegisterEventArgs>();
        public readonly List<ReadTextEventArgs> Texts = new List<ReadTextEventArgs>();

        public Host()
        {
            Comms.RegisterLogMessageDelegate(m => Add(Log, m));
            // Unknown keys come back as the key itself, so a message without a template shows its
            // key in the log.
            Comms.RegisterGetMessageDelegate(key => key switch
            {
                "log_com_port_message" => "Cannot open [comx]",
                "log_sent_message" => "Sent: [mm]",
                "log_received_message" => "Received: [mm]",
                "log_apbinary_address_message" => "AP Binary serves address 20 only, not [aa]",
                _ => key,
            });
            Comms.NetworkStatusEvent += (s, e) => Add(Network, e);
            // Copied events are stored as clones, while the rest are stored as the objects raised.
            Comms.StateChangeEvent += (s, e) => Add(States, Copy(e));
            Comms.LiveDataEvent += (s, e) => Add(Live, e);
            Comms.NetSearchEvent += (s, e) => Add(Search, Copy(e));
            Comms.ParameterDownloadEvent += (s, e) => Add(Downloads, Copy(e));
            Comms.ParameterUploadEvent += (s, e) => Add(Uploads, Copy(e));
            Comms.SingleParameterDownloadEvent += (s, e) => Add(SingleDownloads, e);
            Comms.SingleParameterUploadEvent += (s, e) => Add(SingleUploads, e);
            Comms.RegisterDataEvent += (s, e) => Add(Registers, e);
            Comms.ReadTextEvent += (s, e) => Add(Texts, e);
        }

        // Some protocols raise one args object again and again: keep what each event said.
        private static T Copy<T>(T e) where T : class => (T)typeof(object).GetMethod("MemberwiseClone",
            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(e, null);

        /// <summary>
        /// Events may arrive off the test thread, and Snapshot takes the same lock, so reads never
        /// see a list mid-change.
        /// </summary>
        private static void Add<T>(List<T> list, T item)
        {
            lock (list) list.Add(item);
        }

        public static T[] Snapshot<T>(List<T> list)
        {
            lock (list) return list.ToArray();
        }

        /// <summary>Chooses the protocol, port and rate, and goes online.</summary>
        public void GoOnline(string protocol, SerialLink link)
        {
            Comms.SetProtocol(protocol);
            Comms.SetComPort(link.PortName);
            Comms.SetBaudRate(9600);
            Comms.SetMode(CommsMode.Online);
        }

        /// <summary>
        /// ModelIndex falls in 1 to 4 and follows the address; for example, address 5 gives 2 and
        /// address 4 gives 1.
        /// </summary>
        public NetStarterInfo Starter(int address, ParameterSet set = null, bool overrideRevision = false) => new NetStarterInfo
        {
            Address = address, ProductCode = 7, ModelIndex = address % 4 + 1,
            ParamSet = set ?? Params(6), OverrideDetectedParamRev = overrideRevision,
        };

        /// <summary>
        /// A parameter set of count parameters in two groups, named P1... with Setting 0, at the
        /// device stand-in's parameters revision, 1.
        /// </summary>
        public static ParameterSet Params(int count, int first = 0)
        {
            var records = new ParameterRecord[count];
            // A first of 0 gives all zeros rather than 0, 1, 2…; any other first numbers the
            // settings upward, so Params(6, 100) gives 100 to 105.
            for (int i = 0; i < count; i++) records[i] = new ParameterRecord { Name = "P" + (i + 1), Setting = first == 0 ? 0 : first + i };
            // The first group gets count/2 records and the second gets the rest, so 6 splits 3 and
            // 3, and 5 splits 2 and 3.
            int half = count / 2;
            return new ParameterSet
            {
                ParametersRevision = 1,
                ParameterGroups = new[]
                {
                    new ParamGroupRecord { ParameterList = records.Take(half).ToArray() },
                    new ParamGroupRecord { ParameterList = records.Skip(half).ToArray() },
                },
            };
        }

        public void Dispose()
        {
            // Only the manager is shut down; any SerialLink is disposed separately by the test.
            Comms.Shutdown();
        }
    }
}
