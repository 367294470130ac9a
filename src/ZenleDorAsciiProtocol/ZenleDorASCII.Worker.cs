// AP ASCII frame layout (the device stand-in, stubs/StarterDevice/AsciiDevice.cs, follows it).
//
// Every host frame is STX (2), three characters, two upper-case hex LRC characters over STX and
// the characters, ETX (3): BuildRequestMessage. The frame has no address field, so each request
// is preceded by a select frame "Aaa" (aa = address, two decimal digits); only the starter at
// that address answers it, with ACK (6), and then answers the requests that follow until the
// next select. A starter that is absent or not answering stays silent.
//   Bxx  command (B10 start, B12 stop, B14 reset, B16 quick stop, B18 trip) -> ACK
//   C16  versions     -> STX, protocol version (2 digits), parameter revision (3 digits), LRC, ETX
//   C18  trip code    -> STX, trip code (3 digits), LRC, ETX
//   C20  product type -> STX, product code (2 digits), model (2 digits), LRC, ETX
//   C22  state        -> STX, StarterStatus number (2 digits: 03 stopped, 04 starting,
//                        05 running, 06 stopping, 07 tripped), LRC, ETX
//   D10  current      -> STX, current in amps (4 digits), LRC, ETX
//   D12  temperature  -> STX, temperature in degrees C (3 digits), LRC, ETX
//   P10  read a parameter -> ACK; then a frame holding the parameter index (3 digits, position
//        in the parameter list from 000) -> STX, value (5 digits), LRC, ETX
//   P12  write a parameter -> ACK; then the index frame -> ACK; then a value frame, STX, value
//        (5 digits), LRC over STX and digits, ETX -> ACK
// Digits are decimal ASCII; the LRC is two's complement of the low byte of the sum of the bytes
// it covers. A frame whose LRC fails is answered NAK (21), an unknown code or a parameter index
// out of range ERR (7). A six-wire starter holds its FLC parameters as phase current, the host's
// set as line current (line = phase x sqrt 3).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using WMDatabase;

namespace WMComms.ZenleDorAsciiProtocol
{
    internal partial class ZenleDorASCII
    {
        #region **************************************************************************** Fields *****************************************************************************
        // A net search walks only this address range: every empty address costs a read timeout.
        private static int FIRST_SEARCH_ADDRESS = 1;
        private static int LAST_SEARCH_ADDRESS = 9;
        private static String SELECT_CODE = "A";
        private static byte STX = 2;
        private static byte ACK = 6;
        private static double SIX_WIRE_FLC_FACTOR = Math.Sqrt(3);
        #endregion

        #region ******************************************************************** Public Methods *****************************************************************

        /// <summary>
        /// Sets the parity the port opens with; the starter answers with the parity of the request.
        /// </summary>
        /// <param name="setting">The parity setting.</param>
        /// <returns>Always true.</returns>
        public virtual bool SetNetworkParity(ParitySetting setting)
        {
            parity = (int)setting;
            return true;
        }

        /// <summary>
        /// Queues a command for the starter at the specified address.
        /// </summary>
        /// <param name="command">The command to send.</param>
        /// <param name="Address">The address of the starter.</param>
        public virtual void SendCommand(StarterCommand command, Int32 Address)
        {
            SerialRequest request = null;
            CommandRequest cmndReq = null;
            String code = null;

            switch (command)
            {
                case StarterCommand.Start:
                    code = AsciiCommand.Start;
                    break;
                case StarterCommand.Stop:
                    code = AsciiCommand.Stop;
                    break;
                case StarterCommand.Reset:
                    code = AsciiCommand.Reset;
                    break;
                case StarterCommand.QuickStop:
                    code = AsciiCommand.QuickStop;
                    break;
                case StarterCommand.Trip:
                    code = AsciiCommand.ForceTrip;
                    break;
            }

            cmndReq = new CommandRequest(code, Address);
            request = new SerialRequest(cmndReq);

            Monitor.Enter(requestQueue);
            this.requestQueue.Enqueue(request);
            Monitor.Exit(requestQueue);
        }
        #endregion

        #region ******************************************************************** Private Methods ****************************************************************

