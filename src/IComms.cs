/*
 * Delegates and the interface through which a host drives a starter network. The two callback
 * delegates let the library log and fetch message texts from the host; the handler delegates type
 * the events by which results come back. Calls such as SendCommand only post a request and return,
 * so the host learns the outcome from the matching event, e.g. ParameterDownloadEvent for
 * DownloadParameters.
 */
using System.Collections.Generic;
using System.Text;

namespace WMComms
{
    /// <summary>
    /// Callback through which the comms library writes a message to the host's log.
    /// </summary>
    public delegate void LogMessageDelegate(string message);

    /// <summary>
    /// Callback through which the comms library asks the host for the text of a message key.
    /// </summary>
    public delegate string GetMessageDelegate(string key);

    public delegate void LiveDataHandler(object sender, LiveDataEventArgs e);
    public delegate void StateChangeHandler(object sender, StarterStateChangeEventArgs e);
    public delegate void NetSearchHandler(object sender, NetSearchEventArgs e);
    public delegate void ParameterDownloadHandler(object sender, ParamDownloadEventArgs e);
    public delegate void ParameterUploadHandler(object sender, ParamUploadEventArgs e);
    /// <summary>
    /// Shares ParamUploadEventArgs with the full upload; the separate event lets a handler tell one
    /// write apart from a set transfer.
    /// </summary>
    public delegate void SingleParameterUploadHandler(object sender, ParamUploadEventArgs e);
    public delegate void SingleParameterDownloadHandler(object sender, ParamDownloadEventArgs e);
    public delegate void NetworkStatusHandler(object sender, NetworkStatusEventArgs e);
    public delegate void RegisterDataHandler(object sender, RegisterEventArgs e);
    public delegate void ReadTextHandler(object sender, ReadTextEventArgs e);
    public delegate void CommsErrorHandler(object sender, CommsErrorEventArgs e);

    /// <summary>
    /// The calls and events that CommsManager forwards to the active protocol.
    /// </summary>
    public interface IComms
    {
        void Initialise();
        bool SetMode(CommsMode mode);
        void SetProductList(WMDatabase.ProductRecord[] productList);
        bool SetBaudRate(int baudRate);
        bool SetComPort(string portName);
        /// <summary>
        /// The Modbus implementation keeps the value and uses it when the port next opens.
        /// </summary>
        bool SetNetworkParity(ParitySetting setting);
        void EnableComms();
        void DisableComms();
        void SetCommsRetryCounter(int retryCount);
        void SetActiveStarter(int Address);
        void ClearActiveStarter();
        /// <summary>
        /// Returns at once; the worker carries the command out later, and the new state shows in
        /// the next live data or state change.
        /// </summary>
        void SendCommand(StarterCommand command, int Address);
        void SendGroupCommand(StarterCommand Command, List<int> Addresses);
        void DownloadParameters(WMDatabase.ParameterSet psTemplate, int StarterAddress, bool checkParamLimits);
        void CancelParamDownload();
        void UploadParameters(WMDatabase.ParameterSet ps, int StarterAddress);
        /// <summary>
        /// parameterIndex is the parameter's place, from 0, in the list the protocol builds from
        /// its set; parameterName only labels the resulting event.
        /// </summary>
        void UploadParameter(int parameterIndex, int parameterValue, string parameterName, int starterAddress);
        void DownloadParameter(int parameterIndex, int starterAddress, string parameterName);
        void ReadRegisters(int starterAddress, int startingRegister, int registerCount);
        void ReadText(int starterAddress, int primaryAddressPntr, int supplementaryIndex,
            int startingRegister, int secondaryAddressPntr, Encoding encoding);
        void CancelParamUpload();
        void StartNetSearch();
        void CancelNetSearch();
        void PollStarter(NetStarterInfo netStarterInfo);
        void RemoveNetStarter(int address);
        void UpdateSixWireFlag(int address, bool sixWireEnabled);
        bool IsStarterOnline(int address);
        void SimulateTrip(int address, int tripCode);
        void RegisterLogMessageDelegate(LogMessageDelegate logCallback);
        void RegisterGetMessageDelegate(GetMessageDelegate logCallback);
        void Shutdown();

        event LiveDataHandler LiveDataEvent;
        event StateChangeHandler StateChangeEvent;
        event NetSearchHandler NetSearchEvent;
        event ParameterDownloadHandler ParameterDownloadEvent;
        event ParameterUploadHandler ParameterUploadEvent;
        event SingleParameterUploadHandler SingleParameterUploadEvent;
        event SingleParameterDownloadHandler SingleParameterDownloadEvent;
        event NetworkStatusHandler NetworkStatusEvent;
        event RegisterDataHandler RegisterDataEvent;
        event ReadTextHandler ReadTextEvent;

        /// <summary>
        /// Write-only: the host can switch traffic logging but cannot read the setting back.
        /// </summary>
        bool LogNetworkTraffic { set; }
    }
}
