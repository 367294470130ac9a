using System;
using System.Collections.Generic;
using System.Text;
using System.Collections;
using System.Threading;
using System.Globalization;
using System.Windows.Forms;
using WMDatabase;

namespace WMComms.ZenleDorAsciiProtocol
{
    internal partial class ZenleDorASCII : IComms
    {
        #region **************************************************************************** Fields *****************************************************************************
        private static String protocolName = "AP ASCII";	// The name that the user will be shown when presented with a list of possible network configurations.
        private static int MAX_MESSAGE_RETRIES = 5;

		private ManagedComPort mComPort;		// Managed comms port wrapper object.
        private String portName;				// The Com port identifer.
        private int baudRate;					// Driving serial port baud rate.
        private int parity;						// Driving serial port parity.	
        private int stopBits;					// Driving serial port stop bits.
        private LogMessageDelegate logMessageDelegate;
        private GetMessageDelegate getMessageDelegate;

		private CommsMode commsMode;
		private NetStarter activeStarter;
		private List<NetStarter> netStarters;
		private Object activeStarterLock;
		private Queue requestQueue;	// Request queue storing all commands requested by the host application.
		private int liveDataCntr;
		private int netStarterIndex;
		
		private Thread serialThread;	

		private bool netSearchActive;
		private bool paramUploadActive;
		private bool paramDownloadActive;
		private bool ignoreParamRevision;
        private bool logNetworkTraffic;
        private List<ParameterRecord> sixWireFlcParameters;
        #endregion

        internal ZenleDorASCII()
        {
        }

        #region ************************************************************************** Methods ******************************************************************************

        #region ******************************************************************** Public Methods *****************************************************************


        /// <summary>
        /// Method which returns the name of the protocol for use in the user interface.
        /// </summary>
        /// <returns>Returns a string containing the human readable name of the protocol.</returns>
        public static string ProtocolName
        {
            get
            {
                return protocolName;
            }
        }

        /// <summary>
        /// Initialises the protocol and configures all of its internal subsystems.
        /// Generally needs to be called before anything else!
        /// </summary>
        public virtual void Initialise()
        {
		    commsMode = CommsMode.OFFLINE;
		    netStarters = new List<NetStarter>();
		    requestQueue = new Queue();
		    activeStarter = null;
		    activeStarterLock = new Object();
		    liveDataCntr = 0;
            netStarterIndex = 0;
		    netSearchActive = false;
		    paramUploadActive = false;
		    paramDownloadActive = false;
		    ignoreParamRevision = false;
        }

        // ********************************************************** COMMS CONFIGURATION METHODS ***************************************************			  

        /// <summary>
        /// Sets the commsMode of the protocol, i.e. online/offline
        /// </summary>
        /// <param name="commsMode">CommsMode.ONLINE puts the protocol online, CommsMode.OFFLINE puts the protocol offline
        /// </param>
        /// <returns>true if the protocol was able to successfully switch Modes</returns>
        public virtual bool SetMode(CommsMode mode)
        {
		    String msg;
		    NetworkStatusEventArgs e;
            NetworkStatusEventArgs eReady = null;

            e = null;
            msg = null;
            eReady = null;

            bool retVal = false;

            // Only an OFFLINE-to-ONLINE change opens the port; asking for ONLINE when already
            // online does nothing.
            if (mode == CommsMode.ONLINE && commsMode != CommsMode.ONLINE)
            {
                if (mComPort == null)
                {
                    mComPort = new ManagedComPort();
                }

                // The port settings come from SetComPort and SetBaudRate; parity and stopBits are
                // passed as they are held in the fields.
                if (mComPort.OpenPort(portName, baudRate, parity, stopBits))
                {
                    // The ONLINE event is raised before commsMode changes, so handlers that check
                    // state still see the old mode.
                    eReady = new NetworkStatusEventArgs(CommsMode.ONLINE);
                    raise_NetworkStatusEvent(this, eReady);

                    commsMode = CommsMode.ONLINE;
                    retVal = true;
                }
                else
                {
                    e = new NetworkStatusEventArgs(CommsMode.COMMS_ERROR, CommsErrorType.NET_CONFIG, CommsErrorOutput.LOGGING);
                    // The log template must contain the "[comx]" placeholder, which is replaced by
                    // the port name.
                    msg = getMessageDelegate("log_com_port_message");
                    msg = msg.Replace("[comx]", portName);
                    e.ErrorMessage = msg;
                    raise_NetworkStatusEvent(this, e);

                    commsMode = CommsMode.OFFLINE;
                }
            }
            else if (mode == CommsMode.OFFLINE)
            {
                commsMode = CommsMode.OFFLINE;

                // The mode is set OFFLINE first so the worker stops issuing exchanges. The pause
                // lets any exchange already in progress finish before the port is closed under it.
                Thread.Sleep(200);

                if (mComPort != null)
                {
                    mComPort.ClosePort();
                }

                if (serialThread != null)
                {
                    // The thread is aborted and cleared so the next CheckSerialThread starts a new
                    // worker.
                    serialThread.Abort();
                    serialThread = null;
                }

                e = new NetworkStatusEventArgs(CommsMode.OFFLINE);
                raise_NetworkStatusEvent(this, e);
                // OnNetworkOffline tells the host every known starter is OFFLINE and then empties
                // the list, so starters must be added again through PollStarter.
                OnNetworkOffline();
                retVal = true;
            }

            return retVal;
        }

        /// <summary>
        /// This method tells the protocol about the list of starter products available 
        /// to the logged in user.
        /// </summary>
        /// <param name="productList">The list of available products.</param>
        public virtual void SetProductList(ProductRecord[] productList)
        {
		    return;
        }


        /// <summary>
        /// This method enquires the serial ports available on a system and returns the list to the caller.
        /// </summary>
        /// <returns>serialPorts - A list of available serial ports.</returns>
        public virtual string[] GetComPorts()
		{
		    string[] serialPorts = null;
		    return serialPorts;
        }

        /// <summary>
        /// Retrieves the baud rates available for use on the selected serial port.
        /// </summary>
        /// <returns>A list of available baud rates.</returns>
        public virtual int[] GetBaudRates()
        {
		    int[] baudRates = new int[3];
		    // Hex for 9600, 19200 and 38400 baud.
		    baudRates[0] = 0x2580;
		    baudRates[1] = 0x4b00;
		    baudRates[2] = 0x9600;

            return baudRates;
        }

