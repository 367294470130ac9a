/*
 * Runs a binary serial link to one starter, which must sit at address 20, and implements IComms
 * for the host. The host calls public methods that store a request kind, and the arguments it
 * needs, in fields guarded by requestLock. A worker thread takes and clears that request and
 * carries it out, and when idle it polls live data or reconnects. Each exchange goes through
 * SendReceive, which writes a frame, reads the reply with retries through ReadResult, checks its
 * header and LRC, and marks the starter Disconnected on failure. Results and state changes reach
 * the host through events raised by the raise_ helpers. Initialise must run first, and the log and
 * message delegates must be registered before any error is reported.
 */
namespace WMComms.APBinary
{
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Threading;

	internal partial class ZenleDorBinary : IComms
	{
		public event LiveDataHandler LiveDataEvent;
		public event StateChangeHandler StateChangeEvent;
		public event NetSearchHandler NetSearchEvent;
		public event ParameterDownloadHandler ParameterDownloadEvent;
		public event ParameterUploadHandler ParameterUploadEvent;
		public event SingleParameterUploadHandler SingleParameterUploadEvent;
		public event SingleParameterDownloadHandler SingleParameterDownloadEvent;
		public event NetworkStatusHandler NetworkStatusEvent;
		public event RegisterDataHandler RegisterDataEvent;
		public event ReadTextHandler ReadTextEvent;

		private static string protocolName = "AP Binary";
		private static int MAX_ERROR_COUNT = 3;
		/// <summary>
		/// Created when first needed by SetMode or SendReceive; Shutdown sets it to null, so the
		/// next use creates a new port object.
		/// </summary>
		private ManagedComPort mComPort;
    private string portName;
    private int baudRate;

    private LogMessageDelegate logMessageDelegate;
    private GetMessageDelegate getMessageDelegate;
    private CommsMode commsMode;
    private Queue connectQueue;
    private Thread serialThread;
    /// <summary>
    /// The connected starter, or null; IsStarterOnline, UpdateSixWireFlag, the failure branch of
    /// SendReceive and the worker's idle polling all depend on it.
    /// </summary>
    private NetStarter netStarter;
    /// <summary>
    /// Counts idle worker passes; when it reaches 4 the worker polls or reconnects and sets it back
    /// to 0.
    /// </summary>
    private int liveDataCntr;
    private bool ignoreParamRevision;
    /// <summary>
    /// Lowered by one toward 0 by SendReceive whenever its failure branch is not taken, and never
    /// taken below 0 there.
    /// </summary>
    private int errorCntr;
    /// <summary>
    /// Retry count for every SendReceive call; the default of 3 from Initialise allows 4 read
    /// attempts per exchange.
    /// </summary>
    private int maxRetryCount;
    private bool logNetworkTraffic;
    /// <summary>
    /// A single-slot mailbox: a new request overwrites one the worker has not yet taken, so only
    /// the latest pending request is run.
    /// </summary>
    private SerialRequest serialRequest; //keep a detailed state of what to do
    private ConnectRequest connectRequest;
    private CommandRequest commandRequest;
    private ReadRegisterRequest readRegRequest;
    private ReadTextRequest readTextRequest;
    /// <summary>
    /// Created in Initialise, so any request method called before Initialise passes null to
    /// Monitor.Enter and throws.
    /// </summary>
    private Object requestLock;

    /// <summary>
    /// The fields below carry arguments from the public request methods to the worker, which reads
    /// them when it takes the matching SerialRequest value.
    /// </summary>
    private WMDatabase.ParameterSet paramSetToUpload;
    private bool checkParamDownloadLimits;
    private int parameterValueToUpload;
    private int parameterIndexToUpload;
    private string parameterNameToUpload;
    private int parameterDownloadIndex;
    private string parameterDownloadName;
    private WMDatabase.ParameterSet paramSetTemplate;

    internal ZenleDorBinary()
    {
    }

    public static string ProtocolName
    {
      get { return protocolName; }
    }
    public void Initialise()
    {
      // Starts in simulation with no pending request, no starter and no command, and resets the
      // idle counter and error count.
      commsMode = CommsMode.Simulation;
      serialRequest = SerialRequest.None;
      netStarter = null;
      commandRequest = null;
      liveDataCntr = 0;
      requestLock = new Object();
      errorCntr = 0;
      maxRetryCount = 3;  //default
      ignoreParamRevision = false;
    }