        /// <summary>
        /// Reads the starter's product type and versions and adds it to the network. Its state
        /// stays WAITING until the first live data poll reads it.
        /// </summary>
        /// <param name="request">The connect request.</param>
        private unsafe void ConnectToStarter(ConnectRequest request)
        {
            byte* rxBuf = stackalloc byte[9];
            NetStarter ns = null;
            int productCode = 0;
            int modelIndex = 0;
            int protocolVersion = 0;
            int paramRevision = 0;
            bool ok = false;

            ok = SendRequest(request.Address, AsciiCommand.RequestProdType, rxBuf, 8, MAX_MESSAGE_RETRIES);
            if (ok)
            {
                productCode = ASCIIToInt(rxBuf, 1, 2, NumberStyles.Integer);
                modelIndex = ASCIIToInt(rxBuf, 3, 2, NumberStyles.Integer);
                ok = SendRequest(request.Address, AsciiCommand.RequestProtocolVersion, rxBuf, 9, MAX_MESSAGE_RETRIES);
            }
            if (ok)
            {
                protocolVersion = ASCIIToInt(rxBuf, 1, 2, NumberStyles.Integer);
                paramRevision = ASCIIToInt(rxBuf, 3, 3, NumberStyles.Integer);
            }

            ns = new NetStarter(request.Address, productCode, modelIndex, request.SixWireEnabled);

            if (!ok)
            {
                // Not in the list yet, so only the OFFLINE state event reaches the host.
                OnNoStarterResponse(ns, "No response");
            }
            else if (paramRevision != request.ParamSet.ParametersRevision && !ignoreParamRevision
                && !request.IgnoreDetectedParamRev)
            {
                // The host's parameter set does not fit this starter, so it is not connected.
                OnCommsError("Parameter revision mismatch", CommsErrorType.StarterError, CommsErrorOutput.LOGGING, false);
                OnStarterOffline(request.Address);
            }
            else
            {
                ns.ProtocolRevision = protocolVersion;
                ns.ParametersRevision = paramRevision.ToString();
                ns.ModelNumAvailable = true;
                ns.StarterState = StarterStatus.WAITING;
                Monitor.Enter(netStarters);
                netStarters.Add(ns);
                Monitor.Exit(netStarters);

                FireStateChangeEvent(ns.Address, ns.StarterState, 0, ns.ModelNumAvailable);
            }
        }

        /// <summary>
        /// Sends a queued command to its starter.
        /// </summary>
        /// <param name="request">The command request.</param>
        private unsafe void SendStarterCommand(CommandRequest request)
        {
            byte* rxBuf = stackalloc byte[1];

            if (!SendRequest(request.Address, request.CommandString, rxBuf, 1, MAX_MESSAGE_RETRIES))
            {
                logMessageDelegate("Command " + request.CommandString + " not accepted by starter " + request.Address.ToString());
            }
        }

        /// <summary>
        /// Writes every parameter of the set to the starter, reporting progress, until done,
        /// failed or cancelled.
        /// </summary>
        /// <param name="paramSet">The parameter set to write.</param>
        /// <param name="address">The starter address.</param>
        private void WriteParameters(ParameterSet paramSet, int address)
        {
            List<ParameterRecord> records = GetParameterRecordList(paramSet, address);
            ParamUploadEventArgs e = null;
            int i;
            int value;
            bool ok = true;

            for (i = 0; i < records.Count && paramUploadActive && ok; i++)
            {
                value = records[i].Setting;
                if (sixWireFlcParameters != null && sixWireFlcParameters.Contains(records[i]))
                {
                    value = (int)Math.Round(value / SIX_WIRE_FLC_FACTOR);
                }

                ok = WriteParameter(address, i, value);
                if (ok)
                {
                    e = new ParamUploadEventArgs(address);
                    e.Percent = (i + 1) * 100 / records.Count;
                    e.ParameterName = records[i].Name;
                    raise_ParameterUploadEvent(this, e);
                }
            }

            e = new ParamUploadEventArgs(address);
            if (!ok)
            {
                e.UploadError = true;
                raise_ParameterUploadEvent(this, e);
            }
            else if (paramUploadActive)
            {
                e.Percent = 100;
                e.UploadComplete = true;
                raise_ParameterUploadEvent(this, e);
            }
        }

