using System.Runtime.InteropServices;
using WMDatabase;

namespace WMComms.APBinary
{
	/// <summary>
	/// Bundles everything needed to connect to one starter. All fields are public, so the getters
	/// below do not stop callers from changing them directly.
	/// </summary>
	internal class ConnectRequest
	{
		/// ***************************************************************************
		/// <summary>
		///     Constructor for the ConnectRequest class
		/// </summary>
		/// 
		/// <param name="address">
		/// The address of the starter we want to connect to
		/// </param>
		/// 
		/// <param name="productCode">
		/// The product code of the starter we are trying to connect to
		/// </param>
		/// 
		/// <param name="modelIndex">
		/// The model index of the starter
		/// </param>
		/// 
		/// <param name="paramSet">
		/// Current settings for this starter
		/// </param>
		/// 
		/// <param name="ignoreParamRev">
		/// Ignore different parameter revisions between products when connecting
		/// </param>
		/// 
		/// <param name="sixWireFlag">
		/// Flag showing whether SixWire mode is enabled
		/// </param>
		/// 
		/// ***************************************************************************
		/// 
		public ConnectRequest(int address,
							  int productCode,
							  int modelIndex,
							  ParameterSet paramSet,
							  [MarshalAs(UnmanagedType.U1)]bool ignoreParamRev,
							  [MarshalAs(UnmanagedType.U1)]bool sixWireFlag)
		{
			starterAddress = address;
			starterProductCode = productCode;
			starterModelIndex = modelIndex;
			// The parameter set is stored as given, not copied, so later edits by the caller are
			// seen through this request.
			starterParamSet = paramSet;  
			ignoreDetectedParamSetRev = ignoreParamRev;
			sixWireEnabled = sixWireFlag;
		}

		// Member variables
		public int						starterAddress;
		public int						starterProductCode;
		public int						starterModelIndex;
		public ParameterSet				starterParamSet;
		public bool						ignoreDetectedParamSetRev;
		/// <summary>
		/// Not set by the constructor, so it starts false; only the setter below or direct field
		/// access change it.
		/// </summary>
		public bool						incompatibleStarterDetected;
		public bool						sixWireEnabled;

		// Public methods
		public int Address
		{
			get
			{
				return starterAddress;
			}
		}

		public int ProductCode
		{
			get
			{
				return starterProductCode;
			}
		}

		public int ModelIndex
		{
			get
			{
				return starterModelIndex;
			}
		}

		public ParameterSet ParamSet
		{
			get
			{
				return starterParamSet;
			}
		}

		/// <summary>
		/// When true, a parameter revision that differs from the connected starter's does not block
		/// the connection.
		/// </summary>
		public bool IgnoreDetectedParamSetRev
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get
			{
				return ignoreDetectedParamSetRev;
			}
		}

		public bool IncompatibleStarterDetected
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get
			{
				return incompatibleStarterDetected;
			}

			[param: MarshalAs(UnmanagedType.U1)]
			set
			{
				incompatibleStarterDetected = value;
			}
		}

		/// <summary>
		/// This is read-only here; the six-wire mode for a request is fixed at construction.
		/// </summary>
		public bool SixWireEnabled
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get
			{
				return sixWireEnabled;
			}
		}
	}
}