    /// <summary>
    /// Sets the current mode for all comms (online or simulation)
    /// </summary>
    /// <param name="mode">mode are to be either off-line or on-line</param>
    public bool SetMode(CommsMode mode)
    {
      bool ret;
      string logMessage;
      NetworkStatusEventArgs errorArgs = null, statusArgs = null;

      logMessage = null;
      ret = false;

      // Only a change into Online opens the port; asking for Online while already online skips
      // both branches and returns false.
      if(mode == CommsMode.Online && commsMode != CommsMode.Online)
      {
        if(mComPort == null)
        {
          mComPort = new ManagedComPort();
        }
        if(mComPort.OpenPort(portName, baudRate, 0, 0))
        {
          ret = true;
          statusArgs = new NetworkStatusEventArgs(CommsMode.Online);
          this.raise_NetworkStatusEvent(this, statusArgs);

          commsMode = CommsMode.Online;
        }
        else
        {
          // A failed open leaves commsMode unchanged and reports a COMM_INIT error whose text is
          // the "log_com_port_message" template with [comx] replaced by the port name, e.g. COM3.
          errorArgs = new NetworkStatusEventArgs(CommsMode.Offline, CommsErrorType.ErrorType_COMM_INIT, CommsErrorOutput.ErrorOutput_COMM_DLG);
          logMessage = getMessageDelegate.Invoke("log_com_port_message");
          logMessage = logMessage.Replace("[comx]", portName); 
          errorArgs.ErrorMessage = logMessage;
          this.raise_NetworkStatusEvent(this, errorArgs);
        }
      }
      //both simulation mode and off-line modes are treated the same for this protocol
      else if(mode == CommsMode.Simulation || mode == CommsMode.Offline)
      {
        // Offline is stored as Simulation, so both modes look the same to Shutdown and the worker.
        // The port closes, the worker is aborted and a status event is raised, then a Disconnected
        // state event is raised if a starter exists.
        commsMode = CommsMode.Simulation;
        Thread.Sleep(200);
        if(mComPort != null)
          mComPort.ClosePort();
        if(serialThread != null)
        {
          serialThread.Abort();
          serialThread = null;
        }
        statusArgs = new NetworkStatusEventArgs(CommsMode.Simulation);
        this.raise_NetworkStatusEvent(this, statusArgs);
        if(netStarter != null)
        {
          OnStarterOffline();
        }
        ret = true;
      }
      return ret;
    }

    /// <summary>
    /// Sets the registration list although no attempt is made to identify products (it gets rid
    /// of compiler warnings!)
    /// </summary>
    /// <param name="productList">list of registered products (probably not used)</param>
    public void SetProductList(WMDatabase.ProductRecord[] productList)
    {
    }

    public string[] GetComPorts()
    {
      return (null);
    }

    public int[] GetBaudRates()
    {
      int[] rateList;

      rateList= new int[3];
      // Three fixed rates are offered; SetBaudRate does not check its value against this list.
      rateList[0] = 9600; rateList[1] = 19200; rateList[2] = 38400;
      return (rateList);
    }

    public bool SetBaudRate(int baudRate)
    {
  	  // Stored only; the rate is used at the next port open in SetMode or SendReceive.
  	  this.baudRate = baudRate;
      return (true);
    }

    /// <summary>
    /// This is used to create libraries for other protocols with could be split into several libraries
    /// for us in different configurations. This allows the calling process to set the configuration
    /// so it can open the communications port.
    /// </summary>
    /// <param name="portName"></param>
    public bool SetComPort(string portName)
    {
      bool ret = false;

      // Stored only; the name is used at the next port open, and always reports success.
      this.portName = portName;
      ret = true;
      return (ret);
    }

    /// <summary>
    /// set the network parity of the network sub-system
    /// </summary>
    /// <param name="setting">the parity to use when connecting or sending messages on the network sub-system</param>
    /// <returns> returns true if successful, returns false otherwise </returns>
    public bool SetNetworkParity(ParitySetting setting)
    {
      bool ret;
      ret = true;
      return (ret);  //not supported in communication library
    }

    public string[] GetProtocols()
    {
      return (null);
    }

    public bool SetProtocol(string ProtocolName)
    {
      bool ret;
      //assume success
      ret = true;
      return (ret);
    }

    public void EnableComms()
    {
    }

    public void DisableComms()
    {
      // Closes the port but keeps mComPort and commsMode, so the next SendReceive finds it closed
      // and opens it again.
      if(mComPort != null)
        mComPort.ClosePort();
    }

