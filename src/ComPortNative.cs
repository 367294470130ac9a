/*
 * Wraps Win32 serial-port calls around a ComPort struct whose hComm field holds the open handle,
 * with null meaning closed. Open creates the handle and configures it through GetCommState,
 * SetCommState and SetCommTimeouts, calling Close if any step fails. Read and Write check hComm
 * first, so after Close they return false without calling kernel32. All I/O is synchronous:
 * ReadFile and WriteFile get a null OVERLAPPED pointer and return when the byte count is met or
 * the timeouts set in Open expire. Callers pass unmanaged or pinned buffers as raw pointers.
 */
using System.Runtime.InteropServices;
using System.Security;

internal static class ComPortNative
{
	[SuppressUnmanagedCodeSecurity]
	[DllImport("kernel32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
	public static extern void Sleep(uint milliseconds);


	[DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe void free(void* memory);


	[DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe void* malloc(uint size);


	[DllImport("kernel32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe int ReadFile(void* file, void* buffer, uint numBytesToRead, uint* numBytesRead, [Out] _OVERLAPPED* overlapped);


	[SuppressUnmanagedCodeSecurity]
	[DllImport("kernel32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
	public static extern unsafe int WriteFile(void* file, void* buffer, uint numBytesToWrite, uint* numBytesWritten, [Out] _OVERLAPPED* overlapped);


	[DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe void delete(void* memory);


	[SuppressUnmanagedCodeSecurity]
	[DllImport("kernel32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
	public static extern unsafe int CloseHandle(void* handle);


	[DllImport("kernel32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe int SetCommTimeouts(void* file, [Out] _COMMTIMEOUTS* timeouts);


	[SuppressUnmanagedCodeSecurity]
	[DllImport("kernel32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
	public static extern unsafe int SetCommState(void* file, [In] _DCB* dcb);


	[DllImport("kernel32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe int GetCommState(void* file, [Out] _DCB* dcb);


	[DllImport("kernel32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe void* CreateFileA(sbyte* fileName, uint desiredAccess, uint shareMode, [In] _SECURITY_ATTRIBUTES* securityAttributes, uint creationDisposition, uint flagsAndAttributes, [In] void* templateFile);


	[DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe void* @new(uint size);


	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool Close(ComPort* port)
	{
		// CloseHandle runs only for a stored handle, but the field is cleared either way, so a
		// second Close does nothing further and IsOpen reports false afterwards.
		if (port->hComm != null)
		{
			CloseHandle(port->hComm);
		}
		port->hComm = null;
		bool result = true;
		if (port->hComm != null)
		{
			result = false;
		}
		return result;
	}


	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool Read(ComPort* port, byte* inputBuf, int maxBytesToRead, uint* numBytesRead)
	{
		bool result = false;
		// The && chain short-circuits, so a non-positive count or a closed port skips ReadFile
		// entirely. A call that succeeds but times out with zero bytes still returns false, so
		// false covers both an error and no data within the timeouts; *numBytesRead holds the
		// count actually received.
		if (maxBytesToRead > 0 && port->hComm != null && ReadFile(port->hComm, inputBuf, (uint)maxBytesToRead, numBytesRead, null) != 0 && *numBytesRead > 0U)
		{
			result = true;
		}
		return result;
	}


	/// <summary>
	/// A read gives up this many milliseconds after it starts, or 50 ms after the last byte.
	/// </summary>
	internal const uint READ_TIMEOUT_MS = 250U;


	/// <summary>
	/// Opens \\.\portName for reading and writing, sets baud rate, 8 data bits, parity and stop bits
	/// (Win32 codes), and read timeouts; the handle stays null when any step fails.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool Open(ComPort* port, string portName, int baudRate, int parity, int stopBits)
	{
		// The \\.\ device-namespace prefix lets names such as COM10 open. For "COM3" the bytes are
		// \\.\COM3 plus an explicit NUL, because CreateFileA reads a C string and .NET strings
		// carry no terminator.
		byte[] fileName = System.Text.Encoding.ASCII.GetBytes("\\\\.\\" + portName + "\0");
		void* handle;
		fixed (byte* name = fileName)
		{
			// GENERIC_READ | GENERIC_WRITE, no sharing, OPEN_EXISTING
			handle = CreateFileA((sbyte*)name, 0xC0000000U, 0U, null, 3U, 0U, null);
		}
		// CreateFileA returns INVALID_HANDLE_VALUE (-1) when the port cannot be opened.
		if (handle == (void*)(-1))
		{
			return false;
		}
		// The handle is stored before configuration so the failure path below can release it
		// through Close.
		port->hComm = handle;

		_DCB dcb = new _DCB();
		// GetCommState expects DCBlength to hold the struct size before the call.
		dcb.DCBlength = (uint)sizeof(_DCB);
		_COMMTIMEOUTS timeouts = new _COMMTIMEOUTS();
		// The multipliers stay zero, so a read of any length times out at 250 ms total. It can end
		// sooner if 50 ms pass between two bytes.
		timeouts.ReadIntervalTimeout = 50U;
		timeouts.ReadTotalTimeoutConstant = READ_TIMEOUT_MS;
		timeouts.WriteTotalTimeoutConstant = READ_TIMEOUT_MS;
		bool result = false;
		// The driver's current state is read first, so DCB fields not set below keep their
		// reported values.
		if (GetCommState(handle, &dcb) != 0)
		{
			dcb.BaudRate = (uint)baudRate;
			// Assigning 1 replaces the whole flag word and clears every other bit the driver
			// reported, leaving only binary mode set.
			dcb.Flags = 1U;		// fBinary
			dcb.ByteSize = 8;
			// Parity and stop bits are truncated to a byte and passed through unchecked. In Win32
			// codes, stop bits 0 means one bit and 2 means two; parity 0 is none, 1 odd, 2 even.
			dcb.Parity = (byte)parity;
			dcb.StopBits = (byte)stopBits;
			// SetCommTimeouts runs only after SetCommState succeeds.
			result = SetCommState(handle, &dcb) != 0 && SetCommTimeouts(handle, &timeouts) != 0;
		}
		if (!result)
		{
			Close(port);
		}
		return result;
	}


	/// <summary>
	/// Writes all numBytesToWrite bytes in one blocking call; a short write counts as failure.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool Write(ComPort* port, byte* outputBuf, int numBytesToWrite)
	{
		uint numBytesWritten = 0U;
		bool result = false;
		// If WriteFile returns having sent only 10 of 16 bytes, for example when the 250 ms write
		// timeout expires, the result is false even though those 10 bytes went out.
		if (numBytesToWrite > 0 && port->hComm != null && WriteFile(port->hComm, outputBuf, (uint)numBytesToWrite, &numBytesWritten, null) != 0 && numBytesWritten == (uint)numBytesToWrite)
		{
			result = true;
		}
		return result;
	}


	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool IsOpen(ComPort* port)
	{
		// Only the stored field is tested, so a port that fails after Open still counts as open
		// until Close runs.
		return port->hComm != null;
	}
}
