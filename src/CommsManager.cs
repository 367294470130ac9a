using System;
using System.Collections.Generic;
using System.Text;
using WMComms.ZenleDorAsciiProtocol;
using WMComms.APBinary;
using WMComms.ModbusProtocol;

namespace WMComms
{
    /// <summary>
    /// Facade over one interchangeable IComms protocol at a time; every call is forwarded to the
    /// active protocol and every protocol event is re-raised with this object as sender, so
    /// subscribers never need re-attaching when the protocol changes.
    /// </summary>
    public class CommsManager : IComms
    {
        // The following are private and protected events that need to be raised by this
        // i.e. they are caught by the various protocol variants and passed up to here

        #region Private data members

        private IComms activeProtocol;
        /// <summary>
        /// Compared against protocol names to decide whether SetProtocol can skip rebuilding; holds
        /// "SimStarter" while the simulator is active.
        /// </summary>
        private string activeProtocolName;
        /// <summary>
        /// Stored by SetComPort even when no protocol is active.
        /// </summary>
        private string comPort;
        /// <summary>
        /// Handed to each protocol when it is created, so a list set before SetProtocol reaches the
        /// next protocol built.
        /// </summary>
        private WMDatabase.ProductRecord[] winMasterProducts;
        /// <summary>
        /// Both callbacks are kept here so that each newly created protocol can be given them in
        /// SetProtocol; register them before selecting a protocol.
        /// </summary>
        private LogMessageDelegate logMessageDelegate;
        private GetMessageDelegate getMessageDelegate;
        /// <summary>
        /// The protocol, and its name, that SetMode(Offline) replaced with the simulator; Online
        /// and Unpowered make it active again.
        /// </summary>
        private IComms onlineProtocol;
        private string onlineProtocolName;

        // flag to indicate if simulated protocol active
        private bool simStarterActive;

        #endregion

        #region Constructor

        /// <summary>
        /// Default constructor
        /// </summary>
        public CommsManager()
        {
            activeProtocol = null;
            activeProtocolName = "";
            simStarterActive = false;
        }
        #endregion

        #region Methods

        /// <summary>
        /// Initialises the CommsManager class
        /// </summary>
        public virtual void Initialise()
        {
        }

        /// <summary>
        /// Set the operating mode
        /// </summary>
        /// <param name="mode">Required mode</param>
        /// <returns>True if operation succeeded otherwise false</returns>
        public virtual bool SetMode(CommsMode mode)
        {
            bool result = false;
            NetworkStatusEventArgs args = null;
            NetworkStatusEventArgs modeArgs = null;

            // If offline mode selected (for simulation)
            // Start the simulation protocol
            if (mode == CommsMode.Offline)
            {
                // The protocol in use, if any, is kept for Online and Unpowered to restore.
                if (activeProtocolName != "SimStarter")
                {
                    onlineProtocol = activeProtocol;
                    onlineProtocolName = activeProtocolName;
                }

                // Offline always ends with the simulator active: an existing non-simulator
                // protocol is swapped out, and a missing one is created. If the simulator is
                // already active, nothing is rebuilt.
                if (activeProtocol != null && activeProtocolName != "SimStarter")
                {
                    SetProtocol("SimStarter");
                }
                else if (activeProtocol == null)
                {
                    SetProtocol("SimStarter");
                }

                // Offline is reported from here rather than by the simulator, so listeners get it
                // even when the simulator was already running.
                modeArgs = new NetworkStatusEventArgs(CommsMode.Offline);

                // Set after SetProtocol, so Online and Unpowered know they must leave simulation
                // first.
                this.simStarterActive = true;

                OnNetworkStatusEvent(this, modeArgs);

                result = true;
            }
            // If returning to online mode, need to restore normal protocol
            else if (mode == CommsMode.Online)
            {
                // While simulating, Online first makes the protocol that the simulator replaced
                // active again; that protocol then goes online and reports it, and only with none
                // to restore is the Online event raised here.
                if (simStarterActive)
                {
                    // Generate online mode changed event
                    args = new NetworkStatusEventArgs(CommsMode.Online);

                    // Reactivate the original protocol and shutdown simulation
                    ReactivateOnlineProtocol();
                    // Cleared before the event is raised, so handlers that query state see online
                    // mode.
                    simStarterActive = false;

                    if (activeProtocol != null)
                    {
                        result = activeProtocol.SetMode(mode);
                    }
                    else
                    {
                        // Raise network event
                        OnNetworkStatusEvent(this, args);
                    }
                }
                else
                {
                    // Pass mode to the currently selected protocol
                    if (activeProtocol != null)
                    {
                        // The protocol's own result is returned, as it is after simulation.
                        result = activeProtocol.SetMode(mode);
                    }
                }
            }
            else if (mode == CommsMode.Unpowered)
            {
                // Pass mode to the currently selected protocol
                if (activeProtocol != null)
                {
                    // Unpowered first leaves simulation for the protocol that the simulator
                    // replaced, then passes Unpowered on, so the simulation flag never stays set
                    // under Unpowered.
                    if (simStarterActive)
                    {
                        // Reactivate the original protocol and shutdown simulation
                        ReactivateOnlineProtocol();
                        simStarterActive = false;
                    }

                    result = (activeProtocol != null) && activeProtocol.SetMode(mode);
                }
            }

            // False for any mode other than the three handled, or when no protocol is active for
            // Online and Unpowered.
            return result;
        }