        /// <summary>
        /// Sets the serial port baud rate to use for communication.
        /// </summary>
        /// <param name="baudRate">Selected baud rate.</param>
        /// <returns>True if the baud rate was set successfully. Returns false to indicate failure
        /// to apply the selected setting.</returns>
        public virtual bool SetBaudRate(int baudRate)
        {
		    this.baudRate = baudRate;	
            return true;
        }

        /// <summary>
        /// Sets the serial port to use for data communications.
        /// </summary>
        /// <param name="portName">The identifier for the serial port to be used.</param>        
        /// <returns>true if operation was successful. returns false otherwise.</returns>
        public virtual bool SetComPort(String portName)
        {
		    this.portName = portName; 

            return true;	// Always returns true to indicate that port has been set (true).
        }

        /// <summary>
        /// Returns a list of protocol names.
        /// </summary>
        /// <returns>string[] A string list of supported protocols.</returns>
        public virtual string[] GetProtocols()
        {
		    string[] Protocols = null;
		    return Protocols;
        }

        /// <summary>
        /// Sets the desired Protocol.
        /// </summary>
        /// <param name="ProtocolFamily">The protocol family that will be used.</param>
        /// <returns></returns>
        public virtual bool SetProtocol(string ProtocolName)
        {
            bool retVal = true;
            return retVal;
        }

        /// <summary>
        /// Enables the comms engine in the driving DLL. Nothing is required for this protocol.
        /// </summary>
        public virtual void EnableComms()
        {
        }

        /// <summary>
        /// Disables the comms engine by closing the serial port.
        /// </summary>
        public virtual void DisableComms()
        {
		    if(mComPort != null) 
            {
			    mComPort.ClosePort();
		    }
        }

        /// <summary>
        /// Sets the number of comms retries for any port polling instructions.
        /// </summary>
        /// <param name="retryCount">Number of retries to utilise when an instruction is not successfull.</param>
        public virtual void SetCommsRetryCounter(Int32 retryCount)
        {
            // Only used with Internet, not Comms.
        }

        /// <summary>
        /// This method sets the starter that will be used for individual starter operations.
        /// </summary>
        /// <param name="Address">The address of the starter to assign as the active starter.</param>
        public virtual void SetActiveStarter(Int32 Address)
        {
		    Monitor.Enter(netStarters);
		    foreach (NetStarter ns in netStarters)
            {
			    // The lock is taken per match with a 6 s timeout. If it cannot be taken in time,
			    // the active starter is left unchanged and no error is reported.
			    if(ns.Address == Address && Monitor.TryEnter(activeStarterLock, 6000))
				    {
					    activeStarter = ns;
					    Monitor.Exit(activeStarterLock);
				    }
		    }
		    Monitor.Exit(netStarters);
        }

        /// <summary>
        /// Clears the active starter, will be returned to group polling mode.
        /// </summary>
        public virtual void ClearActiveStarter()
        {
		    // If the lock is not won within 6 s the active starter stays set.
		    if(Monitor.TryEnter(activeStarterLock, 6000))
		    {
			    activeStarter = null;
			    Monitor.Exit(activeStarterLock);
		    }
        }

        /// <summary>
        /// This method executes a starter command either to a single starter or a group of starters. The latter
        /// is specified by supplying more than one starter address in a generic List.
        /// The EXECUTE_ALL terms overwrites the Address paramater if required.
        /// </summary>
        /// <param name="Command">The Command to be sent to the starter. Supported commands are:
        /// 
        /// RUN, RUN FWD, RUN REV - Run forward or backwards, depending on the starter capabilities.
        /// STOP, RESET - Stop motor or reset starter.
        /// TRIP - Only available for test mode devices, starter will fault with a TM trip.
        /// </param>
        /// <param name="Address">The address of the starter in the group to which to send the command to.</param>
        public virtual void SendGroupCommand(StarterCommand Command, List<Int32> Addresses)
        {
		    foreach (int address in Addresses)
            {
			    // The worker adds and removes starters under the list's lock.
			    Monitor.Enter(netStarters);
			    foreach (NetStarter ns in netStarters)
                {
				    // Commands go only to starters that are neither OFFLINE nor WAITING. Addresses
				    // not in the list are skipped, and a duplicate address gets the command more
				    // than once.
				    if (ns.Address == address && ns.StarterState != StarterStatus.OFFLINE
				        && ns.StarterState != StarterStatus.WAITING)
                    {
                        SendCommand(Command, address);
                    }
                }
			    Monitor.Exit(netStarters);
            }
        }

        /// <summary>
        /// Adds a Parameter Download event to the Request Queue.
        /// </summary>
        /// <param name="starterAddress">The address of the starter from which to download parameters.</param>
        public virtual void DownloadParameters(ParameterSet psTemplate, Int32 StarterAddress, bool checkParamLimits)
        {
		    SerialRequest request;

            request = new SerialRequest(SerialRequestType.ReadParameters, psTemplate, StarterAddress);

		    // The flag is set before queuing so CancelParamDownload can clear it while the request
		    // is still waiting.
		    paramDownloadActive = true;

		    Monitor.Enter(requestQueue);
		    this.requestQueue.Enqueue(request);
		    Monitor.Exit(requestQueue);
        }

        /// <summary>
        /// This command restes the cancel flag so that all parameter handling operations are cancelled.
        /// </summary>
        public virtual void CancelParamDownload()
        {
            paramDownloadActive = false;
        }

        /// <summary>
        /// Adds a Parameter Upload event to the Request Queue.
        /// </summary>
        /// <param name="starterAddress">The address of the starter to upload parameters to.</param>
        public virtual void UploadParameters(ParameterSet ps, Int32 StarterAddress)
        {
		    SerialRequest request;
            request = new SerialRequest(SerialRequestType.WriteParameters, ps, StarterAddress);

		    paramUploadActive = true;

		    Monitor.Enter(requestQueue);
		    this.requestQueue.Enqueue(request);
		    Monitor.Exit(requestQueue);
        }

