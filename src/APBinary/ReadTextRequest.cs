using System.Text;

namespace WMComms.APBinary
{
	/// <summary>
	/// Describes one text read through a primary and a secondary address table. All values are
	/// fixed once constructed.
	/// </summary>
	internal class ReadTextRequest
	{
		/// ***************************************************************************
		/// <summary>
		///     Constructor for the ReadTextRequest class
		/// </summary>
		/// 
		/// <param name="primaryAddrPntr">
		/// Pointer address for primary address table
		/// </param>
		/// 
		/// <param name="suppIndex">
		/// Supplementary line index
		/// </param>
		/// 
		/// <param name="startReg">
		/// Starting line index
		/// </param>
		/// 
		/// <param name="secondaryAddrPntr">
		/// Pointer address for secondary address table
		/// </param>
		/// 
		/// <param name="encoding">
		/// Character encoding to be used for this read
		/// </param>
		/// 
		/// ***************************************************************************
		/// 
		public ReadTextRequest(int primaryAddrPntr,
							   int suppIndex,
							   int startReg,
							   int secondaryAddrPntr,
							   Encoding encoding)
		{
			primaryAddressPntr = primaryAddrPntr;
			supplementaryIndex = suppIndex;
			// The starting line index is passed as startReg and exposed as StartingRegister; it is
			// the same value under two names.
			startingRegister = startReg;
			secondaryAddressPntr = secondaryAddrPntr;
			// The encoding is held per request, so reads from different starters may decode their
			// text differently.
			enc = encoding;
		}

		// Member variables
		private	int						primaryAddressPntr;
		private int						supplementaryIndex;
		private int						startingRegister;
		private int						secondaryAddressPntr;
		private Encoding				enc;


		// Public methods
		public int PrimaryAddressPntr
		{
			get
			{
				return primaryAddressPntr;
			}
		}

		public int SupplementaryIndex
		{
			get
			{
				return supplementaryIndex;
			}
		}

		public int StartingRegister
		{
			get
			{
				return startingRegister;
			}
		}

		public int SecondaryAddressPntr
		{
			get
			{
				return secondaryAddressPntr;
			}
		}

		public Encoding Encoding
		{
			get
			{
				return enc;
			}
		}
	}
}