    public void SetCommsRetryCounter(int retryCount)
    {
      // A value of 0 allows one read and no resend; a negative value makes the read loop in
      // SendReceive run zero times, so every exchange fails.
      maxRetryCount= retryCount;
    }

    public void SetActiveStarter(int Address)
    {
      //ascii only, binary uses exact number
    }

    public void ClearActiveStarter()
    {
      // ascii comms only
    }

    /// <summary>
    /// send a command that affects a group of starters at one time.
    /// IMPORTANT: remember to exclude the group master when sending the group command
    /// </summary>
    /// <param name="Command">the type of command used as parameter for the group call</param>
    /// <param name="Addresses">A list of starter addresses that are to be included</param>
    public void SendGroupCommand(StarterCommand Command, List<int> Addresses)  
    {
      // Every address other than 20 is skipped; 20 listed twice sends the command twice, and an
      // empty list sends nothing.
      foreach(int addr in Addresses)
      {
        //only master 20 is supported with APBinary
        if(addr == 20)
        {
          SendCommand(Command, addr);
        }
      }      
    }

    public void DownloadParameters(WMDatabase.ParameterSet psTemplate, int StarterAddress, bool checkParamLimits)
    {
      // The template and limit flag are kept for the worker, which reads them when it takes
      // ReadParameters.
      paramSetTemplate = psTemplate;

      Monitor.Enter(requestLock);
      checkParamDownloadLimits = checkParamLimits;
      serialRequest = SerialRequest.ReadParameters;
      Monitor.Exit(requestLock);
    }

    public void CancelParamDownload()
    {
      //not implemented
      Monitor.Enter(requestLock);
      // Overwrites any pending request; the worker does nothing for CancelParamRead, so the only
      // effect is that a read not yet taken is dropped.
      serialRequest = SerialRequest.CancelParamRead;
      Monitor.Exit(requestLock);
    }

    public void UploadParameters(WMDatabase.ParameterSet ps, int StarterAddress)
    {
      // Kept for the worker, which passes it to WriteParameterSet when it takes WriteParameters.
      paramSetToUpload = ps;

      Monitor.Enter(requestLock);
      serialRequest = SerialRequest.WriteParameters;
      Monitor.Exit(requestLock);
    }

    public void UploadParameter(int parameterIndex, int parameterValue, string parameterName, int starterAddress)
    {
      Monitor.Enter(requestLock);
      // The worker passes these three fields to WriteSingleParameter when it takes this request.
      this.parameterValueToUpload = parameterValue;
      this.parameterIndexToUpload = parameterIndex;
      this.parameterNameToUpload = parameterName;
      serialRequest = SerialRequest.WriteSingleParameter;
      Monitor.Exit(requestLock);
    }

    public void DownloadParameter(int parameterIndex, int starterAddress, string parameterName)
    {
      Monitor.Enter(requestLock);
      this.parameterDownloadIndex = parameterIndex;
      this.parameterDownloadName = parameterName;
      serialRequest = SerialRequest.ReadSingleParameter;
      Monitor.Exit(requestLock);
    }

    public void ReadRegisters(int starterAddress, int startingRegister, int registerCount)
    {
      Monitor.Enter(requestLock);
      // The request object carries the starting register and the count to the worker's
      // ReadRegisters overload.
      this.readRegRequest = new ReadRegisterRequest(startingRegister, registerCount);
      serialRequest = SerialRequest.ReadRegisters;
      Monitor.Exit(requestLock);
    }

    public void ReadText(
     int starterAddress,
      int primaryAddressPntr,             
      int supplementaryIndex,
      int startingRegister,
      int secondaryAddressPntr,
      System.Text.Encoding encoding //encoding to use when interpreting read text
      )
    {
      Monitor.Enter(requestLock);
      // The encoding travels in the request so the worker's ReadText can interpret the text it
      // reads.
      this.readTextRequest = new ReadTextRequest(primaryAddressPntr, supplementaryIndex, startingRegister, secondaryAddressPntr, encoding);
      serialRequest = SerialRequest.ReadText;
      Monitor.Exit(requestLock);

    }

    public void CancelParamUpload()
    {
      //not implemented
      Monitor.Enter(requestLock);
      // As with CancelParamDownload, the worker does nothing for this value, so only a write not
      // yet taken is dropped.
      serialRequest = SerialRequest.CancelParamWrite;
      Monitor.Exit(requestLock);
    }

