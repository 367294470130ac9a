namespace WMComms {
	/// <summary>
	/// Represents a callback to allow the comms library to get
	/// access to dope.data values.
	/// </summary>
	/// <param name="paramID">ID of the parameter</param>
	/// <param name="paramSet">Parameter set value is needed for</param>
	/// <param name="productCode">Product code we are connected to</param>
	/// <returns>The dope.data value that we are looking for.</returns>
	public delegate int GetParamValueDelegate(
		WMDatabase.RegisteredParameterID paramID, WMDatabase.ParameterSet paramSet, int productCode, int modelIndex);
}