        /// <summary>
        /// Set the product database
        /// </summary>
        /// <param name="productList">New product database</param>
        public virtual void SetProductList(WMDatabase.ProductRecord[] productList)
        {
            // Only stored; a protocol that is already active does not receive the new list until
            // SetProtocol creates the next one.
            winMasterProducts = productList;
        }

        /// <summary>
        /// Get com ports
        /// </summary>
        /// <returns>Array containing names of all available com ports</returns>
        public virtual string[] GetComPorts()
        {
            return ManagedComPort.GetPortNames();
        }

        /// <summary>
        /// Get baud rate
        /// </summary>
        /// <returns>Array of valid baud rates</returns>
        public virtual int[] GetBaudRates()
        {
            int[] baudRates = null;

            // Fixed list offered to the user; SetBaudRate does not check its argument against it.
            baudRates = new int[3];

            baudRates[0] = 9600;
            baudRates[1] = 19200;
            baudRates[2] = 38400;

            return (baudRates);
        }

        /// <summary>
        /// Set baud rate
        /// </summary>
        /// <param name="baudRate">New requested baud rate</param>
        /// <returns>True if operation succeeded otherwise False</returns>
        public virtual bool SetBaudRate(int baudRate)
        {
            if (activeProtocol != null)
            {
                activeProtocol.SetBaudRate(baudRate);
            }

            // Always true; the protocol's result, and whether any protocol exists, are not
            // reported.
            return (true);
        }
        
        /// <summary>
        /// Set com port
        /// </summary>
        /// <param name="portName">New com port name</param>
        /// <returns>True if operation succeeded otherwise False</returns>
        public virtual bool SetComPort(string portName)
        {
            bool result = false;

            if (activeProtocol != null)
            {
                // False when no protocol is active, yet the port name is still kept below.
                result = activeProtocol.SetComPort(portName);
            }

            // Save com port for setting protocol
            comPort = portName;

            return (result);
        }

        /// <summary>
        /// Set the required parity on the communications network
        /// </summary>
        /// <param name="setting">New parity setting</param>
        /// <returns></returns>
        public virtual bool SetNetworkParity(ParitySetting setting)
        {
            // Pass new network setting to the protocol
            // NB Only needed for the ASCII protocol in which response is linked to
            // the parity used to send the request
            if (activeProtocol != null)
            {
                activeProtocol.SetNetworkParity(setting);
            }
            // Always true, whether or not a protocol received the setting.
            return (true);
        }

        /// <summary>
        /// Get starter protocols
        /// </summary>
        /// <returns>String array containing all available starter protocols</returns>
        public virtual string[] GetProtocols()
        {
            string[] protocols = null;

            // The simulator name is left out on purpose: it is chosen only through
            // SetMode(Offline), never by the user.
            protocols = new string[3];
            protocols[0] = APBinary.ZenleDorBinary.ProtocolName;
            protocols[1] = ZenleDorASCII.ProtocolName;
            protocols[2] = WMComms.ModbusProtocol.Modbus.ProtocolName;

            return (protocols);
        }

