// Modbus RTU as this protocol speaks it (the device stand-in, stubs/StarterDevice/ModbusDevice.cs,
// follows this comment).
//
// Every request is 8 bytes: address, function, register high, register low, data high, data low,
// CRC low, CRC high (CRC-16, polynomial 0xA001, seed 0xFFFF).
//   Function 3, read holding registers: data = register count n. Reply: address, 3, byte count 2n,
//     the n values high byte first (the first at MODBUS_DATA_OFFSET_HIGH/LOW), CRC: 5 + 2n bytes.
//   Function 6, write single register: data = the value. Reply: the request echoed, 8 bytes.
//   Exception reply: address, function + 0x80, exception code, CRC: 5 bytes. The codes are those
//     ReadResult names; the device uses 1 (function), 3 / 4 (a register it can't read / write),
//     6 (command number), 7 / 8 (a parameter it lacks, read / written).
//
// Registers:
//   1      command, written only: 1 start, 2 stop, 3 reset, 4 quick stop, 5 trip
//   2      state, as StarterStatus: 3 Stopped, 4 Starting, 5 Running, 6 Stopping, 7 Tripped
//   3      trip code
//   4      current
//   5      temperature
//   6      product code
//   7      model
//   8      parameters revision
//   100+i  parameter i: position i in GetParameterRecordList's list, and UploadParameter's index.
//          A six-wire starter holds its FLC parameters as phase current, the host's set as line
//          current (line = phase x sqrt 3).
//
// Live data reads registers 2-5 and a connect 2-8; the net search reads 6-7 once at each address
// from 1 to MODBUS_MAX_SEARCH_ADDRESS; set transfers read or write one parameter per frame.
using System;
using System.Collections.Generic;
using WMDatabase;

namespace WMComms.ModbusProtocol
{
  internal partial class Modbus
  {
    /// <summary>
    /// Takes effect the next time the port opens.
    /// </summary>
    public virtual bool SetNetworkParity(ParitySetting setting)
    {
      parity = (int)setting;
      return true;
    }

    public virtual void SendCommand(StarterCommand command, int Address)
    {
      int commandNum = 0;

      switch (command)
      {
        case StarterCommand.Start:
          commandNum = 1;
          break;
        case StarterCommand.Stop:
          commandNum = 2;
          break;
        case StarterCommand.Reset:
          commandNum = 3;
          break;
        case StarterCommand.QuickStop:
          commandNum = 4;
          break;
        case StarterCommand.Trip:
          commandNum = 5;
          break;
      }

      SerialRequest request = new SerialRequest(new CommandRequest(commandNum, Address));
      lock (requestQueue)
      {
        requestQueue.Enqueue(request);
      }
    }

    /// <summary>
    /// Reads the status block up to the parameters revision in one frame. A starter that does not
    /// answer, or whose revision does not fit the host's set, is reported Offline and is not listed.
    /// </summary>
    private unsafe void ConnectToStarter(ConnectRequest request)
    {
      byte* txBuf = stackalloc byte[8];
      int count = MODBUS_PARAM_REVISION_REGISTER - MODBUS_STATE_REGISTER + 1;
      byte* rxBuf = stackalloc byte[5 + 2 * count];

      BuildRequestMessage(txBuf, request.Address, MODBUS_STATE_REGISTER, count);

      if (!SendWithRetries(txBuf, rxBuf, 5 + 2 * count, MAX_MESSAGE_RETRIES))
      {
        OnStarterOffline(request.Address);
      }
      else if (RegisterValue(rxBuf, MODBUS_STATE_REGISTER, MODBUS_PARAM_REVISION_REGISTER) != request.ParamSet.ParametersRevision
        && !ignoreParamRevision && !request.IgnoreDetectedParamRev)
      {
        // The host's parameter set does not fit this starter, so it is not connected.
        OnCommsError("Parameter revision mismatch", CommsErrorType.StarterError, CommsErrorOutput.LOGGING, false);
        OnStarterOffline(request.Address);
      }
      else
      {
        int productCode = RegisterValue(rxBuf, MODBUS_STATE_REGISTER, MODBUS_PRODUCT_CODE_REGISTER);
        int model = RegisterValue(rxBuf, MODBUS_STATE_REGISTER, MODBUS_MODEL_REGISTER);
        NetStarter starter = new NetStarter(request.Address, productCode, model, request.SixWireEnabled);
        starter.StarterState = (StarterStatus)RegisterValue(rxBuf, MODBUS_STATE_REGISTER, MODBUS_STATE_REGISTER);
        starter.TripCode = RegisterValue(rxBuf, MODBUS_STATE_REGISTER, MODBUS_TRIP_CODE_REGISTER);
        starter.ModelNumAvailable = true;
        lock (netStarters)
        {
          netStarters.Add(starter);
        }
        FireStateChangeEvent(starter.Address, starter.StarterState, starter.TripCode, starter.ModelNumAvailable);
      }
    }