        /// <summary>
        /// This method uploads a single parameter to the starter.
        /// </summary>
        /// <param name="parameterIndex">
        /// The index of the parameter in the starter flash/ram list. Note that this is NOT the
        /// position of the parameter in the host application, i.e. it's the actual parameter 
        /// Prefix number - 1.
        /// </param>
        /// <param name="parameterValue">Logical value of the parameter to be uploaded.</param>
        /// <param name="starterAddress">The address of the starter to upload to.</param>
        public virtual void UploadParameter(Int32 parameterIndex, Int32 parameterValue, 
            String parameterName, Int32 starterAddress)
        {
            SerialRequest request;
            request = new SerialRequest(SerialRequestType.WriteSingleParameter, 
                parameterIndex, parameterValue, parameterName, starterAddress);

		    Monitor.Enter(requestQueue);
		    this.requestQueue.Enqueue(request);
		    Monitor.Exit(requestQueue);
        }

        /// <summary>
        /// This method enquires a single parameter from the starter.
        /// </summary>
        /// <param name="parameterIndex">
        /// The index of the parameter in the starter flash/ram list. Note that this is NOT the
        /// position of the parameter in the host application, i.e. it's the actual parameter 
        /// Prefix number - 1.
        /// </param>
        /// <param name="starterAddress">The address of the starter to upload to.</param>
        public virtual void DownloadParameter(Int32 parameterIndex, Int32 starterAddress, String parameterName)
        {
            // Not used by this protocol.
        }

        /// <summary>
        /// Returns the absolute value of the specified number of modbus registers from the starter.
        /// For the IMC this essentially includes alarms and user defined registers.
        /// </summary>
        /// <param name="starterAddress">Address of target device.</param>
        /// <param name="startingRegister">Register at which to start the read.</param>
        /// <param name="registerCount">The number of registers to read.</param>
        public virtual void ReadRegisters(Int32 starterAddress, Int32 startingRegister, Int32 registerCount)
        {
            // Not used by this protocol.
        }

        /// <summary>
        /// Returns the real-world value of the specified number of modbus registers from the starter.
        /// For the IMC this essentially includes alarms and user defined registers.
        /// </summary>
        /// <param name="starterAddress">
        /// Address of target device.
        /// </param>
        /// <param name="primaryAddress">
        /// The primary address pointer. E.g. the name address pointer.
        /// </param>
        /// <param name="supplementaryIndex">
        /// The designation on multiple devices all trying to write text.
        /// Character location in terms of 10 bytes, i.e. each set of 10 characters.
        /// If zero then start resulting bytes from the first character location of the string.
        /// </param>
        /// <param name="startingRegister">
        /// This value is added to the Primary address pointer to give the fina
        /// register where the data will be written to. The starting register is
        /// always relative to the Primary Pointer.
        /// </param>
        /// <param name="secondaryAddressPntr">
        /// The secondary address pointer. E.g. the function address pointer for text.
        /// </param>
        /// <param name="encoding">
        /// The encoding to apply to the raw text.
        /// </param>
        public virtual void ReadText(Int32 starterAddress, Int32 primaryAddressPntr, Int32 supplementaryIndex,
            Int32 startingRegister, Int32 secondaryAddressPntr, Encoding encoding)
        {
            // Not used by this protocol.
        }

        /// <summary>
        /// Resets the cancel flag for a Parameter Upload request.
        /// </summary>
        public virtual void CancelParamUpload()
        {
            paramUploadActive = false;
        }

        /// <summary>
        /// Starts a network search for any active starters on the network.
        /// </summary>
        public virtual void StartNetSearch()
        {
		    SerialRequest request = null;
		    // The worker thread is started on demand; it only sends once commsMode is ONLINE.
		    CheckSerialThread();
		    netSearchActive = true;
		    request = new SerialRequest(SerialRequestType.NetSearch);

		    Monitor.Enter(requestQueue);
		    this.requestQueue.Enqueue(request);
		    Monitor.Exit(requestQueue);
        }

        /// <summary>
        /// Cancels a net search in progress.
        /// </summary>
        public virtual void CancelNetSearch()
        {
            netSearchActive = false;
        }

        /// <summary>
        /// Generally called after a net search to add a suitable starter to the engine. 
        /// </summary> 
        /// <param name="address">Address of a starter known to be on the network. Normally used
        /// only after a net search has been completed.</param>
        public virtual void PollStarter(NetStarterInfo netStarterInfo)
        {
		    bool OkToSend = true;
		  
		     SerialRequest setupRequest;
		     ConnectRequest connReq = null;
		    connReq = null;
		    setupRequest = null;

            OkToSend = true;
		    CheckSerialThread();

		    // Starters already in the list are not queued again, but a connect request still
		    // waiting in the queue is not caught, so two quick calls for one address can both
		    // queue.
		    Monitor.Enter(netStarters);
		    foreach (NetStarter ns in netStarters)
            {
                if (ns.Address == netStarterInfo.Address)
                {
                    OkToSend = false; 
                }
		    }
		    Monitor.Exit(netStarters);

		    if (OkToSend)
            {

			    connReq = new ConnectRequest(netStarterInfo.Address, 
                    netStarterInfo.ProductCode, 
                    netStarterInfo.ModelIndex, 
                    netStarterInfo.ParamSet, 
                    netStarterInfo.OverrideDetectedParamRev, 
                    netStarterInfo.SixWireConnection);

			    // This constructor is assumed to produce a Connect request, which the worker
			    // routes to ConnectToStarter.
			    setupRequest = new SerialRequest(connReq);
			    Monitor.Enter(this.requestQueue);
			    this.requestQueue.Enqueue(setupRequest);
			    Monitor.Exit(this.requestQueue);
		    }
        }

        /// <summary>
        /// Queues a request to disconnect the starter at the specified address.
        /// </summary>
        /// <param name="address">Address of the starter to remove.</param>
        public virtual void RemoveNetStarter(Int32 address)
        {
		    SerialRequest request = null;
		    request = new SerialRequest(SerialRequestType.Disconnect, address);

		    Monitor.Enter(requestQueue);
		    this.requestQueue.Enqueue(request);
		    Monitor.Exit(requestQueue);
        }

         /// <summary>
        /// Used to set the flag that enables/dissables 6 wire connection of the flc inputs.
        /// </summary> 
        /// <param name="sixWireEnabled">Whether six wire enabled or not.</param>
        public virtual void UpdateSixWireFlag(Int32 address, bool sixWireEnabled)
        {
            if (netStarters != null)
            {
			    Monitor.Enter(netStarters);
			    foreach (NetStarter ns in netStarters)
                {
				    if (ns.Address == address)
				    {
					    ns.SixWireEnabled = sixWireEnabled;
				    }
			    }
			    Monitor.Exit(netStarters);
            }
        }

