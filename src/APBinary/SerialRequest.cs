namespace WMComms.APBinary {
	// states that a protocol can be in
	public enum SerialRequest {
		/// <summary>
		/// Values are explicit, so reordering members keeps each request's number; None stays zero
		/// as the default.
		/// </summary>
		ReadText = 12,
		ReadRegisters = 11,
		ReadSingleParameter = 10,
		WriteSingleParameter = 9,
		NetSearch = 8,
		CancelParamRead = 7,
		ReadParameters = 6,
		CancelParamWrite = 5,
		WriteParameters = 4,
		SendCommand = 3,
		Disconnect = 2,
		Connect = 1,
		None = 0,
	};

}
