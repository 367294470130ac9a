// AP Binary frame layout. There is one starter only, at address 20, so no frame carries an address.
// Every frame, request or reply, ends with the LRC (CalcBinaryLRC) of all the bytes before it, and
// 16-bit values travel high byte first. A reply starts with its request's code, except for:
//   error reply     [7, error code, LRC]            code as LogErrorResponse names it
//   text reply      [29, n, n text bytes, LRC]      the only reply of variable length
// Requests and their replies:
//   read registers  [1, start hi, start lo, count, LRC]
//                   -> [1, count values (hi, lo), LRC]
//   command         [2, command, flags, LRC]  -> the same four bytes back once it is carried out
//                   command 1 start, 2 stop, 3 reset, 4 trip;
//                   flags bit 0 quick stop, bit 1 low speed, bit 2 emergency start
//   read parameter  [3, number hi, number lo, check limits (0 or 1), LRC]
//                   -> [3, number hi, number lo, value hi, value lo, LRC]
//   write parameter [4, number hi, number lo, value hi, value lo, LRC] -> the same six bytes back
//   read text       [5, primary hi, primary lo, supplementary, start hi, start lo,
//                    secondary hi, secondary lo, LRC] -> text reply
// Registers are the user-defined ones in Registers.cs, 0 to 17: DEVICE_DETAILS = product code << 8
// | model, STATUS = state << 8 | trip code with state 0 stopped, 1 starting, 2 running, 3 stopping,
// 4 tripped; the others hold their value as it is.
// A parameter's number is its place (from 0) in GetParameterRecordList's list. With check limits
// set the starter first checks the value against its rating and answers error 5 if it is beyond.
// A text is found by its primary pointer (the text area), its secondary pointer plus the
// supplementary index (the text in that area), and start (its first character sent).
namespace WMComms.APBinary
{
  using System.Collections.Generic;
  using System.Threading;

  internal partial class ZenleDorBinary
  {
    public void SendCommand(StarterCommand command, int Address)
    {
      CommandRequest request = new CommandRequest();

      switch(command)
      {
      case StarterCommand.Start:
        request.Command = 1;
        break;
      case StarterCommand.Stop:
        request.Command = 2;
        break;
      case StarterCommand.QuickStop:
        // a quick stop is a stop with its flag set
        request.Command = 2;
        request.QuickStop = true;
        break;
      case StarterCommand.Reset:
        request.Command = 3;
        break;
      case StarterCommand.Trip:
        request.Command = 4;
        break;
      }

      // The request is filled before the flag is posted, as PollStarter does.
      Monitor.Enter(requestLock);
      commandRequest = request;
      serialRequest = SerialRequest.SendCommand;
      Monitor.Exit(requestLock);
    }

    private void ConnectToStarter(ConnectRequest request)
    {
      int[] values;
      NetStarter starter;
      StarterStateChangeEventArgs args = null;
      NetworkStatusEventArgs statusArgs = null;
      string message = null;

      // one read of the whole user-defined area gives everything the connect needs
      if(!ReadRegisterValues(Registers.VERSION_INFO, Registers.PARAMETERS_REVISION + 1, out values))
        return;

      starter = new NetStarter(20, values[Registers.DEVICE_DETAILS] >> 8, values[Registers.DEVICE_DETAILS] & 0xFF, request.SixWireEnabled);
      starter.ProtocolRevision = values[Registers.VERSION_INFO];
      starter.ParametersRevision = values[Registers.PARAMETERS_REVISION].ToString();
      starter.StarterState = ToStarterStatus(values[Registers.STATUS] >> 8);
      starter.TripCode = values[Registers.STATUS] & 0xFF;
      starter.ModelNumAvailable = true;

      // The set's values only fit a starter with the same parameters revision.
      if(!request.IgnoreDetectedParamSetRev && starter.ParametersRevision != request.ParamSet.ParametersRevision.ToString())
      {
        request.IncompatibleStarterDetected = true;
        // dropping the starter stops the worker polling or reconnecting it
        netStarter = null;
        message = "Starter parameters revision " + starter.ParametersRevision + " does not match the parameter set";
        logMessageDelegate.Invoke(message);
        statusArgs = new NetworkStatusEventArgs(commsMode, CommsErrorType.StarterError, CommsErrorOutput.MessageBox);
        statusArgs.ErrorMessage = message;
        raise_NetworkStatusEvent(this, statusArgs);
        return;
      }

      netStarter = starter;
      args = new StarterStateChangeEventArgs();
      args.Address = 20;
      args.State = starter.StarterState;
      args.TripCode = starter.TripCode;
      args.ModelNumberAvailable = true;
      raise_StateChangeEvent(this, args);
    }

