// The host's part of using WMComms: callbacks, events, and one pass through the jobs.
//   mono Example.exe "AP Binary" COM1      (or "AP ASCII" / "Modbus" with a port name)
//   mono Example.exe offline 1 2           (the simulator, with the addresses to poll)
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using WMComms;
using WMDatabase;

/// <summary>
/// Main runs one fixed pass through the library, and the static fields below are shared between it
/// and the event handlers it registers.
/// </summary>
public static class Program
{
    static readonly CommsManager comms = new CommsManager();
    /// <summary>
    /// Filled by the NetSearchEvent handler and copied by Main; both sides lock it because the
    /// handler and Main may run on different threads.
    /// </summary>
    static readonly List<int> found = new List<int>();
    /// <summary>
    /// Set once any search event has SearchComplete; the |= in the handler keeps it true when later
    /// events lack the flag.
    /// </summary>
    static bool searchDone;
    /// <summary>
    /// Stays null until a download reports DownloadComplete, which is what the ten-second wait
    /// after DownloadParameters polls for.
    /// </summary>
    static ParameterSet readSet;
    static bool offline;

    /// <summary>
    /// Needs at least one argument, and a port name as the second for a serial protocol; indexing
    /// args[0] throws when there are none.
    /// </summary>
    public static void Main(string[] args)
    {
        comms.RegisterLogMessageDelegate(message => Console.WriteLine("log: " + message));
        // Any key not listed falls back to the key itself, so a message with no text here still
        // shows something.
        comms.RegisterGetMessageDelegate(key => key switch
        {
            "log_com_port_message" => "Cannot open port [comx]",
            "log_sent_message" => "Sent [mm]",
            "log_received_message" => "Received [mm]",
            "log_no_response" => "No response from starter",
            "log_comms_fail" => "Communication with starter failed",
            "log_apbinary_address_message" => "AP Binary talks to address 20 only, not [aa]",
            "log_invalid_response" => "Invalid response: ",
            _ => key,
        });
        comms.NetworkStatusEvent += (s, e) => Console.WriteLine($"network: {e.Mode} {e.ErrorMessage}");
        comms.NetSearchEvent += (s, e) =>
        {
            if (e.StarterFound)
            {
                Console.WriteLine($"found starter {e.Address}: product {e.ProductCode}, model {e.ModelIndex}");
                lock (found) found.Add(e.Address);
            }
            searchDone |= e.SearchComplete;
        };
        comms.StateChangeEvent += (s, e) => Console.WriteLine($"starter {e.Address}: {e.State} trip {e.TripCode}");
        comms.LiveDataEvent += (s, e) =>
            Console.WriteLine($"live {e.Address}: {e.StarterState} {e.Current} A {e.Temperature} C trip {e.TripCode}");
        comms.ParameterDownloadEvent += (s, e) =>
        {
            Console.WriteLine($"reading parameters: {e.Percent}%");
            // Only the final event carries the set, so readSet is assigned once and that ends the
            // wait.
            if (e.DownloadComplete) readSet = e.ParamSet;
        };
        comms.SingleParameterUploadEvent += (s, e) =>
            Console.WriteLine($"wrote {e.ParameterName}: {(e.UploadError ? "failed" : "done")}");

        int[] addresses;
        offline = args[0] == "offline";
        if (offline)
        {
            comms.SetMode(CommsMode.Offline);
            // The remaining arguments are the addresses, e.g. offline 1 2 gives {1, 2}; no search
            // runs, so the list is used as given.
            addresses = args.Skip(1).Select(int.Parse).ToArray();
        }
        else
        {
            // Protocol, port and baud rate are all set before the mode goes Online, and the search
            // starts only after that.
            comms.SetProtocol(args[0]);
            comms.SetComPort(args[1]);
            comms.SetBaudRate(9600);
            comms.SetMode(CommsMode.Online);
            comms.StartNetSearch();
            // Gives up after 30 seconds even if no SearchComplete came, and uses whatever
            // addresses were found by then.
            Wait(30000, () => searchDone);
            lock (found) addresses = found.ToArray();
        }
        if (addresses.Length == 0)
        {
            Console.WriteLine("no starters");
            comms.Shutdown();
            return;
        }

        // Each starter gets its own fresh template and product code 7.
        foreach (int address in addresses)
            comms.PollStarter(new NetStarterInfo { Address = address, ProductCode = 7, ParamSet = ParameterTemplate() });
        int active = addresses[0];
        // Carries on after two seconds whether or not the first starter came online.
        Wait(2000, () => comms.IsStarterOnline(active));
        comms.SetActiveStarter(active);
        // A condition that is never true turns Wait into a fixed pause that still pumps messages
        // when offline.
        Wait(1000, () => false);
        comms.SendCommand(StarterCommand.Start, active);
        Wait(3000, () => false);
        comms.SendCommand(StarterCommand.Stop, active);
        Wait(1500, () => false);

        comms.DownloadParameters(ParameterTemplate(), active, false);
        Wait(10000, () => readSet != null);
        // If no set arrived within ten seconds readSet is null, and the empty array makes the loop
        // print nothing.
        foreach (ParameterRecord p in readSet?.ParameterGroups.SelectMany(g => g.ParameterList) ?? new ParameterRecord[0])
            Console.WriteLine($"parameter {p.Name} = {p.Setting}");

        // Writes 30 to parameter index 1; the name only labels the SingleParameterUploadEvent that
        // reports the result.
        comms.UploadParameter(1, 30, "Start Ramp Time", active);
        Wait(2000, () => false);
        comms.Shutdown();
    }

    /// <summary>
    /// Waits until done or the time is up, running the message loop for the simulator's timers
    /// (it needs a display; the serial protocols don't).
    /// </summary>
    static void Wait(int milliseconds, Func<bool> done)
    {
        var watch = Stopwatch.StartNew();
        // done is checked first, so a condition that already holds returns at once; otherwise it
        // is checked about every 20 ms, e.g. about 50 passes for a 1000 ms pause.
        while (!done() && watch.ElapsedMilliseconds < milliseconds)
        {
            if (offline) Application.DoEvents();
            Thread.Sleep(20);
        }
    }

    // Revision 1: the parameters revision of the starters that stubs/StarterDevice plays.
    static ParameterSet ParameterTemplate() => new ParameterSet
    {
        ParametersRevision = 1,
        ParameterGroups = new[]
        {
            new ParamGroupRecord
            {
                // Two groups of records under revision 1, the revision a connect compares with the
                // starter's own parameters revision.
                ParameterList = new[]
                {
                    new ParameterRecord { Name = "Motor FLA", RegisteredID = RegisteredParameterID.FLA_SETTING, Setting = 40 },
                    new ParameterRecord { Name = "Start Ramp Time", RegisteredID = RegisteredParameterID.START_RAMP_TIME, Setting = 1000 },
                    new ParameterRecord { Name = "Current Limit", RegisteredID = RegisteredParameterID.CURRENT_LIMIT, Setting = 350 },
                },
            },
            new ParamGroupRecord
            {
                ParameterList = new[]
                {
                    new ParameterRecord { Name = "Locked Rotor Time", RegisteredID = RegisteredParameterID.LOCKED_ROTOR_TIME_LIMIT, Setting = 5000 },
                    new ParameterRecord { Name = "Stop Ramp Time", RegisteredID = RegisteredParameterID.STOP_RAMP_TIME, Setting = 1000 },
                },
            },
        },
    };
}
