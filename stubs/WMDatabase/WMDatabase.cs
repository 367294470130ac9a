// Stand-in for the host program's parameter database (WMDatabase): only the members that
// WMComms calls, holding parameter sets in memory.
namespace WMDatabase
{
    public enum RegisteredParameterID
    {
        START_RAMP_TIME,
        FLA_SETTING,
        CURRENT_LIMIT,
        LOCKED_ROTOR_TIME_LIMIT,
        STOP_RAMP_TIME,
    }

    public class ProductRecord
    {
    }

    public class ParameterRecord
    {
        public string Name { get; set; }
        public int Setting { get; set; }
        public RegisteredParameterID? RegisteredID { get; set; }
    }

    public class ParamGroupRecord
    {
        public ParameterRecord[] ParameterList { get; set; } = new ParameterRecord[0];
        public bool ContainsFLC { get; set; }
        public int[] FLCIndexList { get; set; } = new int[0];
    }

    public class ParameterSet
    {
        public ParamGroupRecord[] ParameterGroups { get; set; } = new ParamGroupRecord[0];
        public int ParametersRevision { get; set; }
    }
}
