/*
 * Drives a Modbus serial network of starters from one background worker thread. Most public calls
 * wrap a SerialRequest and put it on requestQueue. The worker is started by PollStarter or
 * StartNetSearch, and it acts only while the mode is Online. On each 100 ms pass it takes one
 * request, or, when the queue is empty, polls live data from the listed starters in turn, giving
 * the active starter an extra turn. Frames are built in raw byte buffers with a Modbus CRC-16
 * appended, written with retries, and replies are checked for address, function code and CRC.
 * Initialise must run before any other call.
 */
using System;

using System.Collections;

using System.Collections.Generic;

using System.Runtime.CompilerServices;

using System.Runtime.InteropServices;

using System.Text;

using WMComms;

using WMDatabase;

using System.Threading;





namespace WMComms.ModbusProtocol

{
  internal partial class Modbus: IComms

  {

    /// <summary>
    /// Runs once, before the type is first used. These values are public and not readonly, so other
    /// code can still change them afterwards.
    /// </summary>
    static Modbus()
    {
      MODBUS_DATA_OFFSET_LOW = 4;
      MODBUS_DATA_OFFSET_HIGH = 3;
      MAX_MESSAGE_RETRIES = 5;
      protocolName = "Modbus";
    }

    public static string ProtocolName
    {
      get { return protocolName; }
    }

    /// <summary>
    /// The constructor sets nothing, so the starter list, the queue and the lock object exist only
    /// after this runs. Calling it again drops all starters and queued requests without raising any
    /// Offline events.
    /// </summary>
    public virtual void Initialise()
    {
      commsMode = CommsMode.Offline;
      netStarters = new List<NetStarter>();
      requestQueue = new Queue();
      activeStarter = null;
      activeStarterLock = new object();
      liveDataCntr = 0;
      netStarterIndex = 0;
      netSearchActive = false;
      paramUploadActive = false;
      paramDownloadActive = false;
      ignoreParamRevision = false;
    }

    /// <summary>
    /// Going online creates the port wrapper once and reuses it later. Going offline sets the mode
    /// first, then waits 200 ms so the worker can finish its current pass before the port closes
    /// and the thread is aborted. True when the port opens or the network goes offline.
    /// </summary>
    public virtual bool SetMode(CommsMode mode)
    {
      bool result = false;

      // Online is tried only when not already online. A repeated Online request returns false and
      // leaves the port alone.
      if (mode == CommsMode.Online && commsMode != CommsMode.Online)
      {
        // The port wrapper and its timeout callback are created only once. Later Online requests
        // reopen the same wrapper.
        if (mComPort == null)
        {
          mComPort = new ManagedComPort();
          mComPort.BindPortTimeoutDelegate(new ManagedComPort.PortTimeoutDelegate(OnComPortTimeout));
        }

        // Uses the port name and baud rate stored earlier by SetComPort and SetBaudRate, together
        // with the parity and stop bits fields.
        if (mComPort.OpenPort(portName, baudRate, parity, stopBits))
        {
          raise_NetworkStatusEvent(this, new NetworkStatusEventArgs(CommsMode.Online));
          commsMode = CommsMode.Online;
          result = true;
        }
        else
        {
          NetworkStatusEventArgs errorArgs = new NetworkStatusEventArgs(CommsMode.Error, CommsErrorType.ComPortError, CommsErrorOutput.MessageBox);
          // getMessageDelegate must be registered before this point. The message template's
          // "[comx]" marker is replaced by the port name, so with port "COM3" the user sees the
          // text for COM3.
          string message = getMessageDelegate("log_com_port_message");
          message = message.Replace("[comx]", portName);
          errorArgs.ErrorMessage = message;
          raise_NetworkStatusEvent(this, errorArgs);
          commsMode = CommsMode.Offline;
        }
      }
      else if (mode == CommsMode.Offline)
      {
        commsMode = CommsMode.Offline;
        Thread.Sleep(200);

        if (mComPort != null)
        {
          mComPort.ClosePort();
        }

        if (serialThread != null)
        {
          serialThread.Abort();
          serialThread = null;
        }

        raise_NetworkStatusEvent(this, new NetworkStatusEventArgs(CommsMode.Offline));
        // Reports every known starter Offline and empties the list. Any PollStarter call after
        // this queues a fresh connect.
        OnNetworkOffline();
        result = true;
      }

      return result;
    }

    public virtual void SetProductList(ProductRecord[] productList)
    {
    }

    public virtual string[] GetComPorts()
    {
      return null;
    }

    public virtual int[] GetBaudRates()
    {
      int[] baudRates = new int[3];
      baudRates[0] = 9600;
      baudRates[1] = 19200;
      baudRates[2] = 38400;
      return baudRates;
    }

    /// <summary>
    /// Takes effect only on the next OpenPort in SetMode, not on a port that is already open.
    /// </summary>
    public virtual bool SetBaudRate(int baudRate)
    {
      this.baudRate = baudRate;
      return true;
    }

    public virtual bool SetComPort(string portName)
    {
      this.portName = portName;
      return true;
    }

    public virtual string[] GetProtocols()
    {
      return null;
    }