    private unsafe void SendStarterCommand(CommandRequest request)
    {
      byte* txBuf = stackalloc byte[8];
      byte* rxBuf = stackalloc byte[8];

      BuildCommandMessage(txBuf, request.Address, request.Command);

      if (!SendWithRetries(txBuf, rxBuf, 8, MAX_MESSAGE_RETRIES))
      {
        foreach (NetStarter starter in netStarters)
        {
          if (starter.Address == request.Address)
          {
            OnNoStarterResponse(starter, "No response to command from starter " + request.Address.ToString());
            break;
          }
        }
      }
    }

    /// <summary>
    /// Writes the set one parameter per frame, reporting progress after each. A failed write
    /// reports UploadError and ends the upload.
    /// </summary>
    private unsafe void WriteParameters(ParameterSet paramSet, int address)
    {
      byte* txBuf = stackalloc byte[8];
      byte* rxBuf = stackalloc byte[8];
      List<ParameterRecord> parameters = GetParameterRecordList(paramSet, address);
      bool ok = true;

      for (int i = 0; i < parameters.Count && paramUploadActive && ok; i++)
      {
        ParamUploadEventArgs args = new ParamUploadEventArgs(address);
        args.ParameterName = parameters[i].Name;
        int value = parameters[i].Setting;
        if (sixWireFlcParameters != null && sixWireFlcParameters.Contains(parameters[i]))
        {
          value = (int)Math.Round(value / SIX_WIRE_FLC_FACTOR);
        }
        BuildWriteMessage(txBuf, address, MODBUS_PARAMETER_REGISTER + i, value);

        if (SendWithRetries(txBuf, rxBuf, 8, MAX_MESSAGE_RETRIES))
        {
          args.Percent = (i + 1) * 100 / parameters.Count;
          args.UploadComplete = (i == parameters.Count - 1);
        }
        else
        {
          args.UploadError = true;
          ok = false;
        }

        raise_ParameterUploadEvent(this, args);
      }
    }

    /// <summary>
    /// Fills paramSet with the starter's values one parameter per frame. The last event carries the
    /// set; a failed read reports DownloadError and ends the download.
    /// </summary>
    private unsafe void ReadParameters(ParameterSet paramSet, int address)
    {
      byte* txBuf = stackalloc byte[8];
      byte* rxBuf = stackalloc byte[7];
      List<ParameterRecord> parameters = GetParameterRecordList(paramSet, address);
      bool ok = true;

      for (int i = 0; i < parameters.Count && paramDownloadActive && ok; i++)
      {
        ParamDownloadEventArgs args = new ParamDownloadEventArgs(address);
        args.ParameterName = parameters[i].Name;
        BuildRequestMessage(txBuf, address, MODBUS_PARAMETER_REGISTER + i, 1);

        if (SendWithRetries(txBuf, rxBuf, 7, MAX_MESSAGE_RETRIES))
        {
          parameters[i].Setting = RegisterValue(rxBuf, MODBUS_PARAMETER_REGISTER + i, MODBUS_PARAMETER_REGISTER + i);
          if (sixWireFlcParameters != null && sixWireFlcParameters.Contains(parameters[i]))
          {
            parameters[i].Setting = (int)Math.Round(parameters[i].Setting * SIX_WIRE_FLC_FACTOR);
          }
          args.ParameterValue = parameters[i].Setting;
          args.Percent = (i + 1) * 100 / parameters.Count;

          if (i == parameters.Count - 1)
          {
            args.DownloadComplete = true;
            args.ParamSet = paramSet;
          }
        }
        else
        {
          args.DownloadError = true;
          ok = false;
        }

        raise_ParameterDownloadEvent(this, args);
      }
    }