    public void StartNetSearch()
    {
      // Starts the worker if needed; NetSearch is the only request the worker takes while not
      // online.
      CheckSerialThread();
      Monitor.Enter(requestLock);
      serialRequest = SerialRequest.NetSearch;
      Monitor.Exit(requestLock);
    }

    public void CancelNetSearch()
    {
    }

    /// <summary>
    /// Usually after a search for starters, a NetSearch command is raised for each
    /// starter found on the network.
    /// </summary>
    /// <param name="netStarterInfo"></param>
    public void PollStarter(NetStarterInfo netStarterInfo)
    {
      string message = null;
      NetworkStatusEventArgs errorArgs = null;

      // Only address 20 starts a connect; the worker runs it only once commsMode is Online.
      if (netStarterInfo.Address == 20)
      {
        CheckSerialThread();

        // Kept after the connect, because the worker's idle pass reuses this same request to
        // reconnect.
        connectRequest = new ConnectRequest(
            netStarterInfo.Address, 
            netStarterInfo.ProductCode, 
            netStarterInfo.ModelIndex,
            netStarterInfo.ParamSet,
            netStarterInfo.OverrideDetectedParamRev,
            //flag used internally with this protocol and library only
            netStarterInfo.SixWireConnection
            );

        //flagged when a connect fails due to incompatible starter
        connectRequest.IncompatibleStarterDetected = false;

        Monitor.Enter(requestLock);
        serialRequest = SerialRequest.Connect;
        Monitor.Exit(requestLock);
      }
      else if (this.netStarter == null)
      {
        // Other addresses are reported only while no starter is connected: the
        // "log_apbinary_address_message" template gets [aa] replaced by the address, e.g. 5, and a
        // NOT_BINARY error is raised in Simulation mode. With a starter connected, the call does
        // nothing.
        message = this.getMessageDelegate.Invoke("log_apbinary_address_message");
        message = message.Replace("[aa]", netStarterInfo.Address.ToString());
        logMessageDelegate.Invoke(message);
        errorArgs = new NetworkStatusEventArgs(CommsMode.Simulation, CommsErrorType.ErrorType_NOT_BINARY, CommsErrorOutput.ErrorOutput_NOT_BINARY);
        raise_NetworkStatusEvent(this, errorArgs);
      }
    }

    public void RemoveNetStarter(int address)
    {
      // The worker only raises a Disconnected state event for this; neither netStarter nor
      // connectRequest is cleared by it.
      if (address == 20)
      {
        Monitor.Enter(requestLock);
        serialRequest = SerialRequest.Disconnect;
        Monitor.Exit(requestLock);
      }
    }

    public void UpdateSixWireFlag(int address, bool sixWireEnabled)
    {
    // only master 20 is supported in AP binary because the address 
    //cannot be written to the starter and group addressing is not possible

      if (address == 20 && netStarter != null)
        netStarter.SixWireEnabled = sixWireEnabled;
    }

    public bool IsStarterOnline(int address)
    {
      // True only when all three hold, so address 20 with no connected starter, or any address
      // while not online, gives false.
      bool ret = false;
      // only master 20 is supported in AP binary because the address 
      //cannot be written to the starter and group addressing is not possible
      if (address == 20 && this.commsMode == CommsMode.Online && this.netStarter != null)
      {
        ret = true;
      }
      else
        ret = false;
      return ret;
    }

    public void SimulateTrip(int address, int tripCode)
    {
    }

    public void RegisterLogMessageDelegate(LogMessageDelegate logCallback)
    {
      logMessageDelegate = logCallback;
    }

    public void RegisterGetMessageDelegate(GetMessageDelegate logCallback)
    {
      getMessageDelegate = logCallback;
    }

    public void Shutdown()
    {
      // Does nothing while in Simulation, which also covers the state after SetMode(Offline);
      // mComPort is set to null only on this path.
      if(this.commsMode != CommsMode.Simulation)
      {
        commsMode = CommsMode.Simulation;
        if(mComPort != null)
        {
          mComPort.ClosePort();
          mComPort = null;
        }
        if(serialThread != null)
        {
          // Cleared before the abort, which ends this call when it runs on the worker itself, so
          // the next CheckSerialThread starts a new worker.
          Thread thread = serialThread;
          serialThread = null;
          thread.Abort();
        }
      }
    }