        /// <summary>
        /// Checks whether the specified starter address is online.
        /// </summary>
        /// <param name="address">Address of starter to check.</param>
        /// <returns>True if the starter is online, false if offline.</returns>
        public virtual bool IsStarterOnline(Int32 address)
        {
		    bool gotStarter = false;

		    // The worker adds and removes starters under the list's lock.
		    Monitor.Enter(netStarters);
		    foreach (NetStarter ns in netStarters)
            {
			    // Unknown addresses return false, the same as OFFLINE. A WAITING starter counts as
			    // online.
			    if (ns.Address == address && (ns.StarterState != StarterStatus.OFFLINE))
			    {
				    gotStarter = true;
			    }
		    }
		    Monitor.Exit(netStarters);
		    return gotStarter;
        }

        /// <summary>
        /// Simulates a trip from the PC software for the specified starter address.
        /// </summary>
        /// <param name="address">The starter address to trip.</param>
        public virtual void SimulateTrip(Int32 address, Int32 tripCode)
        {
            // Not used by this protocol.
        }

        /// <summary>
        /// Registers a callback function that can be used by the DLL to output logging messages to the
        /// user interfaces.
        /// </summary>
        /// <param name="logCallback">The method to receive the debug messages.</param>
        public virtual void RegisterLogMessageDelegate(LogMessageDelegate logCallback)
		{ 
            logMessageDelegate = logCallback;
        }

        /// <summary>
        /// Registers a callback function that can be used by the DLL to output logging messages to the
        /// user interfaces.
        /// </summary>
        /// <param name="logCallback">The method to receive the debug messages.</param>
        public virtual void RegisterGetMessageDelegate(GetMessageDelegate logCallback)
        {
            getMessageDelegate = logCallback;
        }

        /// <summary>
        /// Shuts down the protocol and returns any resources allocated back to the system. Will generally kill threads and close and delete
        /// any serial or socket communication structures.
        /// </summary>
        public virtual void Shutdown()
        {
            commsMode = CommsMode.OFFLINE;

            if (mComPort != null)
            {
                mComPort.ClosePort();
            }

            if (serialThread != null)
            {
                // Cleared before the abort, which ends this call when it runs on the worker
                // itself, so the next CheckSerialThread starts a new worker.
                Thread thread = serialThread;
                serialThread = null;
                thread.Abort();
            }
        }

        /// <summary>
        /// Occurs when the protocol interface updates any live info.
        ///	Also would generally occur when a starter status changes.
        /// </summary>
        public virtual event LiveDataHandler LiveDataEvent;
        protected virtual void raise_LiveDataEvent(object sender, LiveDataEventArgs e)
        {
		    // The handler is copied first so an unsubscribe on another thread between the null
		    // check and the call cannot cause a null call.
		    LiveDataHandler handler = LiveDataEvent;
		    if ((handler != null))
            {
			    handler(sender, e);
		    }
        }

        /// <summary>
        /// Occurs when a state change in a starter occurs. Other events will also generally accompany this event, particularly in the 
        /// case of a new network device being search for and subsequetly found.
        /// </summary>
        public virtual event StateChangeHandler StateChangeEvent;
        protected virtual void raise_StateChangeEvent(object sender, StarterStateChangeEventArgs e)
        {
		    StateChangeHandler handler = StateChangeEvent;
		    if ((handler != null))
            {
			    handler(sender, e);
		    }
        }

        /// <summary>
        /// Occurs when a net search progress event has been triggered. Additionally this event
        /// will be triggered when a net search has completed.
        /// </summary>
        public virtual event NetSearchHandler NetSearchEvent;
        protected virtual void raise_NetSearchEvent(object sender, NetSearchEventArgs e)
        {
		    NetSearchHandler handler = NetSearchEvent;
		    if ((handler != null))
            {
			    handler(sender, e);
		    }
        }

        /// <summary>
        /// Occurs when a parameter download has taken place. Note that when parameter downloads are taken place
        /// a ParameterSet is usually returned by the method to host application.
        /// </summary>
        public virtual event ParameterDownloadHandler ParameterDownloadEvent;
        protected virtual void raise_ParameterDownloadEvent(object sender, ParamDownloadEventArgs e)
        {
		    ParameterDownloadHandler handler = ParameterDownloadEvent;
		    if ((handler != null))
            {
			    handler(sender, e);
		    }
        }

        /// <summary>
        /// Occurs when a parameter upload event has been completed/passed/failed. Used to enquire
        /// upload progress/status.
        /// </summary>
        public virtual event ParameterUploadHandler ParameterUploadEvent;
        protected virtual void raise_ParameterUploadEvent(object sender, ParamUploadEventArgs e)
        {
		    ParameterUploadHandler handler = ParameterUploadEvent;
		    if ((handler != null))
            {
			    handler(sender, e);
		    }
        }

        /// <summary>
        /// Occurs when a single parameter is uploaded to the device.
        /// </summary>
        public virtual event SingleParameterUploadHandler SingleParameterUploadEvent;
        protected virtual void raise_SingleParameterUploadEvent(object sender, ParamUploadEventArgs e)
        {
		    SingleParameterUploadHandler handler = SingleParameterUploadEvent;
		    if ((handler != null))
            {
			    handler(sender, e);
		    }
        }

        /// <summary>
        /// Occurs when a parameter download has taken place. Note that when parameter downloads are taken place
        /// a ParameterSet is usually returned by the method to host application.
        /// </summary>
        public virtual event SingleParameterDownloadHandler SingleParameterDownloadEvent;
        protected virtual void raise_SingleParameterDownloadEvent(object sender, ParamDownloadEventArgs e)
        {
		    SingleParameterDownloadHandler handler = SingleParameterDownloadEvent;
		    if ((handler != null)) 
            {
			    handler(sender, e);
		    }
        }

        /// <summary>
        /// Occurs when a network status update has occured. Additionally this event
        /// will be triggered when a net search has completed.
        /// </summary>
        public virtual event NetworkStatusHandler NetworkStatusEvent;
        protected virtual void raise_NetworkStatusEvent(object sender, NetworkStatusEventArgs e)
        {
		    NetworkStatusHandler handler = NetworkStatusEvent;
		    if ((handler != null))
            {
			    handler(sender, e);
		    }
        }

