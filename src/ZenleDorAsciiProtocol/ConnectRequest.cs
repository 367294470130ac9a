/*
 * Bundles what is needed to connect to one starter: its address, product code, model index,
 * parameter set and two flags, all set once in the constructor. SerialRequest wraps it as a
 * Connect request. Each value is a public field and also a getter-only property over that same
 * field, so a write to the field shows in the property.
 */
namespace WMComms.ZenleDorAsciiProtocol
{
    class ConnectRequest
    {
        public int starterAddress;
        public int starterProductCode;
        public int starterModelIndex;
        public WMDatabase.ParameterSet starterParamSet;
        /// <summary>
        /// The constructor takes these as ignoreParamRev and sixWireFlag and stores them under
        /// these names unchanged.
        /// </summary>
        public bool ignoreDetectedParamRev;
        public bool sixWireEnabled;

        public ConnectRequest(
            int address, 
            int productCode, 
            int modelIndex, 
            WMDatabase.ParameterSet paramSet, 
            bool ignoreParamRev,
            bool sixWireFlag)
        {
            this.starterAddress = address;
            this.starterProductCode = productCode;
            this.starterModelIndex = modelIndex;
            this.starterParamSet = paramSet;
            this.ignoreDetectedParamRev = ignoreParamRev;
            this.sixWireEnabled = sixWireFlag;
        }

        public int Address
        {
            get { return (this.starterAddress); }
        }

        public int ProductCode
        {
            get { return (this.starterProductCode); }
        }

        public int ModelIndex
        {
            get { return (this.starterModelIndex); }
        }

        public WMDatabase.ParameterSet ParamSet
        {
            get { return (this.starterParamSet); }
        }

        public bool IgnoreDetectedParamRev
        {
            get { return (this.ignoreDetectedParamRev); }
        }

        public bool SixWireEnabled
        {
            get { return (this.sixWireEnabled); }
        }
    }
}