    protected virtual void raise_LiveDataEvent(object sender, WMComms.LiveDataEventArgs e)
    {
      LiveDataHandler handler = null;
      // Copies the delegate under lock(this) and calls the copy outside the lock, so the null
      // check and the call use the same handler list. Handlers run on the thread that raised the
      // event, which is the worker thread for events raised during its requests.
      lock (this)
      {
        handler = LiveDataEvent;
      }

      if (handler != null)
        handler(sender, e);
    }
    protected virtual void raise_StateChangeEvent(object sender, WMComms.StarterStateChangeEventArgs e)
    {
      StateChangeHandler handler = null;
      lock (this)
      {
        handler = StateChangeEvent;
      }

      if (handler != null)
        handler(sender, e);
    }
    protected virtual void raise_NetSearchEvent(object sender, WMComms.NetSearchEventArgs e)
    {
      NetSearchHandler handler = null;
      lock (this)
      {
        handler = NetSearchEvent;
      }

      if (handler != null)
        handler(sender, e);
    }
    protected virtual void raise_ParameterDownloadEvent(object sender, WMComms.ParamDownloadEventArgs e)
    {
      ParameterDownloadHandler handler = null;
      lock (this)
      {
        handler = ParameterDownloadEvent;
      }

      if (handler != null)
        handler(sender, e);
    }
    protected virtual void raise_ParameterUploadEvent(object sender, WMComms.ParamUploadEventArgs e)
    {
      ParameterUploadHandler handler = null;
      lock (this)
      {
        handler = ParameterUploadEvent;
      }

      if (handler != null)
        handler(sender, e);
    }
    protected virtual void raise_SingleParameterUploadEvent(object sender, WMComms.ParamUploadEventArgs e)
    {
      SingleParameterUploadHandler handler = null;
      lock (this)
      {
        handler = SingleParameterUploadEvent;
      }

      if (handler != null)
        handler(sender, e);
    }
    protected virtual void raise_SingleParameterDownloadEvent(object sender, WMComms.ParamDownloadEventArgs e)
    {
      SingleParameterDownloadHandler handler = null;
      lock (this)
      {
        handler = SingleParameterDownloadEvent;
      }

      if (handler != null)
        handler(sender, e);
    }
    protected virtual void raise_NetworkStatusEvent(object sender, WMComms.NetworkStatusEventArgs e)
    {
      // Same copy-then-call pattern; network status events also come from SetMode and PollStarter
      // on the caller's thread.
      NetworkStatusHandler handler = null;
      lock (this)
      {
        handler = NetworkStatusEvent;
      }

      if (handler != null)
        handler(sender, e);
    }
    protected virtual void raise_RegisterDataEvent(object sender, WMComms.RegisterEventArgs e)
    {
      RegisterDataHandler handler = null;
      lock (this)
      {
        handler = RegisterDataEvent;
      }

      if (handler != null)
        handler(sender, e);
    }
    protected virtual void raise_ReadTextEvent(object sender, WMComms.ReadTextEventArgs e)
    {
      ReadTextHandler handler = null;
      lock (this)
      {
        handler = ReadTextEvent;
      }

      if (handler != null)
        handler(sender, e);
    }

    public bool LogNetworkTraffic
    {
      // Write-only; when true, SendReceive and ReadResult log each byte sent and received as a
      // bracketed decimal, e.g. [29] [3] [214].
      set { this.logNetworkTraffic = value; }
    }

    private void LogErrorResponse(int errorCode)
    {
      string message = null;

      // Codes 1 to 8 have their own texts and any other code gets the default; code 3 logs
      // "Invalid register number (3) error received from starter". A log delegate must be
      // registered.
      switch(errorCode)
      {
      case 1:
        message= "Invalid command";
        break;
      case 2:
        message= "Invalid LRC";
        break;
      case 3:
        message= "Invalid register number";
        break;
      case 4:
        message= "Invalid parameter number";
        break;
      case 5:
        message= "Invalid parameter value";
        break;
      case 6:
        message= "Parameter write access denied";
        break;
      case 7:
        message= "Invalid text address";
        break;
      case 8:
        message= "Commamnd not available";
        break;
      default:
        message= "'Unknown starter error response'";
        break;
      }
      message += " (" + errorCode + ") error received from starter";
      logMessageDelegate.Invoke(message);
    }

