namespace WMComms
{
    /// <summary>
    /// The protocols name some values in more than one way; names that mean one thing share one
    /// value.
    /// </summary>
    public enum CommsMode
    {
        Online,
        ONLINE = Online,
        Offline,
        OFFLINE = Offline,
        Error,
        COMMS_ERROR = Error,
        Simulation,
        Unpowered,
        commsDataLoggerMode,
    }

    public enum StarterStatus
    {
        // A starter that is off the network or not answering; Error is a starter with no valid
        // state yet.
        Offline,
        OFFLINE = Offline,
        starter_off = Offline,
        Disconnected = Offline,
        Error = Offline,
        Connecting,
        WAITING = Connecting,
        starter_flying,
        Stopped,
        Starting,
        Running,
        Stopping,
        Tripped,
    }

    public enum StarterCommand
    {
        Start,
        Stop,
        Reset,
        QuickStop,
        Trip,
    }

    /// <summary>
    /// Values are the Win32 DCB parity codes that a port opens with.
    /// </summary>
    public enum ParitySetting
    {
        None = 0,
        Odd = 1,
        Even = 2,
    }

    public enum CommsErrorType
    {
        ComPortError,
        ErrorType_COMM_INIT = ComPortError,
        NET_CONFIG = ComPortError,
        StarterError,
        STARTER_OFFLINE = StarterError,
        ErrorType_NOT_BINARY,
    }

    public enum CommsErrorOutput
    {
        MessageBox,
        ErrorOutput_COMM_DLG = MessageBox,
        LOGGING,
        ErrorOutput_NOT_BINARY,
    }
}