    public virtual bool SetProtocol(string ProtocolName)
    {
      return true;
    }

    public virtual void EnableComms()
    {
    }

    /// <summary>
    /// Closes the port but leaves commsMode unchanged.
    /// </summary>
    public virtual void DisableComms()
    {
      if (mComPort != null)
      {
        mComPort.ClosePort();
      }
    }

    public virtual void SetCommsRetryCounter(int retryCount)
    {
    }

    /// <summary>
    /// Holds the starter list's lock while waiting up to 6 s for activeStarterLock, which the
    /// worker holds during an active-starter poll. On timeout, or for an unknown address, the
    /// active starter stays as it was and nothing is reported.
    /// </summary>
    public virtual void SetActiveStarter(int Address)
    {
      lock (netStarters)
      {
        foreach (NetStarter starter in netStarters)
        {
          if (starter.Address == Address && Monitor.TryEnter(activeStarterLock, 6000))
          {
            activeStarter = starter;
            Monitor.Exit(activeStarterLock);
          }
        }
      }
    }

    /// <summary>
    /// Waits up to 6 s for activeStarterLock. If it times out, the active starter is left set
    /// without any report.
    /// </summary>
    public virtual void ClearActiveStarter()
    {
      if (Monitor.TryEnter(activeStarterLock, 6000))
      {
        activeStarter = null;
        Monitor.Exit(activeStarterLock);
      }
    }

    public virtual void SendGroupCommand(StarterCommand Command, List<int> Addresses)
    {
      // Each entry is handled on its own, so an address listed twice is sent the command twice.
      // Starters that are Offline or still Connecting are skipped silently. SendCommand runs while
      // the list lock is held.
      foreach (int address in Addresses)
      {
        // The worker adds and removes starters under the list's lock.
        lock (netStarters)
        {
          foreach (NetStarter starter in netStarters)
          {
            if (starter.Address == address && starter.StarterState != StarterStatus.Offline && starter.StarterState != StarterStatus.Connecting)
            {
              SendCommand(Command, address);
            }
          }
        }
      }
    }

    public virtual void DownloadParameters(ParameterSet psTemplate, int StarterAddress, bool checkParamLimits)
    {
      // Reading values from the starter is queued as a ReadParameters request. The active flag is
      // set before the request is queued.
      SerialRequest request = new SerialRequest(ZenleDorAsciiProtocol.SerialRequestType.ReadParameters, psTemplate, StarterAddress);
      paramDownloadActive = true;
      lock (requestQueue)
      {
        requestQueue.Enqueue(request);
      }
    }

    public virtual void CancelParamDownload()
    {
      // Only the flag is cleared. A request still in the queue stays there and the worker runs it.
      paramDownloadActive = false;
    }

    public virtual void UploadParameters(ParameterSet ps, int StarterAddress)
    {
      // Writing to the starter is queued as WriteParameters. The flag is set before the request is
      // queued.
      SerialRequest request = new SerialRequest(ZenleDorAsciiProtocol.SerialRequestType.WriteParameters, ps, StarterAddress);
      paramUploadActive = true;
      lock (requestQueue)
      {
        requestQueue.Enqueue(request);
      }
    }

    public virtual void UploadParameter(int parameterIndex, int parameterValue, string parameterName, int starterAddress)
    {
      // No active flag is set for a single write, so no cancel call applies to it.
      SerialRequest request = new SerialRequest(ZenleDorAsciiProtocol.SerialRequestType.WriteSingleParameter, parameterIndex, parameterValue, parameterName, starterAddress);
      lock (requestQueue)
      {
        requestQueue.Enqueue(request);
      }
    }

    public virtual void DownloadParameter(int parameterIndex, int starterAddress, string parameterName)
    {
    }

    public virtual void ReadRegisters(int starterAddress, int startingRegister, int registerCount)
    {
    }

    public virtual void ReadText(int starterAddress, int primaryAddressPntr, int supplementaryIndex, int startingRegister, int secondaryAddressPntr, Encoding encoding)
    {
    }

    public virtual void CancelParamUpload()
    {
      paramUploadActive = false;
    }

    public virtual void StartNetSearch()
    {
      // The worker is started first, but it ignores the queue until SetMode(Online) has succeeded.
      CheckSerialThread();
      netSearchActive = true;
      SerialRequest request = new SerialRequest(ZenleDorAsciiProtocol.SerialRequestType.NetSearch);
      lock (requestQueue)
      {
        requestQueue.Enqueue(request);
      }
    }

    public virtual void CancelNetSearch()
    {
      netSearchActive = false;
    }

    public virtual void PollStarter(NetStarterInfo netStarterInfo)
    {
      // Only the starter list is checked, not the queue. Repeated calls made before a connect
      // request is handled each queue another connect for the same address.
      bool isNewStarter = true;
      CheckSerialThread();

      lock (netStarters)
      {
        foreach (NetStarter starter in netStarters)
        {
          if (starter.Address == netStarterInfo.Address)
          {
            isNewStarter = false;
          }
        }
      }

      if (isNewStarter)
      {
        ConnectRequest connectRequest = new ConnectRequest(netStarterInfo.Address, netStarterInfo.ProductCode, netStarterInfo.ModelIndex, netStarterInfo.ParamSet, netStarterInfo.OverrideDetectedParamRev, netStarterInfo.SixWireConnection);
        SerialRequest request = new SerialRequest(connectRequest);
        lock (requestQueue)
        {
          requestQueue.Enqueue(request);
        }
      }
    }