    /// <summary>
    /// Calculates the LRC byte as the 2's complement of the binary sum of all the given bytes
    /// </summary>
    /// <param name="buffer">Array of bytes</param>
    /// <param name="numBytes">The length of the byte array</param>
    /// <returns>The calculated LRC value</returns>
    private unsafe static byte CalcBinaryLRC(byte* buffer, int numBytes)
    {
      // A uint is wide enough for any realistic sum, and only its low 8 bits are used afterwards.
      uint sum= 0;

      for(int i= 0; i < numBytes; i++)
      {
        sum += *(buffer+i);
      }
      // Bytes 29, 3 and 10 sum to 42 and give 256 - 42 = 214. A low byte of 0 gives 256, which the
      // byte cast turns into 0, so the data plus the LRC always sum to a multiple of 256.
      sum = 256 - (sum & 0xFF); // keep lower 8 bits only

      return (byte)sum;
    }

    private List<WMDatabase.ParameterRecord> GetParameterRecordList(WMDatabase.ParameterSet paramSet)
    {
      // Flattens the set group by group, keeping each group's own order; empty groups add nothing.
      List<WMDatabase.ParameterRecord> paramList= new List<WMDatabase.ParameterRecord>();
      WMDatabase.ParamGroupRecord[] paramGroupList = paramSet.ParameterGroups;
      
      foreach(WMDatabase.ParamGroupRecord group in paramGroupList)
      {
        foreach(WMDatabase.ParameterRecord param in group.ParameterList)
        {
          paramList.Add(param);
        }
      }

      return paramList;
    }

    private unsafe bool SendReceive(
      byte* txBuf, 
      int txLen, 
      byte* rxBuf, 
      int rxLen, 
      int responseHeader)
    {
      string logMessage = null;
      bool ret;
      StarterStateChangeEventArgs args = null;
      int sentMsgCnt, i;
      string failMessage = null;
      string lanSendMsgTemplate = null;
      string sendMsg = null;

      ret = false;


      // Opens the port on demand, so exchanges work again after DisableComms; a port that does not
      // open shows up below as a failed write or read.
      if(mComPort == null)
      {
        mComPort = new ManagedComPort();
      }
      if(!mComPort.IsPortOpen())
      {
        mComPort.OpenPort(portName, baudRate, 0, 0);
      }

      if(WriteMessage(txBuf, txLen))
      {
        logMessage = "";
        if(this.logNetworkTraffic)
        {
          for(sentMsgCnt = 0; sentMsgCnt < txLen; sentMsgCnt++)
          {
            logMessage += "[" + *(txBuf + sentMsgCnt) + "] ";
          }          
          // The sent frame fills the [mm] slot of the "log_sent_message" template.
          lanSendMsgTemplate= getMessageDelegate.Invoke("log_sent_message");
          sendMsg= lanSendMsgTemplate.Replace("[mm]", logMessage);
          logMessageDelegate.Invoke(sendMsg);
        }

        // Allows maxRetryCount + 1 read attempts in all. After a failed read the reply is read
        // once more, to take up late bytes, and the request is sent again when an attempt is left.
        for(i= 0; i <= maxRetryCount; i++)
        {
          ret = ReadResult(rxBuf, rxLen, responseHeader);
          if(!ret)
          {
            logMessageDelegate.Invoke(getMessageDelegate.Invoke("log_no_response"));

            // The resent frame is logged only when a resend really follows, that is while i <
            // maxRetryCount.
            if(logNetworkTraffic && i < maxRetryCount)
            {
              logMessage = "";
              for(sentMsgCnt = 0; sentMsgCnt < txLen; sentMsgCnt++)
              {
                logMessage += "[" + *(txBuf + sentMsgCnt) + "] ";
              }          
              lanSendMsgTemplate= getMessageDelegate.Invoke("log_sent_message");
              sendMsg= lanSendMsgTemplate.Replace("[mm]", logMessage);
              logMessageDelegate.Invoke(sendMsg);
            }
            Thread.Sleep(10);
            // This read's result is ignored; its effect is to take up any late bytes before the
            // request is written again.
            ReadResult(rxBuf, rxLen, responseHeader);
            if(i < maxRetryCount)
              WriteMessage(txBuf, txLen);
          }
          if(ret) break;
        }
      }
      else
      {
        ret = false;
      }
      // On failure with a starter that is not already Disconnected, it is marked Disconnected and
      // one state event for address 20 is raised; later failures do not repeat the event while it
      // stays Disconnected.
      if(!ret && netStarter != null)
      {
        if(netStarter.StarterState != StarterStatus.Disconnected)
        {
          failMessage = this.getMessageDelegate.Invoke("log_comms_fail");
          this.logMessageDelegate.Invoke(failMessage);
          args = new StarterStateChangeEventArgs();
          args.Address = 20;
          args.ModelNumberAvailable = true;
          args.State = StarterStatus.Disconnected; 
          netStarter.StarterState = StarterStatus.Disconnected;
          this.raise_StateChangeEvent(this, args);
        }
      }
      //no errors so decrease error count
      else if(errorCntr > 0)
        errorCntr--;

      return (ret);
    }