        /// <summary>
        /// Occurs when a register data message is received. Each register data message contains a 16-bit argument.
        /// Note that these registers can only be used by custom applications and each protocol wrapper must
        /// map custom registers to a meaningful property, i.e. custom register 0x800 may equate voltage.
        /// </summary>
        public virtual event RegisterDataHandler RegisterDataEvent;
        protected virtual void raise_RegisterDataEvent(object sender, RegisterEventArgs e)
        {
		    RegisterDataHandler handler = RegisterDataEvent;
		    if ((handler != null))
            {
			    handler(sender, e);
		    }
        }

        /// <summary>
        /// Occurs when a Read Text message is received. Each parameter set to which to convert the parameter
        /// values of the sixwire encapsulated text must be registered first.
        /// </summary>
        public virtual event ReadTextHandler ReadTextEvent;
        protected virtual void raise_ReadTextEvent(object sender, ReadTextEventArgs e)
        {
		    ReadTextHandler handler = ReadTextEvent;
		    if ((handler != null))
            {
			    handler(sender, e);
		    }
        }

        /// <summary>
        /// Determines whether network traffic is logged to the specified log file.
        /// </summary>
        public virtual bool LogNetworkTraffic
        {
            set
            {
                logNetworkTraffic = value;
            }
        }

        #endregion

        #region ******************************************************************** Private Methods ****************************************************************
        
        /// <summary>
        /// Private method that checks if a serial thread exists and restarts/creates one if
        /// required.
        /// </summary>
        private void CheckSerialThread()
        {
		    ThreadStart onSerialThread = null;
		    // Only creates a thread when none is held; a held thread that has already ended is not
		    // restarted.
		    if (serialThread == null)
		    {
			    onSerialThread = SerialWorker;
			    serialThread = new Thread(onSerialThread);
			    serialThread.Start();
		    }
        }

        /// <summary>
        /// This thread manages all communications for the serial port. This involves managing writes from the
        /// clients and also monitoring for receipt of messages from the serial port.
        /// </summary>
        private void SerialWorker()
        {
		    SerialRequest request = null;

		    // This is the only thread that touches the port once it is online. Host calls only
		    // enqueue requests, so each exchange runs from start to finish without overlap.
		    while(true)
		    {
			    request = null;

			    if(commsMode == CommsMode.ONLINE)
			    {
				    // Count is read outside the lock. That works only because this thread is the
				    // one consumer, so the queue cannot be emptied between the check and Dequeue.
				    if(requestQueue.Count > 0)
				    {
					    System.Threading.Monitor.Enter(requestQueue);
					    request = (SerialRequest) requestQueue.Dequeue();
					    System.Threading.Monitor.Exit(requestQueue);
				    }

				    if(request != null)
				    {
					    switch(request.RequestType)
					    {
						    case SerialRequestType.Connect:
							    ConnectToStarter(request.ConnectReq);
							    break;
						    case SerialRequestType.Disconnect:
							    DisconnectFromStarter(request.Address);
							    break;
						    case SerialRequestType.SendCommand:
							    SendStarterCommand(request.CommandReq);
							    break;
						    case SerialRequestType.WriteParameters:
							    WriteParameters(request.ParamSet, request.Address);
							    break;
						    case SerialRequestType.ReadParameters:
							    ReadParameters(request.ParamSet, request.Address);
							    break;
						    case SerialRequestType.NetSearch:
							    SearchNetwork();
							    break;
						    case SerialRequestType.WriteSingleParameter:
							    WriteSingleParameter(request.ParamValue, request.ParamIndex,
								    request.Address, request.ParamName);
							    break;
					    }
				    }
				    else
				    {
					    // When the queue is idle, every fifth idle pass (about 500 ms at the 100
					    // ms sleep) polls the active starter in full. The other passes take turns
					    // across the network list.
					    ++liveDataCntr;
					    if(liveDataCntr >= 5 && activeStarter != null)
					    {
						    if(Monitor.TryEnter(activeStarterLock, 2000))
						    {
							    // Released even when going offline aborts this thread mid-poll.
							    try
							    {
								    // Checked again under the lock because ClearActiveStarter or
								    // DisconnectFromStarter may have nulled it after the unlocked
								    // test above.
								    if(activeStarter != null)
								    {
									    ReadLiveData(activeStarter, false);
									    liveDataCntr = 0;
								    }
							    }
							    finally
							    {
								    Monitor.Exit(activeStarterLock);
							    }
						    }
					    }
					    else if(netStarters.Count > 0)
					    {
						    // Guards an index left stale by a starter removed from the list; the
						    // index is checked again before use below.
						    if(netStarterIndex > netStarters.Count)
							    netStarterIndex = netStarters.Count - 1;
						    			
						    if(Monitor.TryEnter(activeStarterLock, 2000))
						    {
							    if(activeStarter != null && netStarters.Count >= netStarterIndex +1)
							    {
								    // The active starter is skipped in round-robin polling because
								    // it already gets its own polls. With a single starter the
								    // index is left alone.
								    if(netStarters[netStarterIndex] == activeStarter && netStarters.Count > 1)
								    {
									    if(netStarterIndex < netStarters.Count - 1)
										    ++netStarterIndex;
									    else
										    netStarterIndex = 0;
								    }
							    }
							    Monitor.Exit(activeStarterLock);
						    }
						    if(netStarters.Count >= netStarterIndex +1)
						    {
							    // The second argument marks this as a group poll, as opposed to
							    // the dedicated active-starter poll above.
							    ReadLiveData(netStarters[netStarterIndex], true);
						    }
					
						    if(netStarterIndex < netStarters.Count - 1)
							    ++netStarterIndex;
						    else
							    netStarterIndex = 0;
					    }
				    }
			    }
	
			    // The fixed 100 ms pause sets the polling rate and keeps the loop from spinning
			    // while offline.
			    System.Threading.Thread.Sleep(100);
		    }		
        }