        /// <summary>
        /// Reads every parameter of the set from the starter into the set, reporting progress,
        /// until done, failed or cancelled. The filled set goes out with the completion event.
        /// </summary>
        /// <param name="paramSet">The parameter set template to fill.</param>
        /// <param name="address">The starter address.</param>
        private void ReadParameters(ParameterSet paramSet, int address)
        {
            List<ParameterRecord> records = GetParameterRecordList(paramSet, address);
            ParamDownloadEventArgs e = null;
            int i;
            int value = 0;
            bool ok = true;

            for (i = 0; i < records.Count && paramDownloadActive && ok; i++)
            {
                ok = ReadParameter(address, i, out value);
                if (ok)
                {
                    if (sixWireFlcParameters != null && sixWireFlcParameters.Contains(records[i]))
                    {
                        value = (int)Math.Round(value * SIX_WIRE_FLC_FACTOR);
                    }
                    records[i].Setting = value;

                    e = new ParamDownloadEventArgs(address);
                    e.Percent = (i + 1) * 100 / records.Count;
                    e.ParameterName = records[i].Name;
                    e.ParameterValue = value;
                    raise_ParameterDownloadEvent(this, e);
                }
            }

            e = new ParamDownloadEventArgs(address);
            if (!ok)
            {
                e.DownloadError = true;
                raise_ParameterDownloadEvent(this, e);
            }
            else if (paramDownloadActive)
            {
                e.Percent = 100;
                e.DownloadComplete = true;
                e.ParamSet = paramSet;
                raise_ParameterDownloadEvent(this, e);
            }
        }

        /// <summary>
        /// Asks each address of the search range for its product type, reporting progress and
        /// each starter found, until done or cancelled.
        /// </summary>
        private unsafe void SearchNetwork()
        {
            byte* rxBuf = stackalloc byte[8];
            NetSearchEventArgs e = null;
            int address;
            int percent = 0;

            for (address = FIRST_SEARCH_ADDRESS; address <= LAST_SEARCH_ADDRESS && netSearchActive; address++)
            {
                e = new NetSearchEventArgs();
                // One try per address, as an empty address costs a whole read timeout.
                if (SendRequest(address, AsciiCommand.RequestProdType, rxBuf, 8, 1))
                {
                    e.StarterFound = true;
                    e.Address = address;
                    e.ProductCode = ASCIIToInt(rxBuf, 1, 2, NumberStyles.Integer);
                    e.ModelIndex = ASCIIToInt(rxBuf, 3, 2, NumberStyles.Integer);
                }
                percent = (address - FIRST_SEARCH_ADDRESS + 1) * 100 / (LAST_SEARCH_ADDRESS - FIRST_SEARCH_ADDRESS + 1);
                e.Percent = percent;
                raise_NetSearchEvent(this, e);
            }

            netSearchActive = false;
            e = new NetSearchEventArgs();
            e.Percent = percent;
            e.SearchComplete = true;
            raise_NetSearchEvent(this, e);
        }

        /// <summary>
        /// Writes one parameter and reports the result through SingleParameterUploadEvent.
        /// </summary>
        private void WriteSingleParameter(int value, int index, int address, String name)
        {
            ParamUploadEventArgs e = null;
            bool ok = WriteParameter(address, index, value);

            e = new ParamUploadEventArgs(address);
            e.ParameterName = name;
            e.UploadComplete = ok;
            e.UploadError = !ok;
            raise_SingleParameterUploadEvent(this, e);
        }