    private unsafe bool WriteMessage(byte* data, int dataLength)
    {
      int i;
      bool ret;

      ret = false;
      // Up to four write attempts, with a 10 ms pause after each failure; the first success ends
      // the loop.
      for(i= 0; i <= 3; i++)
      {
        ret = mComPort.Write(data, dataLength);
        if(!ret)
          Thread.Sleep(10);
        if(ret)
          break;
      }
      return ret;
    }


    private unsafe bool ReadResult(byte* readBuffer, int readLength, int responseHeader)
    {
      // For a fixed header, readLength is the whole reply size; for header 29 it is replaced by
      // the length the starter sends, and bufferCapacity keeps the caller's size as the upper
      // bound.
      int headerLength = 0;
      int readCnt;
      bool ret = false;
      int bufferCapacity = readLength;

      bool ok;
      int i;
      string receivedMsg = null;
      string lanReceiveTemplate = null;
      string receiveMsg = null;

      headerLength = 0;
      ok = true;

      // Read the header and length that start a variable response
      if(responseHeader == 29)
      {
        //read from buffer
        if(mComPort.Read(readBuffer, 2))
        {
          receivedMsg = "";
          if(this.logNetworkTraffic)
          {
            for(i= 0; i < 2; i++)
            {
              receivedMsg += "[" + *(readBuffer + i) + "] ";
            }          
            lanReceiveTemplate= getMessageDelegate.Invoke("log_received_message");
            receiveMsg= lanReceiveTemplate.Replace("[mm]", receivedMsg);
            logMessageDelegate.Invoke(receiveMsg);
          }

          //success responses
          if(*readBuffer == 29)
          {
            // The length byte counts the payload, and the LRC adds one: a length byte of 4 gives
            // readLength 5, so 2 + 5 = 7 bytes in all, which must fit the caller's buffer.
            readLength= *(readBuffer + 1) + 1;
            headerLength = 2;
            if(readLength + headerLength > bufferCapacity)
            {
              ok = false;
              logMessageDelegate.Invoke("Invalid response length from starter. Length = " + *(readBuffer + 1));
            }
          }
          //error response received from starter
          else if(*readBuffer == 7)
          {
            // In an error reply, the second byte is the error code.
            LogErrorResponse(*(readBuffer + 1));
            ok = false; //this means method deemed failure so retry if available
          }
          //invalid response from starter
          else
          {
            ok = false;
            logMessageDelegate.Invoke("Invalid response from starter. Header = " + *readBuffer);
          }
        }
        //failed first byte read
        else
        {
          logMessageDelegate.Invoke("Failed to read text from starter");
          ok = false;  //force retry if available
        }
      }

      // For header 29 the rest is read after the two header bytes; for any other header the whole
      // fixed-size reply is read from the start of the buffer.
      if(ok)
      if(mComPort.Read(readBuffer + headerLength, readLength))
      {
        receivedMsg = "";
        if(this.logNetworkTraffic)
        {
          for(i= 0; i < readLength + headerLength; i++)
          {
            receivedMsg += "[" + *(readBuffer + i) + "] ";
          }          
          lanReceiveTemplate= getMessageDelegate.Invoke("log_received_message");
          receiveMsg= lanReceiveTemplate.Replace("[mm]", receivedMsg);
          logMessageDelegate.Invoke(receiveMsg);
        }

        // The last byte is the LRC over every byte before it, header included, so in the 7-byte
        // example the first 6 are summed. When readLength is 2 a mismatch is not logged as an LRC
        // failure, and the header checks below decide.
        if(CalcBinaryLRC(readBuffer, readLength + headerLength - 1) != *(readBuffer + readLength + headerLength - 1) && readLength != 2)
        {
          logMessageDelegate.Invoke("LRC Fail");
          logMessageDelegate.Invoke("Expected " + CalcBinaryLRC(readBuffer, readLength + headerLength - 1));
          logMessageDelegate.Invoke("Received " + *(readBuffer + readLength + headerLength - 1));
        }
        else if(*readBuffer == responseHeader)
        {
          // Success needs the first byte to match the expected header; a correct LRC alone is not
          // enough.
          ret = true;
        }
        else if(readLength >= 2 && *readBuffer == 7)
        {
          // A fixed-size reply starting with 7 is an error reply from the starter, with the code
          // in its second byte.
          LogErrorResponse(*(readBuffer + 1));
        }
        else
        {
          logMessageDelegate.Invoke("Invalid response from starter. Header = " + *readBuffer);
        }
      }

      return (ret);
    }