    public virtual void RemoveNetStarter(int address)
    {
      // The worker runs DisconnectFromStarter later, which raises an Offline state change even
      // when the address is not in the list.
      SerialRequest request = new SerialRequest(ZenleDorAsciiProtocol.SerialRequestType.Disconnect, address);
      lock (requestQueue)
      {
        requestQueue.Enqueue(request);
      }
    }

    public virtual void UpdateSixWireFlag(int address, bool sixWireEnabled)
    {
      // netStarters is null before Initialise. An unknown address changes nothing.
      if (netStarters != null)
      {
        lock (netStarters)
        {
          foreach (NetStarter starter in netStarters)
          {
            if (starter.Address == address)
            {
              starter.SixWireEnabled = sixWireEnabled;
            }
          }
        }
      }
    }

    public virtual bool IsStarterOnline(int address)
    {
      // A Connecting starter counts as online here. SendGroupCommand, by contrast, skips it.
      bool online = false;
      // The worker adds and removes starters under the list's lock.
      lock (netStarters)
      {
        foreach (NetStarter starter in netStarters)
        {
          if (starter.Address == address && starter.StarterState != StarterStatus.Offline)
          {
            online = true;
          }
        }
      }
      return online;
    }

    public virtual void SimulateTrip(int address, int tripCode)
    {
    }

    public virtual void RegisterLogMessageDelegate(LogMessageDelegate logCallback)
    {
      logMessageDelegate = logCallback;
    }

    public virtual void RegisterGetMessageDelegate(GetMessageDelegate logCallback)
    {
      getMessageDelegate = logCallback;
    }

    /// <summary>
    /// Unlike SetMode(Offline), this does not raise any status event.
    /// </summary>
    public virtual void Shutdown()
    {
      commsMode = CommsMode.Offline;

      if (mComPort != null)
      {
        mComPort.ClosePort();
      }

      if (serialThread != null)
      {
        // Cleared before the abort, which ends this call when it runs on the worker itself, so
        // the next CheckSerialThread starts a new worker.
        Thread thread = serialThread;
        serialThread = null;
        thread.Abort();
      }
    }

    /// <summary>
    /// Each add and remove accessor is marked Synchronized, so it locks on this instance. The other
    /// events below follow the same pattern.
    /// </summary>
    public virtual event LiveDataHandler LiveDataEvent
    {
      [MethodImpl(MethodImplOptions.Synchronized)]
      add { liveDataHandler += value; }
      [MethodImpl(MethodImplOptions.Synchronized)]
      remove { liveDataHandler -= value; }
    }

    protected virtual void raise_LiveDataEvent(object sender, LiveDataEventArgs e)
    {
      // Copying the delegate first means a handler removed on another thread between the null
      // check and the call cannot make the call fail with a null delegate. The other raise methods
      // work the same way.
      LiveDataHandler handler = liveDataHandler;
      if (handler != null)
      {
        handler(sender, e);
      }
    }

    public virtual event StateChangeHandler StateChangeEvent
    {
      [MethodImpl(MethodImplOptions.Synchronized)]
      add { stateChangeHandler += value; }
      [MethodImpl(MethodImplOptions.Synchronized)]
      remove { stateChangeHandler -= value; }
    }

    protected virtual void raise_StateChangeEvent(object sender, StarterStateChangeEventArgs e)
    {
      StateChangeHandler handler = stateChangeHandler;
      if (handler != null)
      {
        handler(sender, e);
      }
    }

    public virtual event NetSearchHandler NetSearchEvent
    {
      [MethodImpl(MethodImplOptions.Synchronized)]
      add { netSearchHandler += value; }
      [MethodImpl(MethodImplOptions.Synchronized)]
      remove { netSearchHandler -= value; }
    }

    protected virtual void raise_NetSearchEvent(object sender, NetSearchEventArgs e)
    {
      NetSearchHandler handler = netSearchHandler;
      if (handler != null)
      {
        handler(sender, e);
      }
    }

    public virtual event ParameterDownloadHandler ParameterDownloadEvent
    {
      [MethodImpl(MethodImplOptions.Synchronized)]
      add { parameterDownloadHandler += value; }
      [MethodImpl(MethodImplOptions.Synchronized)]
      remove { parameterDownloadHandler -= value; }
    }

    protected virtual void raise_ParameterDownloadEvent(object sender, ParamDownloadEventArgs e)
    {
      ParameterDownloadHandler handler = parameterDownloadHandler;
      if (handler != null)
      {
        handler(sender, e);
      }
    }

    public virtual event ParameterUploadHandler ParameterUploadEvent
    {
      [MethodImpl(MethodImplOptions.Synchronized)]
      add { parameterUploadHandler += value; }
      [MethodImpl(MethodImplOptions.Synchronized)]
      remove { parameterUploadHandler -= value; }
    }