        /// <summary>
        /// Polls a starter. The full poll of the active starter always reports live data; a group
        /// poll reads the state only and reports a change of state through StateChangeEvent alone.
        /// </summary>
        /// <param name="starter">The starter to poll.</param>
        /// <param name="groupPoll">True for a round-robin poll of the network.</param>
        private unsafe void ReadLiveData(NetStarter starter, bool groupPoll)
        {
            byte* rxBuf = stackalloc byte[8];
            LiveDataEventArgs e = null;
            StarterStatus state = StarterStatus.OFFLINE;
            int tripCode = 0;
            int current = 0;
            int temperature = 0;
            bool stateChanged = false;
            bool ok = false;
            // A starter already offline gets one try per poll, so it holds up the others little.
            int tries = (starter.StarterState == StarterStatus.OFFLINE) ? 1 : MAX_MESSAGE_RETRIES;

            ok = SendRequest(starter.Address, AsciiCommand.RequestState, rxBuf, 6, tries);
            if (ok)
            {
                state = (StarterStatus)ASCIIToInt(rxBuf, 1, 2, NumberStyles.Integer);
                if (state == StarterStatus.Tripped)
                {
                    ok = SendRequest(starter.Address, AsciiCommand.RequestTripCode, rxBuf, 7, tries);
                    if (ok)
                    {
                        tripCode = ASCIIToInt(rxBuf, 1, 3, NumberStyles.Integer);
                    }
                }
            }
            if (ok && !groupPoll)
            {
                ok = SendRequest(starter.Address, AsciiCommand.RequestCurrent, rxBuf, 8, tries);
                if (ok)
                {
                    current = ASCIIToInt(rxBuf, 1, 4, NumberStyles.Integer);
                    ok = SendRequest(starter.Address, AsciiCommand.RequestTemp, rxBuf, 7, tries);
                }
                if (ok)
                {
                    temperature = ASCIIToInt(rxBuf, 1, 3, NumberStyles.Integer);
                }
            }

            if (!ok)
            {
                // Reported once; later polls only look for the starter coming back.
                if (starter.StarterState != StarterStatus.OFFLINE)
                {
                    OnNoStarterResponse(starter, "No response");
                }
                return;
            }

            stateChanged = (state != starter.StarterState || tripCode != starter.TripCode);
            starter.StarterState = state;
            starter.TripCode = tripCode;

            if (!groupPoll)
            {
                e = new LiveDataEventArgs();
                e.Address = starter.Address;
                e.StarterState = state;
                e.StateChanged = stateChanged;
                e.TripCode = tripCode;
                e.Current = current;
                e.Temperature = temperature;
                e.ModelNumberAvailable = starter.ModelNumAvailable;
                raise_LiveDataEvent(this, e);
            }
            if (stateChanged)
            {
                FireStateChangeEvent(starter.Address, state, tripCode, starter.ModelNumAvailable);
            }
        }

        /// <summary>
        /// Selects the starter and sends it one request, trying the pair up to tries times. A
        /// one-byte reply is the acknowledge, a longer one a data frame.
        /// </summary>
        /// <returns>True if the starter gave the expected reply.</returns>
        private unsafe bool SendRequest(int address, String request, byte* rxBuf, int rxLen, int tries)
        {
            byte* txBuf = stackalloc byte[7];
            int i;
            bool retVal = false;

            for (i = 0; i < tries && !retVal; i++)
            {
                BuildRequestMessage(txBuf, SELECT_CODE + address.ToString("D2"));
                if (TrySendReceive(txBuf, 7, rxBuf, 1, ACK))
                {
                    BuildRequestMessage(txBuf, request);
                    retVal = TrySendReceive(txBuf, 7, rxBuf, rxLen, (rxLen == 1) ? ACK : STX);
                }
            }
            return retVal;
        }

        /// <summary>
        /// Reads one parameter: P10, then the index frame answered by the value.
        /// </summary>
        private unsafe bool ReadParameter(int address, int index, out int value)
        {
            byte* txBuf = stackalloc byte[7];
            byte* rxBuf = stackalloc byte[9];
            int i;
            bool retVal = false;

            value = 0;
            for (i = 0; i < MAX_MESSAGE_RETRIES && !retVal; i++)
            {
                if (SendRequest(address, AsciiCommand.ReadParameters, rxBuf, 1, 1))
                {
                    BuildRequestMessage(txBuf, index.ToString("D3"));
                    if (ReadSerialParameter(txBuf, 7, rxBuf, 9))
                    {
                        value = ASCIIToInt(rxBuf, 1, 5, NumberStyles.Integer);
                        retVal = true;
                    }
                }
            }
            return retVal;
        }

        /// <summary>
        /// Writes one parameter: P12, the index frame, then the value frame, each acknowledged.
        /// </summary>
        private unsafe bool WriteParameter(int address, int index, int value)
        {
            byte* txBuf = stackalloc byte[9];
            byte* rxBuf = stackalloc byte[1];
            String digits = value.ToString("D5");
            int i;
            int j;
            bool retVal = false;

            for (i = 0; i < MAX_MESSAGE_RETRIES && !retVal; i++)
            {
                if (SendRequest(address, AsciiCommand.WriteParameters, rxBuf, 1, 1))
                {
                    BuildRequestMessage(txBuf, index.ToString("D3"));
                    if (TrySendReceive(txBuf, 7, rxBuf, 1, ACK))
                    {
                        txBuf[0] = STX;
                        for (j = 0; j < 5; j++)
                        {
                            txBuf[j + 1] = (byte)digits[j];
                        }
                        CalcLRC(txBuf, 6);
                        txBuf[8] = 3;
                        retVal = TrySendReceive(txBuf, 9, rxBuf, 1, ACK);
                    }
                }
            }
            return retVal;
        }
        #endregion
    }
}