    /// <summary>
    /// Asks each address in the search range for its product code and model, once only: every
    /// silent address costs a whole read timeout.
    /// </summary>
    private unsafe void SearchNetwork()
    {
      byte* txBuf = stackalloc byte[8];
      int count = MODBUS_MODEL_REGISTER - MODBUS_PRODUCT_CODE_REGISTER + 1;
      byte* rxBuf = stackalloc byte[5 + 2 * count];

      for (int address = 1; address <= MODBUS_MAX_SEARCH_ADDRESS && netSearchActive; address++)
      {
        NetSearchEventArgs args = new NetSearchEventArgs();
        args.Percent = address * 100 / MODBUS_MAX_SEARCH_ADDRESS;
        BuildRequestMessage(txBuf, address, MODBUS_PRODUCT_CODE_REGISTER, count);

        if (SendWithRetries(txBuf, rxBuf, 5 + 2 * count, 1))
        {
          args.StarterFound = true;
          args.Address = address;
          args.ProductCode = RegisterValue(rxBuf, MODBUS_PRODUCT_CODE_REGISTER, MODBUS_PRODUCT_CODE_REGISTER);
          args.ModelIndex = RegisterValue(rxBuf, MODBUS_PRODUCT_CODE_REGISTER, MODBUS_MODEL_REGISTER);
        }

        raise_NetSearchEvent(this, args);
      }

      // A cancelled search just stops.
      if (netSearchActive)
      {
        NetSearchEventArgs completeArgs = new NetSearchEventArgs();
        completeArgs.Percent = 100;
        completeArgs.SearchComplete = true;
        raise_NetSearchEvent(this, completeArgs);
      }

      netSearchActive = false;
    }

    private unsafe void WriteSingleParameter(int value, int index, int address, string name)
    {
      byte* txBuf = stackalloc byte[8];
      byte* rxBuf = stackalloc byte[8];
      ParamUploadEventArgs args = new ParamUploadEventArgs(address);
      args.ParameterName = name;

      BuildWriteMessage(txBuf, address, MODBUS_PARAMETER_REGISTER + index, value);

      if (SendWithRetries(txBuf, rxBuf, 8, MAX_MESSAGE_RETRIES))
      {
        args.Percent = 100;
        args.UploadComplete = true;
      }
      else
      {
        args.UploadError = true;
      }

      raise_SingleParameterUploadEvent(this, args);
    }