    protected virtual void raise_ParameterUploadEvent(object sender, ParamUploadEventArgs e)
    {
      ParameterUploadHandler handler = parameterUploadHandler;
      if (handler != null)
      {
        handler(sender, e);
      }
    }

    public virtual event SingleParameterUploadHandler SingleParameterUploadEvent
    {
      [MethodImpl(MethodImplOptions.Synchronized)]
      add { singleParameterUploadHandler += value; }
      [MethodImpl(MethodImplOptions.Synchronized)]
      remove { singleParameterUploadHandler -= value; }
    }

    protected virtual void raise_SingleParameterUploadEvent(object sender, ParamUploadEventArgs e)
    {
      SingleParameterUploadHandler handler = singleParameterUploadHandler;
      if (handler != null)
      {
        handler(sender, e);
      }
    }

    public virtual event SingleParameterDownloadHandler SingleParameterDownloadEvent
    {
      [MethodImpl(MethodImplOptions.Synchronized)]
      add { singleParameterDownloadHandler += value; }
      [MethodImpl(MethodImplOptions.Synchronized)]
      remove { singleParameterDownloadHandler -= value; }
    }

    protected virtual void raise_SingleParameterDownloadEvent(object sender, ParamDownloadEventArgs e)
    {
      SingleParameterDownloadHandler handler = singleParameterDownloadHandler;
      if (handler != null)
      {
        handler(sender, e);
      }
    }

    public virtual event NetworkStatusHandler NetworkStatusEvent
    {
      [MethodImpl(MethodImplOptions.Synchronized)]
      add { networkStatusHandler += value; }
      [MethodImpl(MethodImplOptions.Synchronized)]
      remove { networkStatusHandler -= value; }
    }

    protected virtual void raise_NetworkStatusEvent(object sender, NetworkStatusEventArgs e)
    {
      NetworkStatusHandler handler = networkStatusHandler;
      if (handler != null)
      {
        handler(sender, e);
      }
    }

    public virtual event RegisterDataHandler RegisterDataEvent
    {
      [MethodImpl(MethodImplOptions.Synchronized)]
      add { registerDataHandler += value; }
      [MethodImpl(MethodImplOptions.Synchronized)]
      remove { registerDataHandler -= value; }
    }

    protected virtual void raise_RegisterDataEvent(object sender, RegisterEventArgs e)
    {
      RegisterDataHandler handler = registerDataHandler;
      if (handler != null)
      {
        handler(sender, e);
      }
    }

    public virtual event ReadTextHandler ReadTextEvent
    {
      [MethodImpl(MethodImplOptions.Synchronized)]
      add { readTextHandler += value; }
      [MethodImpl(MethodImplOptions.Synchronized)]
      remove { readTextHandler -= value; }
    }

    protected virtual void raise_ReadTextEvent(object sender, ReadTextEventArgs e)
    {
      ReadTextHandler handler = readTextHandler;
      if (handler != null)
      {
        handler(sender, e);
      }
    }

    /// <summary>
    /// Write-only. ReadResult, ReadSerialParameter and WriteMessage read this flag to decide
    /// whether to log every frame byte by byte.
    /// </summary>
    public virtual bool LogNetworkTraffic
    {
      [param: MarshalAs(UnmanagedType.U1)]
      set { logNetworkTraffic = value; }
    }

    private void CheckSerialThread()
    {
      // A new worker starts only while serialThread is null, which Shutdown and SetMode(Offline)
      // restore. The test and the start are not done under a lock.
      if (serialThread == null)
      {
        serialThread = new Thread(new ThreadStart(SerialWorker));
        serialThread.Start();
      }
    }

