using System;
using WMDatabase;

namespace WMComms
{
    internal partial class SimStarterManager
    {
        private int GetParamValue(RegisteredParameterID paramID, ParameterSet paramSet, int productCode, int modelIndex) { throw new NotImplementedException(); }
    }
}