        /// <summary>
        /// Set protocol 
        /// </summary>
        /// <param name="protocolName">Name of required protocol</param>
        /// <returns>True if operation succeeded otherwise False</returns>
        public virtual bool SetProtocol(string protocolName)
        {
            // Asking for the protocol already running returns true without shutting down or
            // rebuilding it, so its state and event subscriptions stay as they are.
            bool result = false;

            // A name that matches no protocol changes nothing
            if (protocolName != "SimStarter" && Array.IndexOf(GetProtocols(), protocolName) < 0)
            {
                return (false);
            }

            if (activeProtocol != null)
            {
                // If protocol is already active should ignore request to change
                if (activeProtocolName == protocolName)
                {
                    result = true;
                }
            }

            if (!result)
            {
                // If a protocol is currently active need to shut it down first
                if (activeProtocol != null)
                {
                    // The old protocol is shut down before the new one is created so both never
                    // hold the serial link at once; its handlers are not removed, so any events it
                    // still raises are forwarded.
                    activeProtocol.Shutdown();
                }

                // Active the required protocol
                // NB Protocols have a method "Initialise" however since do not have a common base class
                // need to explictly call type specific constructor to get 'new' instance, then call it's
                // initialise method **/
                if (protocolName == "SimStarter")
                {
                    //New for Offline mode simulation as of 3.6.0
                    activeProtocol = new SimStarterManager();
                }
                else if (protocolName == ZenleDorBinary.ProtocolName)
                {
                    // Type names are compared through each class's ProtocolName constant, so the
                    // strings from GetProtocols match here.
                    activeProtocol = new APBinary.ZenleDorBinary();
                }
                else if (protocolName == ZenleDorASCII.ProtocolName)
                {
                    activeProtocol = new ZenleDorASCII();
                }
                else if (protocolName == Modbus.ProtocolName)
                {
                    activeProtocol = new Modbus();
                }

                // Save currently selected protocol name
                activeProtocolName = protocolName;

                // Pass current product list
                activeProtocol.SetProductList(this.winMasterProducts);

                // Pass saved com port
                activeProtocol.SetComPort(comPort);

                // Installed event handlers for events raised by the new protocol variant
                activeProtocol.NetworkStatusEvent += new NetworkStatusHandler(OnNetworkStatusEvent);
                // Every event is hooked before Initialise so that events raised while initialising
                // are not lost.
                activeProtocol.LiveDataEvent += new LiveDataHandler(OnLiveData);
                activeProtocol.NetSearchEvent += new NetSearchHandler(OnNetSearchUpdate);
                activeProtocol.StateChangeEvent += new StateChangeHandler(OnStarterStateChange);
                activeProtocol.RegisterDataEvent += new RegisterDataHandler(OnRegisterDataEvent);
                activeProtocol.ReadTextEvent += new ReadTextHandler(OnReadTextEvent);
                activeProtocol.ParameterUploadEvent += new ParameterUploadHandler(OnParamUploadEvent);
                activeProtocol.SingleParameterUploadEvent += new SingleParameterUploadHandler(OnSingleParamUploadEvent);
                activeProtocol.SingleParameterDownloadEvent += new SingleParameterDownloadHandler(OnSingleParamDownloadEvent);
                activeProtocol.ParameterDownloadEvent += new ParameterDownloadHandler(OnParamDownloadEvent);
                
                // Register DM log message callback
                activeProtocol.RegisterLogMessageDelegate(logMessageDelegate);
                // Callbacks registered later through this class are not passed on to an existing
                // protocol; only the next one created gets them.
                activeProtocol.RegisterGetMessageDelegate(getMessageDelegate);

                // Now initialise the protocol
                activeProtocol.Initialise();

                // Reached only after a new protocol is built; callers cannot tell a rebuild from
                // an unchanged protocol by the result.
                result = true;
            }
            return (result);
        }

        /// <summary>
        /// Enable communications
        /// </summary>
        public virtual void EnableComms()
        {
            if (activeProtocol != null)
            {
                activeProtocol.EnableComms();
            }
        }

