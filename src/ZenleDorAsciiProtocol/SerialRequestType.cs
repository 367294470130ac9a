namespace WMComms.ZenleDorAsciiProtocol
{
	// states that a series of requests can be broken down into
	public enum SerialRequestType {
		  /// <summary>
		  /// Numbers are set explicitly and differ from the APBinary enum for same-named requests.
		  /// </summary>
		  WriteSingleParameter = 7,
		  NetSearch = 6,
		  ReadParameters = 5,
		  WriteParameters = 4,
		  SendCommand = 3,
		  Disconnect = 2,
		  Connect = 1,
		  None = 0,
	};
}