        #region ******************************************************** State Change Events ****************************************************
        /// <summary>
        /// Notifies the host application of a network offline condition.
        /// </summary>
        private void OnNetworkOffline()
        {
		    StarterStateChangeEventArgs e = null;
		    e = new StarterStateChangeEventArgs();
		    foreach (NetStarter ns in netStarters)
		    {
			    // One args object is reused for every starter, so a handler that keeps the
			    // reference will only see the last address.
			    e.Address = ns.Address;
			    e.State = StarterStatus.OFFLINE;
                e.ModelNumberAvailable = ns.ModelNumAvailable;
			    this.raise_StateChangeEvent(this, e);
		    }
		    // Cleared after the events so handlers still see the starters; all starter data is
		    // then lost, and no active starter is left to poll.
		    Monitor.Enter(netStarters);
		    netStarters.Clear();
		    Monitor.Exit(netStarters);
		    activeStarter = null;
        }

        /// <summary>
        /// Called when a starter goes offline and notifies the host application.
        /// </summary>
        /// <param name="starterAddress">The node address of the starter.</param>
        private void OnStarterOffline(int starterAddress)
        {
		    StarterStateChangeEventArgs e = null;
		    e = new StarterStateChangeEventArgs();
		    foreach (NetStarter ns in netStarters)
		    {
			    if(ns.Address == starterAddress)
			    {
				    // The error is reported as COMMS_ERROR, not OFFLINE, so the network stays up.
				    OnCommsError("Starter offline", CommsErrorType.STARTER_OFFLINE, CommsErrorOutput.LOGGING, false);
                    e.ModelNumberAvailable = ns.ModelNumAvailable;
			    }
		    }
		    // The state event is raised even when the address is not in the list;
		    // ModelNumberAvailable then keeps its default.
		    e.Address = starterAddress;
		    e.State = StarterStatus.OFFLINE;
		    this.raise_StateChangeEvent(this, e);

        }

        /// <summary>
        /// Called when a device fails to respond perhaps after a number of retries. Usually attributed to
        /// cable timeout or wireless drop out.
        /// </summary>
        /// <param name="starter">Network starter object that timed out.</param>
        /// <param name="errorMessage">The custom error message with which to accompany the event.</param>
        private void OnNoStarterResponse(NetStarter starter, String errorMessage)
        {
		    // The starter stays in netStarters marked OFFLINE, so it drops out of commands but is
		    // still polled in turn.
		    starter.StarterState = StarterStatus.OFFLINE;
		    OnStarterOffline(starter.Address);
        }
        #endregion
        /// <summary>
        /// Disconnects the specified starter from the network.
        /// </summary>
        /// <param name="starterAddress">Address of starter.</param>
        private void DisconnectFromStarter(int starterAddress)
        {
		    NetStarter targetStarter;

        try
			    {
		    targetStarter = null;
		    foreach (NetStarter ns in netStarters)
		    {
			    if(ns.Address == starterAddress) 
                {
				    targetStarter = ns;
			    }
		    }
		
		    if(targetStarter != null)
		    {
			    // Removal and clearing of activeStarter happen under the same lock the worker uses
			    // for the active poll, so it never polls a removed active starter, and under the
			    // list's lock, so the host never reads the list mid-change.
			    Monitor.Enter(netStarters);
			    Monitor.Enter(activeStarterLock);
			    netStarters.Remove(targetStarter);
			    if(targetStarter == activeStarter)
				    activeStarter = null;
			    Monitor.Exit(activeStarterLock);
			    Monitor.Exit(netStarters);
			
			    OnStarterOffline(starterAddress);
		
		    }

        }
			    catch (Exception ex)
        {
                    // Runs on the serial worker thread, so this message box blocks that thread and
                    // with it all comms until it is closed.
                    MessageBox.Show(ex.Message);
                }
        }

        private void FireStateChangeEvent(Int32 address, StarterStatus state, Int32 tripCode, 
            bool modelNumAvailable)
        {
		    StarterStateChangeEventArgs e;

		    e = new StarterStateChangeEventArgs();
		    e.Address = address;
		    e.State = state;
		    e.TripCode = tripCode;
            e.ModelNumberAvailable = modelNumAvailable;
		    raise_StateChangeEvent(this, e);
        }

        #region ************************************************************ LOW-LEVEL METHODS ************************************************************

        /// <summary>
        /// Private method that sets up the LRC and framing of a simple request to send to a device.
        /// </summary>
        /// <param name="txBuf">The unsafe reference to the buffer used to send the data.</param>
        /// <param name="request">The short request string.</param>
        private unsafe void BuildRequestMessage(byte* txBuf, String request)
        {

            // Frame layout is STX, three command characters, two ASCII hex LRC characters, ETX, so
            // txBuf must hold at least 7 bytes and request at least 3 characters.
            txBuf[0] = STX;
            txBuf[1] = (byte) request[0];
            txBuf[2] = (byte) request[1];
            txBuf[3] = (byte) request[2];

            // The LRC covers STX plus the three command bytes and is written into txBuf[4] and
            // txBuf[5], which is why ETX goes at index 6 and must be written after this call.
            CalcLRC(txBuf, 4);

            txBuf[6] = 3;
        }