        /// <summary>
        /// Disable communications
        /// </summary>
        public virtual void DisableComms()
        {
            if (activeProtocol != null)
            {
                activeProtocol.DisableComms();
            }
        }

        /// <summary>
        /// Sets the value for the number of times the comms manager should retry
        /// if a comms error occurs.  Only applicable to the active protocol so should
        /// be saved for when a new protocol is selected.
        /// </summary>
        /// <param name="retryCount"></param>
        public virtual void SetCommsRetryCounter(int retryCount)
        {
            if (activeProtocol != null)
            {
                activeProtocol.SetCommsRetryCounter(retryCount);
            }
        }

        /// <summary>
        /// Specifies which starter to include in the response to a powerup/broadcast
        /// </summary>
        /// <param name="Address">Address of the starter that is to be control activated</param>
        public virtual void SetActiveStarter(int Address)
        {
            if (activeProtocol != null)
            {
                activeProtocol.SetActiveStarter(Address);
            }
        }

        /// <summary>
        /// Specifies no active starter for the network powerup/broadcast message
        /// </summary>
        public virtual void ClearActiveStarter()
        {
            if (activeProtocol != null)
            {
                activeProtocol.ClearActiveStarter();
            }
        }

        /// <summary>
        /// Send a command to a starter
        /// </summary>
        /// <param name="command">Command to send</param>
        /// <param name="Address">Starter address to send command to</param>
        public virtual void SendCommand(StarterCommand command, int Address)
        {
            if (activeProtocol != null)
            {
                activeProtocol.SendCommand(command, Address);
            }
        }

        /// <summary>
        /// Sends a command to multiple starters
        /// </summary>
        /// <param name="Command">Command to send</param>
        /// <param name="Addresses">List of starter addresses to send command to</param>
        public virtual void SendGroupCommand(StarterCommand Command, List<int> Addresses)
        {
            if (activeProtocol != null)
            {
                activeProtocol.SendGroupCommand(Command, Addresses);
                
            }
        }

        /// <summary>
        /// Download parameter set to starter
        /// </summary>
        /// <param name="psTemplate">Parameter set to be downloaded</param>
        /// <param name="StarterAddress">Starter address to download parameters to</param>
        /// <param name="checkParamLimits">Defines whether starter rating limits should be verified
        /// before downloading.</param>
        public virtual void DownloadParameters(WMDatabase.ParameterSet psTemplate, int StarterAddress, bool checkParamLimits)
        {
            if (activeProtocol != null)
            {
                activeProtocol.DownloadParameters(psTemplate, StarterAddress, checkParamLimits);
            }
        }

        /// <summary>
        /// Cancel parameter download in progress
        /// </summary>
        public virtual void CancelParamDownload()
        {
            if (activeProtocol != null)
            {
                activeProtocol.CancelParamDownload();
            }
        }

        /// <summary>
        /// Upload parameter set from starter
        /// </summary>
        /// <param name="ps">Parameter set to read</param>
        /// <param name="StarterAddress">Starter address to upload from</param>
        public virtual void UploadParameters(WMDatabase.ParameterSet ps, int StarterAddress)
        {
            if (activeProtocol != null)
            {
                activeProtocol.UploadParameters(ps, StarterAddress);
            }
        }

        /// <summary>
        /// Upload a single parameter
        /// </summary>
        /// <param name="parameterIndex">Index number of parameter in parameter set</param>
        /// <param name="parameterValue">Value of the uploaded parameter</param>
        /// <param name="parameterName">Name of the uploaded parameter</param>
        /// <param name="starterAddress">Starter address to upload from</param>
        public virtual void UploadParameter(int parameterIndex, int parameterValue, string parameterName, int starterAddress)
        {
            if (activeProtocol != null)
            {
                activeProtocol.UploadParameter(parameterIndex, parameterValue, parameterName, starterAddress);
            }
        }

        /// <summary>
        /// Download a single parameter
        /// </summary>
        /// <param name="parameterIndex">Index number of parameter in parameter set</param>
        /// <param name="starterAddress">Starter address to download</param>
        /// <param name="parameterName">Name of parameter to download</param>
        public virtual void DownloadParameter(int parameterIndex, int starterAddress, string parameterName)
        {
            if (activeProtocol != null)
            {
                activeProtocol.DownloadParameter(parameterIndex, starterAddress, parameterName);
            }
        }

