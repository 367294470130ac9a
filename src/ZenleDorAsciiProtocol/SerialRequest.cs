using WMComms;

namespace WMComms.ZenleDorAsciiProtocol
{
    /// <summary>
    /// One queued ASCII-protocol job. Which constructor is used sets the fields that have meaning
    /// for that job. Fields not set keep their defaults: 0 for numbers, null for references.
    /// Readers must choose fields by RequestType.
    /// </summary>
    class SerialRequest
    {
        private CommandRequest cmndRequest;
        private ConnectRequest connectReq;

        private SerialRequestType requestType;
        private int addr;
        private WMDatabase.ParameterSet paramSet;
        private int paramIndex;
        private int paramValue;
        private string paramName;

        /// <summary>
        /// Used for requests to upload a single parameters
        /// </summary>
        /// <param name="request">Request type</param>
        /// <param name="parameterIndex">Parameter index value</param>
        /// <param name="parameterValue">Parameter value to upload</param>
        /// <param name="parameterName">Parameter name to upload</param>
        /// <param name="starterAddress">Starter address to upload from</param>
        public SerialRequest(
            SerialRequestType request,
            int parameterIndex,
            int parameterValue,
            string parameterName,
            int starterAddress)
        {
            this.requestType = request;
            this.paramIndex = parameterIndex;
            this.paramValue = parameterValue;
            this.paramName = parameterName;
            this.addr = starterAddress;
        }

        /// <summary>
        /// Used for requests to upload or download entire parameter sets  or to issue commmands
        /// </summary>
        /// <param name="request">Request type</param>
        /// <param name="parameterSet">Parameter set to upload / download</param>
        /// <param name="address">Address of addressed starter</param>
        public SerialRequest(
            SerialRequestType request,
            WMDatabase.ParameterSet parameterSet,
            int address)
        {
            this.requestType = request;
            this.paramSet = parameterSet;
            this.addr = address;
        }

        /// <summary>
        /// Used for connect, search, cancel requests
        /// </summary>
        /// <param name="request">Request type</param>
        public SerialRequest(
            SerialRequestType request)
        {
            // Address stays 0 and ParamSet stays null for these job types.
            this.requestType = request;
        }

        /// <summary>
        /// Used for removal
        /// </summary>
        /// <param name="request">Request type</param>
        /// <param name="address">Address of addressed starter</param>
        public SerialRequest(
            SerialRequestType request,
            int address)
        {
            this.requestType = request;
            this.addr = address;
        }

        public SerialRequest(ConnectRequest connectRequest)
        {
            this.connectReq = connectRequest;
            // The type is fixed to Connect here, and the address is read from ConnectReq, not from
            // Address, which stays 0.
            this.requestType = SerialRequestType.Connect;
        }

        public SerialRequest(CommandRequest commandRequest)
        {
            this.cmndRequest = commandRequest;
            // The type is fixed to SendCommand; the target address lives in CommandReq, while
            // Address stays 0.
            this.requestType = SerialRequestType.SendCommand;
        }

        public CommandRequest CommandReq
        {
            get { return (this.cmndRequest); }
        }

        public ConnectRequest ConnectReq
        {
            get { return (this.connectReq); }
        }

        public SerialRequestType RequestType
        {
            get { return (this.requestType); }
        }

        public int Address
        {
            get { return (this.addr); }
        }

        public WMDatabase.ParameterSet ParamSet
        {
            get { return (this.paramSet); }
        }

        public int ParamIndex
        {
            get { return (this.paramIndex); }
        }

        public int ParamValue
        {
            get { return (this.paramValue); }
        }

        public string ParamName
        {
            get { return (this.paramName); }
        }

    }
}