        /// <summary>
        /// Private method that sends a simple request and awaits a response.
        /// </summary>
        /// <param name="readBuffer">The unsafe read buffer.</param>
        /// <param name="readLength">The number of bytes to read.</param>
        /// <param name="responseHeader">The response header byte to which to compare with.</param> 
        /// <returns>True if a response other than the #CONNECT command is successful, false if the command failed.</returns>
        private unsafe bool ReadResult(byte* readBuffer, int readLength, int responseHeader)
        {
            String error;
            int i;
            String str = null;
            String logText = null;

            error = null;

            bool success = false;

            if (this.mComPort.Read(readBuffer, readLength))
            {
                if(this.logNetworkTraffic)
                {
                    str = "";
                    for(i = 0; i < readLength; ++i)
                    {
                        byte val = readBuffer[i];
                        str = str + ("[" + val.ToString()) + "] ";
                    }

                    logText = getMessageDelegate("log_received_message"); 
                    logText = logText.Replace("[mm]", str);
                    logMessageDelegate(logText);
                }

                // A one-byte reply is a bare acknowledge or error code rather than a framed
                // message, so it is matched directly against the expected header.
                if (readLength == 1)
                {
                    if (readBuffer[0] == responseHeader)
                    {
                        success = true;
                    }
                    else
                    {
                        error = getMessageDelegate("log_invalid_response");

                        switch (readBuffer[0])
                        {
                            // 21 is NAK, which this code reports as the device rejecting the LRC
                            // of the request.
                            case 21:
                                error = error + "Invalid LRC (NAK)";
                                break;
                            // 7 is reported as an invalid command or an out-of-range parameter.
                            case 7:
                                error = error + "Invalid command or parameter out of range (ERR)";
                                break;
                            default:
                                error = error + "Unknown code (" + readBuffer[0].ToString() + ")";
                                break;
                        }
                        logMessageDelegate(error);
                    }
                }
                else
                {
                    // A framed reply must start with the expected header and end with ETX (3); the
                    // LRC sits in the two bytes just before ETX, hence readLength - 3.
                    if (readBuffer[0] == responseHeader && readBuffer[readLength - 1] == 3)
                    {
                        if (this.CheckLRC(readBuffer, readLength - 3))
                        {
                            // The header was already matched on the enclosing condition, so this
                            // else branch is not reached for a framed reply.
                            if (readBuffer[0] == responseHeader)
                            {
                                success = true;
                            }
                            else
                            {
                                logMessageDelegate("Invalid response header - " + readBuffer[0].ToString());
                            }
                        }
                        else
                        {
                            logMessageDelegate("LRC Fail");
                        }
                    }
                    else
                    {
                        logMessageDelegate("Frame header error. Code = " + readBuffer[0].ToString());
                    }
                }
            }

            return success;
        }

        /// <summary>
        /// Private method that essentially sends a Read Parameter command and awaits the result.
        /// </summary>
        /// <param name="txBuf">The unsafe pointer to the pinned transmit buffer.</param>
        /// <param name="txLen">The length of the transmitted message.</param>
        /// <param name="rxBuf">The unsafe pointer to the pinned receive buffer.</param>
        /// <param name="rxLen">The expected length of the message to be returned.</param>
        /// <returns>True if the full command completes sucessfully, false otherwise.</returns>
        private unsafe bool ReadSerialParameter(byte* txBuf, int txLen, byte* rxBuf, int rxLen)
        {
            int i;
            String logText;
            String str = null;
            logText = null;

            bool retVal = false;

            if (this.WriteMessage(txBuf, txLen) && this.mComPort.Read(rxBuf, rxLen))
            {
                // Check if the logging is essentially switched on.
                if (this.logNetworkTraffic)
                {
                    str = "";
                    for (i = 0; i < rxLen; ++i)
                    {
                        byte val = rxBuf[i];
                        str = str + ("[" + val.ToString()) + "] ";
                    }

                    logText = getMessageDelegate("log_received_message"); 
                    logText = logText.Replace("[mm]", str);
                    this.logMessageDelegate(logText);
                }

                // Only the LRC is checked here, not the header or ETX, so a reply of the right
                // length with a valid checksum is accepted whatever its first byte.
                if (this.CheckLRC(rxBuf, rxLen - 3))
                {
                    retVal = true;
                }
            }
            return retVal;
        }

        /// <summary>
        /// Pritvate method used to send a serial message to the device.
        /// </summary>
        /// <param name="data">Pinned data buffer to hold logging.</param>
        /// <param name="dataLength">The length (bytes) of the data to be sent.</param>
        /// <returns></returns>
        private unsafe bool WriteMessage(byte* data, int dataLength)
        {
            int i;
            String str = null;
            String logText = null;

            bool success = false;
            int tries = 0;

            // Loop bound <= 8 allows up to nine write attempts, with a 10 ms pause after each
            // failure.
            for (tries = 0; tries <= 8; tries++)
            {
                success = this.mComPort.Write(data, dataLength);

                // Back off a little and leave other processes a slot before retrying
                // the write.
                if (!success)
                {
                    Thread.Sleep(10);
                }

                // The write is attempted up to nine times before giving up.
                if (success)
                {
                    break;
                }
            }

            if (success && this.logNetworkTraffic)
            {
                // Starting from null is fine here because string concatenation treats null as
                // empty.
                str = null;
                for (i = 0; i < dataLength; ++i)
                {
                    byte val = data[i];
                    str = str + ("[" + val.ToString()) + "] ";
                }

                logText = this.getMessageDelegate("log_sent_message");
                logText = logText.Replace("[mm]", str);
                this.logMessageDelegate(logText);
            }

            return success;
        }

        /// <summary>
        /// Attempts to send a message to the device and awaits a response.
        /// </summary>
        /// <param name="txBuf">The unsafe transmit buffer pointer.</param>
        /// <param name="txLen">The length of the transmit message.</param>
        /// <param name="rxBuf">The unsafe recieve buffer pointer.</param>
        /// <param name="rxLen">The length of the expected response message.</param>
        /// <param name="responseHeader">The expected response header.</param> 
        /// <returns>True of the send/receive was successful, false otherwise.</returns>
        private unsafe bool TrySendReceive(byte* txBuf, int txLen, byte* rxBuf,
            int rxLen, int responseHeader)
        {
            bool retVal = false;

            if (this.WriteMessage(txBuf, txLen))
            {
                retVal = this.ReadResult(rxBuf, rxLen, responseHeader);
            }

            return retVal;
        }

        /// <summary>
        /// Checks the LRC (Longitudinal Redundancy Check) of the supplied data buffer and returns
        /// true if the calculated LRC matches the supplied LRC.
        /// </summary>
        /// <param name="buffer">The receie buffer containig data and LRC.</param>
        /// <param name="bufferPos">The index at which the LRC character is found in the message.</param>
        /// <returns>true if the calculated LRC matches the transmitted LRC.</returns>
        private unsafe bool CheckLRC(byte* buffer, int bufferPos)
        {
            uint uCalcLRC;
            int i;
            String tempLRC = null;
            String tempCalcLRC = null;

            bool passed = true;

            uCalcLRC = 0;
            // The received LRC is two ASCII hex characters at bufferPos and bufferPos + 1; the
            // comparison is on strings, so the device must send upper-case hex to match the "X2"
            // format.
            tempLRC = ((char)buffer[bufferPos]).ToString() + ((char)buffer[bufferPos + 1]).ToString();

            // Every byte before the LRC is summed, including the leading header byte.
            for (i = 0; i < bufferPos; i++)
            {
                uCalcLRC += buffer[i];
            }

            // Two's complement of the low byte of the sum, so all covered bytes plus the LRC add
            // to zero modulo 256. Example: a sum of 0x1C5 keeps 0xC5 and gives 256 - 197 = 59,
            // sent as "3B".
            uCalcLRC = (256 - (uCalcLRC & 0xFF)) & 0xFF;
            tempCalcLRC = uCalcLRC.ToString("X2");

            if (tempLRC != tempCalcLRC)
            {
                logMessageDelegate("LRC fail");
                logMessageDelegate(tempLRC);
                logMessageDelegate(tempCalcLRC);
                passed = false;
            }

            return passed;
        }