        /// <summary>
        /// Upload current state, trip code, actual phase currents/voltages and starter ID
        /// </summary>
        /// <param name="starterAddress"></param>
        /// <param name="startingRegister"></param>
        /// <param name="registerCount"></param>
        public virtual void ReadRegisters(int starterAddress, int startingRegister, int registerCount)
        {
            if (activeProtocol != null)
            {
                activeProtocol.ReadRegisters(starterAddress, startingRegister, registerCount);
            }
        }

        /// <summary>
        /// Request a trip, notification or warning text from a starter
        /// </summary>
        /// <param name="starterAddress">Starter address to read from</param>
        /// <param name="primaryAddressPntr">Pointer specifying the primary text address areas</param>
        /// <param name="supplementaryIndex">Supplementary index, used for selecting between 
        /// the 3 trip or 3 notification registers for a specific starter and index</param>
        /// <param name="startingRegister">The start of the register address from where the text will be uploaded</param>
        /// <param name="secondaryAddressPntr">Pointer specifying the secondary text address area</param>
        /// <param name="encoding">Type of encoding (ie: string, unicode)</param>
        public virtual void ReadText(int starterAddress, int primaryAddressPntr, int supplementaryIndex,
            int startingRegister, int secondaryAddressPntr, Encoding encoding)
        {
            if (activeProtocol != null)
            {
                activeProtocol.ReadText(starterAddress, primaryAddressPntr, supplementaryIndex, startingRegister,
                    secondaryAddressPntr, encoding);
            }
        }

        /// <summary>
        /// Cancel parameter upload in progress
        /// </summary>
        public virtual void CancelParamUpload()
        {
            if (activeProtocol != null)
            {
                activeProtocol.CancelParamUpload();
            }
        }

        #region Methods to control network search and status

        /// <summary>
        /// Forwarded to the active protocol; results come back through NetSearchEvent.
        /// </summary>
        public virtual void StartNetSearch()
        {
            if (activeProtocol != null)
            {
                activeProtocol.StartNetSearch();
            }
        }

        /// <summary>
        /// Abort an in-progress Net search
        /// </summary>
        public virtual void CancelNetSearch()
        {
            if (activeProtocol != null)
            {
                activeProtocol.CancelNetSearch();
            }
        }

        /// <summary>
        /// Poll a single starter for status/product data
        /// </summary>
        /// <param name="netStarterInfo"></param>
        public virtual void PollStarter(NetStarterInfo netStarterInfo)
        {
            if (activeProtocol != null)
            {
                activeProtocol.PollStarter(netStarterInfo);
            }
        }

        /// <summary>
        /// Remove an entry from the NetStarter database
        /// </summary>
        /// <param name="address"></param>
        public virtual void RemoveNetStarter(int address)
        {
            if (activeProtocol != null)
            {
                activeProtocol.RemoveNetStarter(address);
            }
        }

        /// <summary>
        /// Forwarded to the active protocol; does nothing when none is selected.
        /// </summary>
        public virtual void UpdateSixWireFlag(int address, bool sixWireEnabled)
        {
            if (activeProtocol != null)
            {
                activeProtocol.UpdateSixWireFlag(address, sixWireEnabled);
            }
        }

        /// <summary>
        /// Enquire whether a starter is marked as online
        /// </summary>
        /// <param name="address"></param>
        /// <returns>true if starter is marked as online</returns>
        public virtual bool IsStarterOnline(int address)
        {
            bool result = false;

            if (activeProtocol != null)
            {
                // False when no protocol is active, which callers cannot tell apart from an
                // offline starter.
                result = activeProtocol.IsStarterOnline(address);
            }

            return (result);
        }

        /// <summary>
        /// Used to simulate trips for a starter. (eg: SIM /t 9)
        /// </summary>
        /// <param name="address">Network address of starter to simulated the trip.</param>
        /// <param name="tripCode">Starter trip code to simulate. Use 0 to clear any active trip.</param>
        public virtual void SimulateTrip(int address, int tripCode)
        {
            if (activeProtocol != null)
            {
                activeProtocol.SimulateTrip(address, tripCode);
            }
        }
        #endregion

