/*
 * Holds the identity and last known state of one networked starter, with every value behind a
 * plain get/set property that does no checking. The constructor fixes the address, product code,
 * model index and six-wire flag, and sets the full-load-current multiplier to 1. Status, trip
 * code, revisions and the model-number flag are left for callers to fill in later. Each bool
 * property marshals as a single byte.
 */
using System;
using System.Runtime.InteropServices;
using WMDatabase;

namespace WMComms
{
	// This class is designed to hold starter information for the multiple starter dialog
	public class NetStarter
	{
		/// ***************************************************************************
		/// <summary>
		///     Constructor for the NetStarter class
		/// </summary>
		/// 
		/// <param name="starterAddr">
		/// Address of the starter
		/// </param>
		/// 
		/// <param name="starterProdCode">
		/// Product code of the starter
		/// </param>
		/// 
		/// <param name="starterModNum">
		/// Model index of the starter
		/// </param>
		/// 
		/// ***************************************************************************
		/// 
		public NetStarter(int starterAddr, int starterProdCode, int starterModNum, [MarshalAs(UnmanagedType.U1)] bool sixWireFlag)
		{
			address = starterAddr;
			productCode = starterProdCode;
			modelIndex = starterModNum;
			// A multiplier of 1 rather than the field default of 0 means a value multiplied by it
			// stays unchanged until a real multiplier is assigned.
			flcMultiplier = 1;
			// Goes through the property setter, which only stores the value, so this is the same
			// as assigning sixWireEnabled directly.
			SixWireEnabled = sixWireFlag;
		}

		// Member variables
		private	int						address;
		private int						productCode;
		private int						modelIndex;
		/// <summary>
		/// The constructor does not set this field or the four below it. They keep their defaults
		/// (the enum's zero value, 0, null, 0 and false) until assigned, so ParametersRevision can
		/// return null.
		/// </summary>
		private StarterStatus			starterState;
		private int						tripCode;
		private double					flcMultiplier;
		private String					parametersRevision;
		private int						protocolRevision;
		private bool					modelNumAvailable;
		private bool					sixWireEnabled;

		// Public methods
		public int Address
		{
			get
			{
				return address;
			}

			set
			{
				address = value;
			}
		}

		public int ProductCode
		{
			get
			{
				return productCode;
			}

			set
			{
				productCode = value;
			}
		}

		public int ModelIndex
		{
			get
			{
				return modelIndex;
			}

			set
			{
				modelIndex = value;
			}
		}

        public StarterStatus StarterState
		{
			get
			{
				return starterState;
			}

            set
            {
                starterState = value;
            }
		}

		public int TripCode
		{
			get
			{
				return tripCode;
			}

			set
			{
				tripCode = value;
			}
		}

		public double FLCMultiplier
		{
			get
			{
				return flcMultiplier;
			}

			set
			{
				flcMultiplier = value;
			}
		}

		public String ParametersRevision
		{
			get
			{
				return parametersRevision;
			}

			set
			{
				parametersRevision = value;
			}
		}

		public int ProtocolRevision
		{
			get
			{
				return protocolRevision;
			}

			set
			{
				protocolRevision = value;
			}
		}

		public bool ModelNumAvailable
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get
			{
				return modelNumAvailable;
			}

			[param: MarshalAs(UnmanagedType.U1)]
			set
			{
				modelNumAvailable = value;
			}
		}

		public bool SixWireEnabled
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get
			{
				return sixWireEnabled;
			}

			[param: MarshalAs(UnmanagedType.U1)]
			set
			{
				sixWireEnabled = value;
			}
		}
	}
}