        /// <summary>
        /// Private method that calculates the LRC for the supplied buffer of data and 
        /// appends the calculated LRC to the buffer.
        /// </summary>
        /// <param name="buffer">The buffer to be transmitted.</param>
        /// <param name="numBytes">The length of the message.</param>
        private unsafe void CalcLRC(byte* buffer, int numBytes)
        {
            uint uCalcLRC;
            int i;
            String tempCalcLRC = null;

            tempCalcLRC = "";
            uCalcLRC = 0;
            for (i = 0; i < numBytes; i++)
            {
                uCalcLRC += buffer[i];
            }

            // Same reduction as CheckLRC; both methods must stay identical or every frame built
            // here will fail the device's check.
            uCalcLRC = (256 - (uCalcLRC & 0xFF)) & 0xFF;
            tempCalcLRC = uCalcLRC.ToString("X2");

            // The LRC goes out as two ASCII hex characters, so buffer needs room for numBytes + 2
            // bytes.
            buffer[numBytes] = (byte) tempCalcLRC[0];
            buffer[numBytes + 1] = (byte) tempCalcLRC[1];
        }


        /// <summary>
        /// Converts an ascii string to a primitive integer value.
        /// </summary>
        /// <param name="buffer">The raw message buffer.</param>
        /// <param name="startPos">The startig position of the ASCII message.</param>
        /// <param name="numChars">The length of the ASCII character.s</param>
        /// <param name="numStyle">The numerical interpretation of the strings required.</param>
        /// <returns>The integer value of the specified ASCII substring.</returns>
        private unsafe int ASCIIToInt(byte* buffer, int startPos, int numChars, System.Globalization.NumberStyles numStyle)
        {
            int i;
            String temp = null;
            temp = string.Empty;

            int retVal = 0;

            // Reads numChars raw bytes from startPos with no bounds check; the caller must make
            // sure the buffer holds them.
            for (i = 0; i < numChars; i++)
            {
                temp = temp + ((char)buffer[startPos + i]).ToString();
            }

            // Noise or lost sync can put non-hex or non-decimal characters here; the parse failure
            // is logged and 0 is returned, so callers cannot tell it apart from a real zero.
            try
            {
                // If actual number is not between int.MinValue & int.MaxValue then the Parse function returns an exception - this will
                // generally be caused by incorrect comms synchronisation caused by noise.
                retVal = int.Parse(temp, numStyle);
            }
            catch (Exception)
            {
                logMessageDelegate("Non ASCII data detected!");
            }
            return retVal;
        }

        /// <summary>
        /// Private method that extracts the specified parameter setup from the supplied parameterSet.
        /// </summary>
        /// <param name="paramSet">PrameterSet containing actual and current parameter values.</param>
        ///  <returns>The complete list of parameters supported.</returns>
        private List<ParameterRecord> GetParameterRecordList(ParameterSet paramSet, int address )
        {
		    int i;
		    ParamGroupRecord pGroup;
		    int j;

		    bool sFlagSet = false;
		    List<ParameterRecord> retVal=null;
		    ParamGroupRecord[] records = null;
		
		    pGroup = null;
		    bool flcParameterFound = false;

		    ParameterRecord paramRecord=null;

		    if (netStarters != null)
		    {
			    foreach (NetStarter ns in netStarters)
			    {
				    if (ns.Address == address)
				    {
					    sFlagSet = ns.SixWireEnabled;
				    }
			    }
		    }

		    // sixWireFlcParameters is rebuilt on every call and holds only the FLC records of the
		    // most recent six-wire starter. It is null when the address is not six-wire or is
		    // unknown.
		    if (!sFlagSet)
		    {
			    this.sixWireFlcParameters = null;
		    }
		    else
		    {
			    sixWireFlcParameters = new List<ParameterRecord>();
		    }
		
		    retVal = new List<ParameterRecord>();
		    records = paramSet.ParameterGroups;
		    for(i = 0; i < records.Length; ++i)
		    {
			    pGroup = records[i];

			    for(j = 0; j < pGroup.ParameterList.Length; ++j)
			    {
				    paramRecord = pGroup.ParameterList[j];
				    flcParameterFound = false;
				    if (pGroup.ContainsFLC)
				    {
					    // FLCIndexList holds positions within the group's ParameterList, compared
					    // against j, not global parameter numbers.
					    foreach (int fIndex in pGroup.FLCIndexList)
					    {
						    if (fIndex == j)
						    {
							    flcParameterFound = true;
						    }
					    }
				    }
				    if (sFlagSet && flcParameterFound)
				    {
					    sixWireFlcParameters.Add(paramRecord);
				    }

				    // Every record is returned in group order whatever the six-wire setting; FLC
				    // records for six-wire starters are also copied into sixWireFlcParameters.
				    retVal.Add(paramRecord);
			    }
		    }
		    return retVal;
        }


        private void OnCommsError(String message, CommsErrorType error, CommsErrorOutput output, bool goOffline)
        {
		    NetworkStatusEventArgs e = null;
		    CommsMode mode = CommsMode.COMMS_ERROR;

		    // Only goOffline escalates the event to OFFLINE and closes everything down; otherwise
		    // the network stays up and the host just sees COMMS_ERROR.
		    if (goOffline)
			    mode = CommsMode.OFFLINE;

		    e = new NetworkStatusEventArgs(mode, error, output);
		    e.ErrorMessage = message;
		    this.raise_NetworkStatusEvent(this, e);

		    if (goOffline)
		    {
			    this.OnNetworkOffline();
			    // Shutdown aborts serialThread. When this runs on that thread, the abort ends the
			    // worker itself, so nothing after this call in the worker's stack runs.
			    Shutdown();
		    }
        }
        #endregion 

        #endregion

        #endregion
    }
}