        /// <summary>
        /// Register log callback
        /// </summary>
        /// <param name="logCallback"></param>
        public virtual void RegisterLogMessageDelegate(LogMessageDelegate logCallback)
        {
            this.logMessageDelegate = logCallback;
        }

        /// <summary>
        /// Register get message callback
        /// </summary>
        /// <param name="logCallback"></param>
        public virtual void RegisterGetMessageDelegate(GetMessageDelegate logCallback)
        {
            this.getMessageDelegate = logCallback;
        }

        /// <summary>
        /// Protocol event handlers stay attached after shutdown; the active protocol is kept, so a
        /// later SetProtocol will shut it down again.
        /// </summary>
        public virtual void Shutdown()
        {
            if (activeProtocol != null)
            {
                activeProtocol.Shutdown();
            }
        }

        /// <summary>
        /// Shuts the simulator down and makes the protocol that it replaced active again (none if
        /// there was none); a protocol chosen while simulating stays.
        /// </summary>
        private void ReactivateOnlineProtocol()
        {
            if (activeProtocolName == "SimStarter")
            {
                activeProtocol.Shutdown();
                activeProtocol = onlineProtocol;
                activeProtocolName = onlineProtocolName;
            }
        }

        #endregion

        #region Events

        /// <summary>
        /// Event raised whenever a starter publishes live operating data
        /// </summary>
        public virtual event LiveDataHandler LiveDataEvent;

        protected virtual void raise_LiveDataEvent(object sender, LiveDataEventArgs e)
        {
            // The delegate is copied to a local before the null check, so an unsubscribe on
            // another thread between the check and the call cannot cause a null call. The other
            // raise methods use the same pattern.
            LiveDataHandler handlers = LiveDataEvent;
            if (handlers != null)
            {
                handlers(sender, e);
            }
        }

        /// <summary>
        /// Used to notify the GUI that a net search has 
        /// been completed. 
        /// </summary>
        public virtual event NetSearchHandler NetSearchEvent;

        protected virtual void raise_NetSearchEvent(object sender, NetSearchEventArgs e)
        {
            NetSearchHandler handlers = NetSearchEvent;
            if (handlers != null)
            {
                handlers(sender, e);
            }
        }

        #endregion


        #region ComTIG Events

        /// <summary>
        /// Raised by the ComTIG when a parameter download to a starter has completed (successfully or not)
        /// </summary>
        public virtual event ParameterDownloadHandler ParameterDownloadEvent;

        protected virtual void raise_ParameterDownloadEvent(object sender, ParamDownloadEventArgs e)
        {
            ParameterDownloadHandler handlers = ParameterDownloadEvent;
            if (handlers != null)
            {
                handlers(sender, e);
            }
        }

        /// <summary>
        /// Raised by the ComTIG when a parameter upload from a starter has completed (successfully or not)
        /// </summary>
        public virtual event ParameterUploadHandler ParameterUploadEvent;

        protected virtual void raise_ParameterUploadEvent(object sender, ParamUploadEventArgs e)
        {
            ParameterUploadHandler handlers = ParameterUploadEvent;
            if (handlers != null)
            {
                handlers(sender, e);
            }
        }

        /// <summary>
        /// Raised by the ComTIG when a single parameter upload from a starter has completed (successfully or not)
        /// </summary>
        public virtual event SingleParameterUploadHandler SingleParameterUploadEvent;

        protected virtual void raise_SingleParameterUploadEvent(object sender, ParamUploadEventArgs e)
        {
            SingleParameterUploadHandler handlers = SingleParameterUploadEvent;
            if (handlers != null)
            {
                handlers(sender, e);
            }
        }

        /// <summary>
        /// Raised by the ComTIG when a single parameter download has completed (successfully or not)
        /// </summary>
        public virtual event SingleParameterDownloadHandler SingleParameterDownloadEvent;

        protected virtual void raise_SingleParameterDownloadEvent(object sender, ParamDownloadEventArgs e)
        {
            SingleParameterDownloadHandler handlers = SingleParameterDownloadEvent;
            if (handlers != null)
            {
                handlers(sender, e);
            }
        }