    private void SendStarterCommand(CommandRequest request)
    {
      byte[] frame = new byte[4];
      byte[] reply = new byte[4];

      frame[0] = 2;
      frame[1] = request.Command;
      frame[2] = (byte)((request.QuickStop ? 1 : 0) | (request.LowSpeed ? 2 : 0) | (request.EmergencyStart ? 4 : 0));
      // the new state shows in the next live data
      Exchange(frame, reply, 2);
    }

    private void WriteParameterSet(WMDatabase.ParameterSet paramSet)
    {
      List<WMDatabase.ParameterRecord> paramList = GetParameterRecordList(paramSet);
      ParamUploadEventArgs args = null;
      int i;

      for(i = 0; i < paramList.Count; i++)
      {
        if(serialRequest == SerialRequest.CancelParamWrite)
          return;

        args = new ParamUploadEventArgs(20);
        args.ParameterName = paramList[i].Name;
        if(!WriteParameterValue(i, paramList[i].Setting))
        {
          args.UploadError = true;
          raise_ParameterUploadEvent(this, args);
          return;
        }
        args.Percent = (i + 1) * 100 / paramList.Count;
        raise_ParameterUploadEvent(this, args);
      }

      args = new ParamUploadEventArgs(20);
      args.Percent = 100;
      args.UploadComplete = true;
      raise_ParameterUploadEvent(this, args);
    }

    private void ReadParameterSet(WMDatabase.ParameterSet paramSet)
    {
      List<WMDatabase.ParameterRecord> paramList = GetParameterRecordList(paramSet);
      ParamDownloadEventArgs args = null;
      int i, value;

      for(i = 0; i < paramList.Count; i++)
      {
        if(serialRequest == SerialRequest.CancelParamRead)
          return;

        args = new ParamDownloadEventArgs(20);
        args.ParameterName = paramList[i].Name;
        // the starter checks each value against its rating when the host asked for limits
        if(!ReadParameterValue(i, checkParamDownloadLimits, out value))
        {
          args.DownloadError = true;
          raise_ParameterDownloadEvent(this, args);
          return;
        }
        paramList[i].Setting = value;
        args.ParameterValue = value;
        args.Percent = (i + 1) * 100 / paramList.Count;
        raise_ParameterDownloadEvent(this, args);
      }

      args = new ParamDownloadEventArgs(20);
      args.Percent = 100;
      args.DownloadComplete = true;
      args.ParamSet = paramSet;
      raise_ParameterDownloadEvent(this, args);
    }

    private void SearchForStarter()
    {
      int[] values;
      NetSearchEventArgs args = null;

      // Only address 20 can answer, so the search is a single read of its details.
      if(ReadRegisterValues(Registers.DEVICE_DETAILS, 1, out values))
      {
        args = new NetSearchEventArgs();
        args.Percent = 100;
        args.StarterFound = true;
        args.Address = 20;
        args.ProductCode = values[0] >> 8;
        args.ModelIndex = values[0] & 0xFF;
        raise_NetSearchEvent(this, args);
      }

      args = new NetSearchEventArgs();
      args.Percent = 100;
      args.SearchComplete = true;
      raise_NetSearchEvent(this, args);
    }