    /// <summary>
    /// The full poll of the active starter reads state, trip code, current and temperature in one
    /// frame and always reports them as live data; a round-robin poll reads state and trip code
    /// only. Either raises a change of state as a StateChangeEvent, so a starter that answers again
    /// comes back online.
    /// </summary>
    private unsafe void ReadLiveData(NetStarter starter, bool groupPoll)
    {
      byte* txBuf = stackalloc byte[8];
      int lastRegister = groupPoll ? MODBUS_TRIP_CODE_REGISTER : MODBUS_TEMPERATURE_REGISTER;
      int count = lastRegister - MODBUS_STATE_REGISTER + 1;
      byte* rxBuf = stackalloc byte[5 + 2 * count];

      // In the round-robin an offline starter gets one try, so it holds up the others for one
      // read timeout only.
      int tries = MAX_MESSAGE_RETRIES;
      if (groupPoll && starter.StarterState == StarterStatus.Offline)
      {
        tries = 1;
      }

      BuildRequestMessage(txBuf, starter.Address, MODBUS_STATE_REGISTER, count);

      if (SendWithRetries(txBuf, rxBuf, 5 + 2 * count, tries))
      {
        StarterStatus state = (StarterStatus)RegisterValue(rxBuf, MODBUS_STATE_REGISTER, MODBUS_STATE_REGISTER);
        bool stateChanged = (state != starter.StarterState);
        starter.StarterState = state;
        starter.TripCode = RegisterValue(rxBuf, MODBUS_STATE_REGISTER, MODBUS_TRIP_CODE_REGISTER);

        if (!groupPoll)
        {
          LiveDataEventArgs args = new LiveDataEventArgs();
          args.Address = starter.Address;
          args.StarterState = state;
          args.StateChanged = stateChanged;
          args.Current = RegisterValue(rxBuf, MODBUS_STATE_REGISTER, MODBUS_CURRENT_REGISTER);
          args.Temperature = RegisterValue(rxBuf, MODBUS_STATE_REGISTER, MODBUS_TEMPERATURE_REGISTER);
          args.TripCode = starter.TripCode;
          args.ModelNumberAvailable = starter.ModelNumAvailable;
          raise_LiveDataEvent(this, args);
        }

        if (stateChanged)
        {
          FireStateChangeEvent(starter.Address, state, starter.TripCode, starter.ModelNumAvailable);
        }
      }
      else if (starter.StarterState != StarterStatus.Offline)
      {
        OnNoStarterResponse(starter, "No response from starter " + starter.Address.ToString());
      }
    }

    /// <summary>
    /// Builds an 8-byte Modbus function 6 (write single register) frame writing a 16-bit value,
    /// high byte first.
    /// </summary>
    private unsafe void BuildWriteMessage(byte* txBuf, int starterAddr, int registerAddr, int value)
    {
      txBuf[0] = (byte)starterAddr;
      txBuf[1] = 6;
      txBuf[2] = (byte)(registerAddr >> 8);
      txBuf[3] = (byte)registerAddr;
      txBuf[4] = (byte)(value >> 8);
      txBuf[5] = (byte)value;
      CalcCRC(txBuf, 6);
    }

    /// <summary>
    /// Sends the frame up to tries times until a good reply comes. An exception reply is not tried
    /// again, since the starter would only answer the same.
    /// </summary>
    private unsafe bool SendWithRetries(byte* txBuf, byte* rxBuf, int rxLen, int tries)
    {
      bool result = false;

      for (int attempt = 0; attempt < tries && !result; attempt++)
      {
        // Cleared so that a try with no answer is not taken for an earlier exception reply.
        rxBuf[1] = 0;
        result = SendReceive(txBuf, 8, rxBuf, rxLen);

        if (!result && rxBuf[0] == txBuf[0] && rxBuf[1] == (txBuf[1] | 0x80))
        {
          break;
        }
      }

      return result;
    }

    /// <summary>
    /// The value of register in a function 3 reply whose first register is firstRegister.
    /// </summary>
    private unsafe int RegisterValue(byte* rxBuf, int firstRegister, int register)
    {
      int offset = 2 * (register - firstRegister);
      return (rxBuf[MODBUS_DATA_OFFSET_HIGH + offset] << 8) | rxBuf[MODBUS_DATA_OFFSET_LOW + offset];
    }


    public static int MODBUS_STATE_REGISTER = 2;

    public static int MODBUS_TRIP_CODE_REGISTER = 3;

    public static int MODBUS_CURRENT_REGISTER = 4;

    public static int MODBUS_TEMPERATURE_REGISTER = 5;

    public static int MODBUS_PRODUCT_CODE_REGISTER = 6;

    public static int MODBUS_MODEL_REGISTER = 7;

    public static int MODBUS_PARAM_REVISION_REGISTER = 8;

    public static int MODBUS_PARAMETER_REGISTER = 100;

    public static int MODBUS_MAX_SEARCH_ADDRESS = 8;

    private static double SIX_WIRE_FLC_FACTOR = Math.Sqrt(3);
  }
}