    private void SerialWorker()
    {
      // Loops until the thread is aborted by Shutdown or SetMode(Offline).
      while (true)
      {
        SerialRequest request = null;

        // In any other mode a pass does nothing but sleep, and queued requests wait.
        if (commsMode == CommsMode.Online)
        {
          // Only one request is taken per pass, and any queued request takes priority over
          // live-data polling for that pass.
          if (requestQueue.Count > 0)
          {
            lock (requestQueue)
            {
              request = (SerialRequest)requestQueue.Dequeue();
            }
          }

          if (request != null)
          {
            switch (request.RequestType)
            {
              case ZenleDorAsciiProtocol.SerialRequestType.Connect:
                ConnectToStarter(request.ConnectReq);
                break;
              case ZenleDorAsciiProtocol.SerialRequestType.Disconnect:
                DisconnectFromStarter(request.Address);
                break;
              case ZenleDorAsciiProtocol.SerialRequestType.SendCommand:
                SendStarterCommand(request.CommandReq);
                break;
              case ZenleDorAsciiProtocol.SerialRequestType.WriteParameters:
                WriteParameters(request.ParamSet, request.Address);
                break;
              case ZenleDorAsciiProtocol.SerialRequestType.ReadParameters:
                ReadParameters(request.ParamSet, request.Address);
                break;
              case ZenleDorAsciiProtocol.SerialRequestType.NetSearch:
                SearchNetwork();
                break;
              case ZenleDorAsciiProtocol.SerialRequestType.WriteSingleParameter:
                WriteSingleParameter(request.ParamValue, request.ParamIndex, request.Address, request.ParamName);
                break;
            }
          }
          else
          {
            // Counts idle passes. Passes 1 to 4 poll the starters in turn, and pass 5 polls the
            // active starter and resets the count to 0. That gives the active starter one poll in
            // every five idle passes. With no active starter the count keeps growing and every
            // idle pass polls in turn.
            liveDataCntr = liveDataCntr + 1;

            if (liveDataCntr >= 5 && activeStarter != null)
            {
              // The active starter is tested again inside the lock because ClearActiveStarter or
              // DisconnectFromStarter may have cleared it in between. If the 2 s wait times out,
              // the count is not reset and the next pass tries again.
              if (Monitor.TryEnter(activeStarterLock, 2000))
              {
                // The lock is released even when going offline aborts this thread mid-poll.
                try
                {
                  if (activeStarter != null)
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
            else if (netStarters.Count > 0)
            {
              // Pulls the index back after starters are removed. For example, with 2 starters and
              // index 5, it becomes 1. An index equal to Count is not pulled back; that pass reads
              // nothing and the index wraps to 0 below.
              if (netStarterIndex > netStarters.Count)
              {
                netStarterIndex = netStarters.Count - 1;
              }

              if (Monitor.TryEnter(activeStarterLock, 2000))
              {
                // Skips the active starter in the round because it gets its own polls. With
                // starters [A, B, C], B active and index 1, the index moves to 2, C is read, and
                // the index then wraps to 0.
                if (activeStarter != null && netStarters.Count >= netStarterIndex + 1 && object.ReferenceEquals(netStarters[netStarterIndex], activeStarter) && netStarters.Count > 1)
                {
                  if (netStarterIndex < netStarters.Count - 1)
                  {
                    netStarterIndex = netStarterIndex + 1;
                  }
                  else
                  {
                    netStarterIndex = 0;
                  }
                }
                Monitor.Exit(activeStarterLock);
              }

              if (netStarters.Count >= netStarterIndex + 1)
              {
                // The true flag marks a round-robin poll; the active-starter poll above passes
                // false.
                ReadLiveData(netStarters[netStarterIndex], true);
              }

              if (netStarterIndex < netStarters.Count - 1)
              {
                netStarterIndex = netStarterIndex + 1;
              }
              else
              {
                netStarterIndex = 0;
              }
            }
          }

          // mComPort is always set here, because the mode can only be Online after SetMode created
          // the port. OnCommsError with goOffline ends in Shutdown, which aborts this same thread.
          if (!mComPort.IsPortOpen())
          {
            OnCommsError(portName + " has been closed or has an error", CommsErrorType.ComPortError, CommsErrorOutput.MessageBox, true);
          }
        }

        // Paces the loop. A pass therefore takes at least 100 ms plus any serial exchange.
        Thread.Sleep(100);
      }
    }

    /// <summary>
    /// Reports every listed starter as Offline and then empties the list and clears the active
    /// starter. After this, PollStarter treats each starter as new again.
    /// </summary>
    private void OnNetworkOffline()
    {
      StarterStateChangeEventArgs args = new StarterStateChangeEventArgs();

      // The same args object is reused for every starter. A handler that keeps it sees only the
      // last starter's values. The list is read here without its lock.
      foreach (NetStarter starter in netStarters)
      {
        args.Address = starter.Address;
        args.State = StarterStatus.Offline;
        args.ModelNumberAvailable = starter.ModelNumAvailable;
        raise_StateChangeEvent(this, args);
      }

      lock (netStarters)
      {
        netStarters.Clear();
      }
      activeStarter = null;
    }

    private void OnStarterOffline(int starterAddress)
    {
      StarterStateChangeEventArgs args = new StarterStateChangeEventArgs();

      // Raises a comms error in Error mode for each matching list entry. The state change below is
      // raised once whether or not the address was found; when it wasn't found,
      // ModelNumberAvailable keeps its default.
      foreach (NetStarter starter in netStarters)
      {
        if (starter.Address == starterAddress)
        {
          OnCommsError("Starter offline", CommsErrorType.StarterError, CommsErrorOutput.MessageBox, false);
          args.ModelNumberAvailable = starter.ModelNumAvailable;
        }
      }

      args.Address = starterAddress;
      args.State = StarterStatus.Offline;
      raise_StateChangeEvent(this, args);
    }

    private void OnNoStarterResponse(NetStarter starter, string errorMessage)
    {
      // errorMessage is not passed on. The user sees the generic "Starter offline" text from
      // OnStarterOffline.
      starter.StarterState = StarterStatus.Offline;
      OnStarterOffline(starter.Address);
    }

    private void DisconnectFromStarter(int starterAddress)
    {
      NetStarter found = null;

      // If the address appears more than once, the last match is removed.
      foreach (NetStarter starter in netStarters)
      {
        if (starter.Address == starterAddress)
        {
          found = starter;
        }
      }

      if (found != null)
      {
        // Clears the active starter first so the worker no longer picks it for active polls.
        if (object.ReferenceEquals(found, activeStarter))
        {
          activeStarter = null;
        }
        lock (netStarters)
        {
          netStarters.Remove(found);
        }
      }

      OnStarterOffline(starterAddress);
    }

    private void FireStateChangeEvent(int address, StarterStatus state, int tripCode, [MarshalAs(UnmanagedType.U1)] bool modelNumAvailable)
    {
      StarterStateChangeEventArgs args = new StarterStateChangeEventArgs();
      args.Address = address;
      args.State = state;
      args.TripCode = tripCode;
      args.ModelNumberAvailable = modelNumAvailable;
      raise_StateChangeEvent(this, args);
    }

    /// <summary>
    /// Builds a read frame with function 3 into 8 bytes: address, function, register high and low
    /// bytes, count high byte always 0, the low byte of numRegisters, then two CRC bytes. For
    /// address 1, register 0 and count 1 the frame is 01 03 00 00 00 01 84 0A.
    /// </summary>
    private unsafe void BuildRequestMessage(byte* txBuf, int starterAddr, int registerAddr, int numRegisters)
    {
      txBuf[0] = (byte)starterAddr;
      txBuf[1] = 3;
      txBuf[2] = (byte)(registerAddr >> 8);
      txBuf[3] = (byte)registerAddr;
      txBuf[4] = 0;
      txBuf[5] = (byte)numRegisters;
      CalcCRC(txBuf, 6);
    }

    /// <summary>
    /// Builds a write-single-register frame with function 6 into 8 bytes. It always targets
    /// register 1, and only the low byte of commandNum is sent as the value.
    /// </summary>
    private unsafe void BuildCommandMessage(byte* txBuf, int starterAddr, int commandNum)
    {
      txBuf[0] = (byte)starterAddr;
      txBuf[1] = 6;
      txBuf[2] = 0;
      txBuf[3] = 1;
      txBuf[4] = 0;
      txBuf[5] = (byte)commandNum;
      CalcCRC(txBuf, 6);
    }

    /// <summary>
    /// readLength is the full expected reply length including the two CRC bytes, and readBuffer
    /// must hold that many. True only when a reply was read, it echoes both the sent address and
    /// the sent function code, and its CRC matches.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    private unsafe bool ReadResult(byte* readBuffer, int readLength, byte* txBuf)
    {
      bool result = false;

      if (mComPort.Read(readBuffer, readLength))
      {
        if (logNetworkTraffic)
        {
          string bytes = "";
          for (int i = 0; i < readLength; i++)
          {
            bytes = bytes + "[" + readBuffer[i].ToString() + "] ";
          }
          string message = getMessageDelegate("log_received_message");
          message = message.Replace("[mm]", bytes);
          logMessageDelegate(message);
        }

        // The CRC is checked only after the echo matches. A reply from another address is logged
        // and fails without a CRC check.
        if (readBuffer[0] == txBuf[0] && readBuffer[1] == txBuf[1])
        {
          result = CheckCRC(readBuffer, readLength - 2);
        }
        else if (readBuffer[0] != txBuf[0])
        {
          logMessageDelegate("Modbus address response error. Expected = " + txBuf[0].ToString() + ". Result = " + readBuffer[0].ToString());
        }
        else if (readBuffer[1] != txBuf[1])
        {
          // A Modbus exception reply sets the top bit of the function code (a function 3
          // exception arrives as 0x83) and carries the exception code in the next byte. The text
          // for each code below is this program's own wording.
          byte errorCode = readBuffer[2];
          string errorMessage = "Modbus";

          switch (errorCode)
          {
            case 1:
              errorMessage = errorMessage + " illegal function code";
              break;
            case 2:
              errorMessage = errorMessage + " illegal boundary fault";
              break;
            case 3:
              errorMessage = errorMessage + " not readable data";
              break;
            case 4:
              errorMessage = errorMessage + " not writable data";
              break;
            case 5:
              errorMessage = errorMessage + " data boundary fault";
              break;
            case 6:
              errorMessage = errorMessage + " illegal command code";
              break;
            case 7:
              errorMessage = errorMessage + " illegal parameter read";
              break;
            case 8:
              errorMessage = errorMessage + " illegal parameter write";
              break;
            case 9:
              errorMessage = errorMessage + " unsupported command";
              break;
            case 10:
              errorMessage = errorMessage + " local comms error";
              break;
            default:
              errorMessage = errorMessage + " unknown";
              break;
          }

          // For example, exception code 2 is logged as "Modbus illegal boundary fault (2) error
          // response".
          errorMessage = errorMessage + " (" + errorCode.ToString() + ") error response";
          logMessageDelegate(errorMessage);
        }
      }

      return result;
    }

    /// <summary>
    /// The request is written with WriteMessage's retries, then rxLen bytes are read. The result is
    /// true only when both succeed and the last two bytes hold the CRC of the rest.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    private unsafe bool ReadSerialParameter(byte* txBuf, int txLen, byte* rxBuf, int rxLen)
    {
      bool result = false;

      if (WriteMessage(txBuf, txLen))
      {
        if (logNetworkTraffic)
        {
          string sentBytes = null;
          for (int i = 0; i < txLen; i++)
          {
            sentBytes = sentBytes + "[" + txBuf[i].ToString() + "] ";
          }
          string sentMessage = getMessageDelegate("log_sent_message");
          sentMessage = sentMessage.Replace("[mm]", sentBytes);
          logMessageDelegate(sentMessage);
        }

        if (mComPort.Read(rxBuf, rxLen))
        {
          if (logNetworkTraffic)
          {
            string receivedBytes = "";
            for (int i = 0; i < rxLen; i++)
            {
              receivedBytes = receivedBytes + "[" + rxBuf[i].ToString() + "] ";
            }
            string receivedMessage = getMessageDelegate("log_received_message");
            receivedMessage = receivedMessage.Replace("[mm]", receivedBytes);
            logMessageDelegate(receivedMessage);
          }

          // As in ReadResult, the CRC is the last two bytes. Unlike ReadResult, this skips the
          // echo checks on address and function code.
          if (CheckCRC(rxBuf, rxLen - 2))
          {
            result = true;
          }
        }
      }

      return result;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    private unsafe bool WriteMessage(byte* data, int dataLength)
    {
      bool written = false;
      int attempt = 0;

      // The first write happens at attempt 0, and the loop repeats while the old value of attempt
      // is below 8. That allows up to 9 writes in all, with a 10 ms pause after each failure, so
      // about 90 ms of waiting before it gives up.
      do
      {
        written = mComPort.Write(data, dataLength);

        if (!written)
        {
          Thread.Sleep(10);
        }
        else if (logNetworkTraffic)
        {
          string bytes = null;
          for (int i = 0; i < dataLength; i++)
          {
            bytes = bytes + "[" + data[i].ToString() + "] ";
          }
          string message = getMessageDelegate("log_sent_message");
          message = message.Replace("[mm]", bytes);
          logMessageDelegate(message);
        }

        if (written)
        {
          break;
        }
      } while (attempt++ < 8);

      return written;
    }

    /// <summary>
    /// False when all write attempts fail or when ReadResult rejects the reply. Nothing is retried
    /// at this level.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    private unsafe bool SendReceive(byte* txBuf, int txLen, byte* rxBuf, int rxLen)
    {
      bool result = false;
      if (WriteMessage(txBuf, txLen))
      {
        result = ReadResult(rxBuf, rxLen, txBuf);
      }
      return result;
    }

    /// <summary>
    /// Checks a received frame's Modbus CRC-16 over its first dataLength bytes; the two CRC bytes
    /// are read from dataLength and dataLength + 1, low byte first. The buffer must therefore hold
    /// at least dataLength + 2 bytes.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    private unsafe bool CheckCRC(byte* buffer, int dataLength)
    {
      bool result = true;
      int networkCrc = buffer[dataLength];
      networkCrc = networkCrc | (buffer[dataLength + 1] << 8);

      // Uses the Modbus CRC-16: it starts at 0xFFFF and shifts right with the reflected polynomial
      // 0xA001. For bytes 01 03 00 00 00 01 the result is 0x0A84, which is sent as 84 then 0A.
      int crc = 0xFFFF;
      for (int i = 0; i < dataLength; i++)
      {
        crc = crc ^ buffer[i];
        for (int bit = 0; bit < 8; bit++)
        {
          if ((crc & 1) != 0)
          {
            crc = (crc >> 1) ^ 0xA001;
          }
          else
          {
            crc = crc >> 1;
          }
        }
      }

      // A failed CRC is logged and returns false, but no error event is raised here.
      if (networkCrc != crc)
      {
        logMessageDelegate("CRC fail! Network CRC = " + networkCrc.ToString() + ". Expected CRC = " + crc.ToString() + ".");
        result = false;
      }

      return result;
    }

    /// <summary>
    /// Appends the CRC low byte first at numBytes and numBytes + 1. The buffer must have room for
    /// numBytes + 2 bytes, which is 8 for the 6-byte frames built above.
    /// </summary>
    private unsafe void CalcCRC(byte* buffer, int numBytes)
    {
      int crc = 0xFFFF;
      for (int i = 0; i < numBytes; i++)
      {
        crc = crc ^ buffer[i];
        for (int bit = 0; bit < 8; bit++)
        {
          if ((crc & 1) != 0)
          {
            crc = (crc >> 1) ^ 0xA001;
          }
          else
          {
            crc = crc >> 1;
          }
        }
      }

      buffer[numBytes] = (byte)crc;
      buffer[numBytes + 1] = (byte)(crc >> 8);
    }

    /// <summary>
    /// Flattens every group's parameters into one list in group order. As a side effect it rebuilds
    /// sixWireFlcParameters for the given address. An address not in the list counts as six-wire
    /// disabled, and with duplicate addresses the last match decides.
    /// </summary>
    private List<ParameterRecord> GetParameterRecordList(ParameterSet paramSet, int address)
    {
      bool sixWireEnabled = false;

      if (netStarters != null)
      {
        foreach (NetStarter starter in netStarters)
        {
          if (starter.Address == address)
          {
            sixWireEnabled = starter.SixWireEnabled;
          }
        }
      }

      if (!sixWireEnabled)
      {
        // A null list, not an empty one, marks six-wire as off.
        sixWireFlcParameters = null;
      }
      else
      {
        sixWireFlcParameters = new List<ParameterRecord>();
      }

      List<ParameterRecord> parameters = new List<ParameterRecord>();
      ParamGroupRecord[] groups = paramSet.ParameterGroups;

      for (int groupIndex = 0; groupIndex < groups.Length; groupIndex++)
      {
        ParamGroupRecord group = groups[groupIndex];
        for (int paramIndex = 0; paramIndex < group.ParameterList.Length; paramIndex++)
        {
          ParameterRecord parameter = group.ParameterList[paramIndex];
          bool isFlcParameter = false;

          // An entry in FLCIndexList is a position within its own group. A group of 3 with
          // FLCIndexList {0, 2} puts its first and third parameters in the six-wire list, while
          // all three go into the returned list.
          if (group.ContainsFLC)
          {
            foreach (int flcIndex in group.FLCIndexList)
            {
              if (flcIndex == paramIndex)
              {
                isFlcParameter = true;
              }
            }
          }

          if (sixWireEnabled && isFlcParameter)
          {
            sixWireFlcParameters.Add(parameter);
          }

          parameters.Add(parameter);
        }
      }

      return parameters;
    }

    /// <summary>
    /// With goOffline true, the status event reports Offline instead of Error. Starters are then
    /// reported offline and the port and worker are shut down. Shutdown raises no event of its own,
    /// so the event raised here is the only network status report.
    /// </summary>
    private void OnCommsError(string message, CommsErrorType error, CommsErrorOutput errorOutput, [MarshalAs(UnmanagedType.U1)] bool goOffline)
    {
      CommsMode mode = CommsMode.Error;
      if (goOffline)
      {
        mode = CommsMode.Offline;
      }

      NetworkStatusEventArgs args = new NetworkStatusEventArgs(mode, error, errorOutput);
      args.ErrorMessage = message;
      raise_NetworkStatusEvent(this, args);

      if (goOffline)
      {
        OnNetworkOffline();
        Shutdown();
      }
    }

    /// <summary>
    /// Only logs the timeout. The read that timed out reports its own failure through its return
    /// value.
    /// </summary>
    private void OnComPortTimeout()
    {
      logMessageDelegate("COM port receive timeout!");
    }




    private static string protocolName;

    private LiveDataHandler liveDataHandler;

    private StateChangeHandler stateChangeHandler;

    private NetSearchHandler netSearchHandler;

    private ParameterDownloadHandler parameterDownloadHandler;

    private ParameterUploadHandler parameterUploadHandler;

    private SingleParameterUploadHandler singleParameterUploadHandler;

    private SingleParameterDownloadHandler singleParameterDownloadHandler;

    private NetworkStatusHandler networkStatusHandler;

    private RegisterDataHandler registerDataHandler;

    private ReadTextHandler readTextHandler;

    private ManagedComPort mComPort;

    private string portName;

    private int baudRate;

    private LogMessageDelegate logMessageDelegate;

    private GetMessageDelegate getMessageDelegate;

    private CommsMode commsMode;

    private int parity;

    private int stopBits;

    /// <summary>
    /// The starter that gets every fifth idle poll. It is guarded by activeStarterLock in
    /// SetActiveStarter, ClearActiveStarter and the worker.
    /// </summary>
    private NetStarter activeStarter;

    /// <summary>
    /// The worker's polling and the public calls share this list. Several paths lock the list
    /// itself before using it.
    /// </summary>
    private List<NetStarter> netStarters;

    private object activeStarterLock;

    /// <summary>
    /// A non-generic queue of SerialRequest. Every enqueue and dequeue locks on the queue itself.
    /// </summary>
    private Queue requestQueue;

    /// <summary>
    /// Counts idle worker passes since the last active-starter poll.
    /// </summary>
    private int liveDataCntr;

    /// <summary>
    /// Position of the next round-robin live-data poll in netStarters.
    /// </summary>
    private int netStarterIndex;

    /// <summary>
    /// Null whenever no worker is running. CheckSerialThread starts a new worker only in that case.
    /// </summary>
    private Thread serialThread;

    private bool netSearchActive;

    private bool paramUploadActive;

    private bool paramDownloadActive;

    private bool ignoreParamRevision;

    private bool logNetworkTraffic;

    /// <summary>
    /// Set by GetParameterRecordList to null or to the six-wire parameters of the last address it
    /// handled.
    /// </summary>
    private List<ParameterRecord> sixWireFlcParameters;

    public static int MAX_MESSAGE_RETRIES;

    public static int MODBUS_DATA_OFFSET_HIGH;

    public static int MODBUS_DATA_OFFSET_LOW;


    /// <summary>
    /// Sets nothing. Initialise must be called before the object is used.
    /// </summary>
    internal Modbus()

    {
    }

  }


}
