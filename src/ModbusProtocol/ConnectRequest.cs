using System;

namespace WMComms.ModbusProtocol {
    /// <summary>
    /// Register's Starter device information with HMI communications thread
    /// </summary>
    class ConnectRequest {

        /// <summary>
        /// Public fields duplicate the read-only properties below; writing a field changes what the
        /// property returns, so the request is not immutable once queued.
        /// </summary>
        public int starterAddress;
        public int starterProductCode;
        public int starterModelIndex;
        public WMDatabase.ParameterSet starterParamSet;
        /// <summary>
        /// When true, the parameter revision reported by the starter is ignored during comm
        /// verification instead of compared against the supplied set.
        /// </summary>
        public bool ignoreDetectedParamRev;
        public bool sixWireEnabled;

        /// <summary>
        /// All values are stored exactly as passed; nothing is validated or copied, so a null
        /// paramSet stays null and the set is shared with the caller.
        /// </summary>
        public ConnectRequest(int address, int productCode, int modelIndex, WMDatabase.ParameterSet paramSet, bool ignoreParamRev, bool sixWireFlag)
        {
            starterAddress = address;
            starterProductCode = productCode;
            starterModelIndex = modelIndex;
            starterParamSet = paramSet;
            ignoreDetectedParamRev = ignoreParamRev;
            sixWireEnabled = sixWireFlag;

        }

        /// <summary>
        /// Starter Device Address
        /// </summary>
        public int Address {
            get { return starterAddress; }
        }

        /// <summary>
        /// Product Code of Starter 
        /// </summary>
        public int ProductCode {
            get { return starterProductCode; }
        }

        /// <summary>
        /// Model Index of Starter
        /// </summary>
        public int ModelIndex {
            get { return starterModelIndex; }
        }

        /// <summary>
        /// Parameter Database
        /// </summary>
        public WMDatabase.ParameterSet ParamSet {
            get { return starterParamSet; }
        }

        /// <summary>
        /// Flag to indicate whether or not paramter revision should be
        /// compared or ignored during comm verification
        /// </summary>
        public bool IgnoreDetectedParamRev {
            get { return ignoreDetectedParamRev; }
        }

        /// <summary>
        /// Flag to indicate whether or not six wire is enabled
        /// </summary>
        public bool SixWireEnabled
        {
            get { return sixWireEnabled; }
        }
    }
}