        /// <summary>
        /// Raised by the ComTIG when an error occurs on the serial communications bus
        /// </summary>
        public virtual event CommsErrorHandler CommsErrorEvent;

        /// <summary>
        /// No protocol event is routed here, so only a subclass can raise it.
        /// </summary>
        protected virtual void raise_CommsErrorEvent(object sender, CommsErrorEventArgs e)
        {
            CommsErrorHandler handlers = CommsErrorEvent;
            if (handlers != null)
            {
                handlers(sender, e);
            }
        }

        /// <summary>
        /// Event raised whenever a starter publishes its operating state
        /// </summary>
        public virtual event StateChangeHandler StateChangeEvent;

        protected virtual void raise_StateChangeEvent(object sender, StarterStateChangeEventArgs e)
        {
            StateChangeHandler handlers = StateChangeEvent;
            if (handlers != null)
            {
                handlers(sender, e);
            }
        }

        /// <summary>
        /// Event raised whenever the network status or mode changes
        /// </summary>
        public virtual event NetworkStatusHandler NetworkStatusEvent;

        protected virtual void raise_NetworkStatusEvent(object sender, NetworkStatusEventArgs e)
        {
            NetworkStatusHandler handlers = NetworkStatusEvent;

            if (handlers != null)
            {
                handlers(sender, e);
            }
        }

        /// <summary>
        /// Raised by the ComTIG when a request to read various registers has completed (successfully or not)
        /// </summary>
        public virtual event RegisterDataHandler RegisterDataEvent;

        protected virtual void raise_RegisterDataEvent(object sender, RegisterEventArgs e)
        {
            RegisterDataHandler handlers = RegisterDataEvent;
            if (handlers != null)
            {
                handlers(sender, e);
            }
        }

        /// <summary>
        /// Raised by the ComTIG when a request to read text has completed (successfully or not)
        /// </summary>
        public virtual event ReadTextHandler ReadTextEvent;

        protected virtual void raise_ReadTextEvent(object sender, ReadTextEventArgs e)
        {
            ReadTextHandler handlers = ReadTextEvent;
            if (handlers != null)
            {
                handlers(sender, e);
            }
        }

        /// <summary>
        /// Enable/disable the logging of network traffic (to log viewer)
        /// </summary>
        public virtual bool LogNetworkTraffic
        {
            // Write-only and not stored: it applies to the current protocol only, and a protocol
            // selected later starts with its own default.
            set
            {
                if (activeProtocol != null)
                {
                    activeProtocol.LogNetworkTraffic = value;
                }
            }
        }

        #endregion


        #region Delegates for events that need to be handled internally

        /// <summary>
        /// Each forwarder replaces the protocol as sender with this manager, so subscribers never
        /// see which protocol raised the event.
        /// </summary>
        private void OnLiveData(object sender, LiveDataEventArgs e)
        {
            raise_LiveDataEvent(this, e);
        }
        private void OnNetSearchUpdate(object sender, NetSearchEventArgs e)
        {
            raise_NetSearchEvent(this, e);
        }

        private void OnNetworkStatusEvent(object sender, NetworkStatusEventArgs e)
        {
            raise_NetworkStatusEvent(this, e);
        }

        private void OnRegisterDataEvent(object sender, RegisterEventArgs e)
        {
            raise_RegisterDataEvent(this, e);
        }

        private void OnReadTextEvent(object sender, ReadTextEventArgs e)
        {
            raise_ReadTextEvent(this, e);
        }

        private void OnParamUploadEvent(object sender, ParamUploadEventArgs e)
        {
            raise_ParameterUploadEvent(this, e);
        }

        private void OnSingleParamUploadEvent(object sender, ParamUploadEventArgs e)
        {
            raise_SingleParameterUploadEvent(this, e);
        }

        private void OnSingleParamDownloadEvent(object sender, ParamDownloadEventArgs e)
        {
            raise_SingleParameterDownloadEvent(this, e);
        }

        private void OnParamDownloadEvent(object sender, ParamDownloadEventArgs e)
        {
            raise_ParameterDownloadEvent(this, e);
            
        }

        private void OnStarterStateChange(object sender, StarterStateChangeEventArgs e)
        {
            raise_StateChangeEvent(this, e);
        }
        #endregion
    }
}