    private void OnStarterOffline()
    {
      // Only raises the event; netStarter and its StarterState are left as they are.
      StarterStateChangeEventArgs args = null;

      //Setup an event to go offline
      if(netStarter != null)
      {
        args = new StarterStateChangeEventArgs();
        args.Address = netStarter.Address;
        args.State = StarterStatus.Disconnected;
        args.ModelNumberAvailable = true;
        raise_StateChangeEvent(this, args);
      }
    }

    private void OnCommsError(string message, CommsErrorType error)
    {
      // Raises the offline state event when a starter exists, and otherwise does nothing.
      if(netStarter != null)
      {
        OnStarterOffline();
      }
    }

    private void CheckSerialThread()
    {
      // Starts the worker only when none is recorded; Shutdown and SetMode set the field to null,
      // so the next call starts a new one. Being a foreground thread with an endless loop, it runs
      // until aborted.
      if(serialThread == null)
      {
        serialThread = new Thread(new ThreadStart(this.SerialWorker));
        serialThread.Start();
      }
    }

    private void SerialWorker()
    {
      SerialRequest copyRequest;

      while(true)
      {
        // Requests are taken only while online, except NetSearch, which lets a search run in
        // simulation; other requests wait in the slot until the mode changes or they are
        // overwritten.
        if(commsMode == CommsMode.Online || serialRequest == SerialRequest.NetSearch)
        {
          // The request is read and reset under one lock, so a request posted meanwhile is kept.
          Monitor.Enter(requestLock);
          copyRequest= serialRequest;
          serialRequest = SerialRequest.None;
          Monitor.Exit(requestLock);

          // For the two cancel requests nothing runs; taking them only cleared the slot.
          switch(copyRequest)
          {
          case SerialRequest.None:
            break;
          case SerialRequest.Connect:
            ConnectToStarter(connectRequest);
            break;
          case SerialRequest.Disconnect:
            if(netStarter != null)
            {
              OnStarterOffline();
            }
            break;
          case SerialRequest.SendCommand:
            SendStarterCommand(commandRequest);
            break;
          case SerialRequest.WriteParameters:
            WriteParameterSet(paramSetToUpload);
            break;
          case SerialRequest.CancelParamWrite:
            break;
          case SerialRequest.ReadParameters:
            ReadParameterSet(paramSetTemplate);
            break;
          case SerialRequest.CancelParamRead:
            break;
          case SerialRequest.NetSearch:
            SearchForStarter();
            break;
          case SerialRequest.WriteSingleParameter:
            WriteSingleParameter(this.parameterValueToUpload, this.parameterIndexToUpload, this.parameterNameToUpload);
            break;
          case SerialRequest.ReadSingleParameter:
            ReadSingleParameter(this.parameterDownloadIndex, this.parameterDownloadName);
            break;
          case SerialRequest.ReadRegisters:
            ReadRegisters(readRegRequest);
            break;
          case SerialRequest.ReadText:
            ReadText(readTextRequest);
            break;
          }

          // liveDataCntr rises only on idle passes, so a steady flow of requests delays polling.
          // On every 4th idle pass the worker reconnects a disconnected starter, reads live data
          // from a connected one, or, with no starter yet, retries the last connect unless that
          // starter was found incompatible.
          if(copyRequest == SerialRequest.None)
          {
            liveDataCntr++;
            if(liveDataCntr >= 4)
            {
              if(netStarter != null)
              {
                if(netStarter.StarterState == StarterStatus.Disconnected)
                {
                  if(connectRequest != null)
                    ConnectToStarter(connectRequest);
                }
                else
                {
                  ReadLiveData(netStarter);
                }
              }
              else if(connectRequest != null && !connectRequest.IncompatibleStarterDetected)
              {
                ConnectToStarter(connectRequest);
              }

              liveDataCntr = 0;
            }
          }
        }
        // The 100 ms pause runs on every pass, busy or idle, so four idle passes take at least 400
        // ms.
        Thread.Sleep(100);
      }
    }

  }
}
