/*
 * Holds one command byte plus three on/off flags (low speed, emergency start, quick stop), each
 * read and written through a plain property with no checks. A new instance starts with command 0
 * and every flag false, so only the values a caller sets differ from that idle state.
 */
using System.Runtime.InteropServices;

namespace WMComms.APBinary
{
	internal class CommandRequest
	{
		/// ***************************************************************************
		/// <summary>
		///     Constructor for the CommandRequest class
		/// </summary>
		/// ***************************************************************************
		/// 
		public CommandRequest()
		{
			command = 0;			// No command
			quickStop = false;
			lowSpeed = false;
			emergencyStart = false;
		}

		// Member variables
		private	byte					command;
		private	bool					lowSpeed;
		private bool					emergencyStart;
		private bool					quickStop;

		// Public methods
		public byte Command
		{
			get
			{
				return command;
			}

			set
			{
				command = value;
			}
		}

		public bool LowSpeed
		{
			// U1 marshals the flag as a single byte (0 or 1) when it crosses to unmanaged code,
			// rather than the default four-byte BOOL; the matching setter and the other two flags
			// use the same rule.
			[return: MarshalAs(UnmanagedType.U1)]
			get
			{
				return lowSpeed;
			}

			[param: MarshalAs(UnmanagedType.U1)]
			set
			{
				lowSpeed = value;
			}
		}

		public bool EmergencyStart
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get
			{
				return emergencyStart;
			}

			[param: MarshalAs(UnmanagedType.U1)]
			set
			{
				emergencyStart = value;
			}
		}

		public bool QuickStop
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get
			{
				return quickStop;
			}

			[param: MarshalAs(UnmanagedType.U1)]
			set
			{
				quickStop = value;
			}
		}
	}
}