    private void WriteSingleParameter(int value, int index, string name)
    {
      ParamUploadEventArgs args = new ParamUploadEventArgs(20);

      args.ParameterName = name;
      if(WriteParameterValue(index, value))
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

    private void ReadSingleParameter(int index, string name)
    {
      ParamDownloadEventArgs args = new ParamDownloadEventArgs(20);
      int value;

      args.ParameterName = name;
      if(ReadParameterValue(index, false, out value))
      {
        args.ParameterValue = value;
        args.Percent = 100;
        args.DownloadComplete = true;
      }
      else
      {
        args.DownloadError = true;
      }
      raise_SingleParameterDownloadEvent(this, args);
    }

    private void ReadRegisters(ReadRegisterRequest request)
    {
      RegisterEventArgs args = new RegisterEventArgs();
      int[] values;

      args.Address = 20;
      args.StartRegister = request.StartRegisterIndex;
      args.ReadError = !ReadRegisterValues(request.StartRegisterIndex, request.RegisterCount, out values);
      args.Values = values;
      raise_RegisterDataEvent(this, args);
    }

    private void ReadText(ReadTextRequest request)
    {
      byte[] frame = new byte[9];
      // header, length byte, up to 255 text bytes and the LRC
      byte[] reply = new byte[258];
      ReadTextEventArgs args = new ReadTextEventArgs();

      frame[0] = 5;
      frame[1] = (byte)(request.PrimaryAddressPntr >> 8);
      frame[2] = (byte)request.PrimaryAddressPntr;
      frame[3] = (byte)request.SupplementaryIndex;
      frame[4] = (byte)(request.StartingRegister >> 8);
      frame[5] = (byte)request.StartingRegister;
      frame[6] = (byte)(request.SecondaryAddressPntr >> 8);
      frame[7] = (byte)request.SecondaryAddressPntr;

      args.Address = 20;
      if(Exchange(frame, reply, 29))
      {
        args.Text = request.Encoding.GetString(reply, 2, reply[1]);
      }
      else
      {
        args.ReadError = true;
      }
      raise_ReadTextEvent(this, args);
    }

    private void ReadLiveData(NetStarter starter)
    {
      int[] values;
      LiveDataEventArgs args = null;
      StarterStatus state;

      if(!ReadRegisterValues(Registers.STATUS, Registers.TEMPERATURE - Registers.STATUS + 1, out values))
        return;

      state = ToStarterStatus(values[0] >> 8);
      args = new LiveDataEventArgs();
      args.Address = 20;
      args.StarterState = state;
      args.StateChanged = state != starter.StarterState;
      args.TripCode = values[0] & 0xFF;
      args.Current = values[Registers.CURRENT - Registers.STATUS];
      args.Temperature = values[Registers.TEMPERATURE - Registers.STATUS];
      args.ModelNumberAvailable = starter.ModelNumAvailable;

      starter.StarterState = state;
      starter.TripCode = args.TripCode;
      raise_LiveDataEvent(this, args);
    }

    /// <summary>
    /// Puts the LRC in the request's last byte and runs the exchange; reply is sized to the
    /// expected frame.
    /// </summary>
    private unsafe bool Exchange(byte[] request, byte[] reply, int replyHeader)
    {
      fixed(byte* txBuf = request)
      fixed(byte* rxBuf = reply)
      {
        request[request.Length - 1] = CalcBinaryLRC(txBuf, request.Length - 1);
        return SendReceive(txBuf, request.Length, rxBuf, reply.Length, replyHeader);
      }
    }

    private bool ReadRegisterValues(int start, int count, out int[] values)
    {
      byte[] frame = new byte[5];
      byte[] reply = new byte[2 * count + 2];
      int i;

      frame[0] = 1;
      frame[1] = (byte)(start >> 8);
      frame[2] = (byte)start;
      frame[3] = (byte)count;

      values = null;
      if(!Exchange(frame, reply, 1))
        return false;

      values = new int[count];
      for(i = 0; i < count; i++)
      {
        values[i] = (reply[1 + 2 * i] << 8) | reply[2 + 2 * i];
      }
      return true;
    }

    private bool ReadParameterValue(int number, bool checkLimits, out int value)
    {
      byte[] frame = new byte[5];
      byte[] reply = new byte[6];

      frame[0] = 3;
      frame[1] = (byte)(number >> 8);
      frame[2] = (byte)number;
      frame[3] = (byte)(checkLimits ? 1 : 0);

      value = 0;
      if(!Exchange(frame, reply, 3))
        return false;

      value = (reply[3] << 8) | reply[4];
      return true;
    }

    private bool WriteParameterValue(int number, int value)
    {
      byte[] frame = new byte[6];
      byte[] reply = new byte[6];

      frame[0] = 4;
      frame[1] = (byte)(number >> 8);
      frame[2] = (byte)number;
      frame[3] = (byte)(value >> 8);
      frame[4] = (byte)value;
      return Exchange(frame, reply, 4);
    }

    /// <summary>
    /// Wire states 0 to 4 follow StarterStatus from Stopped on: stopped, starting, running,
    /// stopping, tripped.
    /// </summary>
    private static StarterStatus ToStarterStatus(int wireState)
    {
      return (StarterStatus)((int)StarterStatus.Stopped + wireState);
    }
  }
}
