namespace WMComms
{
    /// <summary>
    /// What the host knows of a starter it asks a protocol to poll.
    /// </summary>
    public class NetStarterInfo
    {
        public int Address { get; set; }
        public int ProductCode { get; set; }
        public int ModelIndex { get; set; }
        public WMDatabase.ParameterSet ParamSet { get; set; }
        public bool OverrideDetectedParamRev { get; set; }
        public bool SixWireConnection { get; set; }
    }
}
