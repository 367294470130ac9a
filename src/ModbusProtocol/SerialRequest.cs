/*
 * Packages one unit of work for the serial communications path, tagged by a request type. Each
 * constructor fills only the fields that its kind of request needs and leaves the rest at their
 * defaults of zero or null. A reader must therefore check RequestType before trusting Address, the
 * Param properties, ConnectReq or CommandReq. The two wrapping constructors choose the type
 * themselves, Connect or SendCommand. Fields are assigned only in constructors.
 */
namespace WMComms.ModbusProtocol {
    class SerialRequest {

        private CommandRequest cmndRequest;
        private ConnectRequest connectReq;
        private WMComms.ZenleDorAsciiProtocol.SerialRequestType requestType;
        private int addr;
        private int paramIndex;
        private int paramValue;
        private string paramName;
        private WMDatabase.ParameterSet paramSet;

        public SerialRequest(WMComms.ZenleDorAsciiProtocol.SerialRequestType request, int parameterIndex, int parameterValue, string parameterName, int starterAddress)
        {
            requestType = request;
            paramIndex = parameterIndex;
            paramValue = parameterValue;
            paramName = parameterName;
            addr = starterAddress;
        }

        public SerialRequest(WMComms.ZenleDorAsciiProtocol.SerialRequestType request, WMDatabase.ParameterSet parameterSet, int address)
        {
            requestType = request;
            paramSet = parameterSet;
            addr = address;
        }

        /// <summary>
        /// Sets no address or parameter data, so every value property reads zero or null.
        /// </summary>
        public SerialRequest(WMComms.ZenleDorAsciiProtocol.SerialRequestType request)
        {
            requestType = request;
        }

        public SerialRequest(WMComms.ZenleDorAsciiProtocol.SerialRequestType request, int address) {
            requestType = request;
            addr = address;
        }

        /// <summary>
        /// Address stays 0 here; the starter address is held by the wrapped ConnectRequest.
        /// </summary>
        public SerialRequest(ConnectRequest connectRequest) {
            connectReq = connectRequest;
            requestType = WMComms.ZenleDorAsciiProtocol.SerialRequestType.Connect;
        }

        /// <summary>
        /// As with the connect form, Address stays 0; the target address is CommandReq.Address.
        /// </summary>
        public SerialRequest(CommandRequest commandRequest)
        {
            cmndRequest = commandRequest;
            requestType = WMComms.ZenleDorAsciiProtocol.SerialRequestType.SendCommand;
        }

        public CommandRequest CommandReq { get { return cmndRequest; } }

        public ConnectRequest ConnectReq {
            get { return connectReq; }
        }

        public WMComms.ZenleDorAsciiProtocol.SerialRequestType RequestType {
            get { return requestType; }
        }

        public int Address {
            get { return addr; }
        }

        public int ParamIndex {
            get { return paramIndex; }
        }

        public int ParamValue {
            get { return paramValue; }
        }

        public string ParamName {
            get { return paramName; }
        }

        public WMDatabase.ParameterSet ParamSet {
            get { return paramSet; }
        }

    }
}
