using WMDatabase;

namespace WMComms
{
    internal partial class SimStarterManager
    {
        //********************************************************************
        //
        // Method: private int GetParamValue(RegisteredParameterID paramID,
        //                                   ParameterSet paramSet,
        //                                   int productCode, int modelIndex)
        //
        // Description: Handed to each SimStarter to read the setting its
        //              engine needs from the starter's parameter set.
        //
        // Parameters:  paramID = the registered ID of the parameter
        //              paramSet = the set to read
        //              productCode, modelIndex = the starter's product; the
        //                            set alone holds the value, so unused
        //
        // Returns: int = the setting of the first parameter registered under
        //                paramID, or 0 if the set holds none.
        //
        //********************************************************************
        private int GetParamValue(RegisteredParameterID paramID, ParameterSet paramSet, int productCode, int modelIndex)
        {
            foreach (ParamGroupRecord pGroup in paramSet.ParameterGroups)
            {
                foreach (ParameterRecord param in pGroup.ParameterList)
                {
                    if (param.RegisteredID == paramID)
                    {
                        return param.Setting;
                    }
                }
            }

            return 0;
        }
    }
}
