namespace WMComms.APBinary
{
	/// <summary>
	/// Both values are fixed at construction; nothing here checks them against any register range.
	/// </summary>
	internal class ReadRegisterRequest
	{
		/// ***************************************************************************
		/// <summary>
		///     Constructor for the ReadRegisterRequest class
		/// </summary>
		/// 
		/// <param name="startRegisterIndex">
		/// First register to read values from
		/// </param>
		/// 
		/// <param name="registerCount">
		/// Number of registers to read
		/// </param>
		/// 
		/// ***************************************************************************
		/// 
		public ReadRegisterRequest(int startRegisterIndex,
									int registerCount)
		{
			// For example, a start of 10 and a count of 3 cover registers 10, 11 and 12.
			startReg = startRegisterIndex;
			regCount = registerCount;
		}

		// Member variables
		private	int						startReg;
		private int						regCount;

		// Public methods
		public int StartRegisterIndex
		{
			get
			{
				return startReg;
			}
		}

		public int RegisterCount
		{
			get
			{
				return regCount;
			}
		}
	}
}
