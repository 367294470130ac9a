/*
 * Simulates a starter at one address by forwarding commands to a SoftStarter.StarterEngine. The
 * engine raises an event when its current changes, and this class caches that value for Current;
 * TripCode is read live from the engine. Start and stop commands fetch ramp times, FLA, current
 * limit and locked-rotor time through the supplied delegate on every call. A ParamSet assigned
 * later therefore takes effect at the next command.
 */
using WMDatabase;

namespace WMComms;

public partial class SimStarter
{
    private SoftStarter.StarterEngine starterEngine;
    private ParameterSet parameterSet;
    private int address;
    private StarterStatus state = StarterStatus.Stopped;
    /// <summary>
    /// lastState starts as Error while state starts as Stopped, so the two differ from construction
    /// on.
    /// </summary>
    private StarterStatus lastState = StarterStatus.Error;
    private int current;
    private int modelIndex;
    private int productCode;
    private GetParamValueDelegate getParamValueDelegate;

    /// <summary>
    /// The engine receives address by value, so setting Address later does not change the engine's
    /// copy.
    /// </summary>
    public SimStarter(int address, int pModelIndex, int pProductCode, ParameterSet paramSet, GetParamValueDelegate pGetParamValueDelegate)
    {
        modelIndex = pModelIndex;
        productCode = pProductCode;
        starterEngine = new SoftStarter.StarterEngine(address);
        starterEngine.StarterStateChangeEvent += OnStarterStateChange;
        starterEngine.StarterCurrentChangeEvent += OnStarterCurrentChange;
        parameterSet = paramSet;
        this.address = address;
        getParamValueDelegate = pGetParamValueDelegate;
    }

    public void ForceTrip(int tripCode)
    {
        starterEngine.ForceTrip(tripCode);
    }

    public int Address
    {
        get
        {
            return address;
        }
        set
        {
            address = value;
        }
    }

    public StarterStatus LastState
    {
        get
        {
            return lastState;
        }
        set
        {
            lastState = value;
        }
    }

    public int Current
    {
        get
        {
            return current;
        }
    }

    public ParameterSet ParamSet
    {
        get
        {
            return parameterSet;
        }
        set
        {
            parameterSet = value;
        }
    }

    public int TripCode
    {
        get
        {
            return starterEngine.TripCode;
        }
    }

    private void OnStarterCurrentChange(int newCurrent)
    {
        // Current holds the last value the engine reported, or 0 before any report.
        current = newCurrent;
    }

    private void OnStartCommand()
    {
        // Each value is looked up with the current parameterSet, productCode and modelIndex. The
        // delegate's results go to Start unconverted, in the order ramp time, FLA, limit, stall
        // time.
        int timeMs = getParamValueDelegate(RegisteredParameterID.START_RAMP_TIME, parameterSet, productCode, modelIndex);
        int fla = getParamValueDelegate(RegisteredParameterID.FLA_SETTING, parameterSet, productCode, modelIndex);
        int limit = getParamValueDelegate(RegisteredParameterID.CURRENT_LIMIT, parameterSet, productCode, modelIndex);
        int stalltime = getParamValueDelegate(RegisteredParameterID.LOCKED_ROTOR_TIME_LIMIT, parameterSet, productCode, modelIndex);
        starterEngine.Start(timeMs, fla, limit, stalltime);
    }

    private void OnStopCommand()
    {
        // The stop ramp time is read fresh for every stop.
        int timeMs = getParamValueDelegate(RegisteredParameterID.STOP_RAMP_TIME, parameterSet, productCode, modelIndex);
        starterEngine.Stop(timeMs);
    }
}
