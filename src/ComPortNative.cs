using System.Runtime.InteropServices;
using System.Security;

/// <summary>
/// Native Win32 and C runtime entry points for serial-port access, plus helpers that operate on a
/// ComPort struct through its hComm handle.
/// </summary>
internal static class ComPortNative
{
	[SuppressUnmanagedCodeSecurity]
	[DllImport("kernel32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
	public static extern void Sleep(uint _0);


	[DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe void free(void* _0);


	[DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe void* malloc(uint _0);


	[DllImport("kernel32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe int ReadFile(void* _0, void* _1, uint _2, uint* _3, [Out] _OVERLAPPED* _4);


	[SuppressUnmanagedCodeSecurity]
	[DllImport("kernel32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
	public static extern unsafe int WriteFile(void* _0, void* _1, uint _2, uint* _3, [Out] _OVERLAPPED* _4);


	[DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe void delete(void* _0);


	[SuppressUnmanagedCodeSecurity]
	[DllImport("kernel32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
	public static extern unsafe int CloseHandle(void* _0);


	[DllImport("kernel32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe int SetCommTimeouts(void* _0, [Out] _COMMTIMEOUTS* _1);


	[SuppressUnmanagedCodeSecurity]
	[DllImport("kernel32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
	public static extern unsafe int SetCommState(void* _0, [In] _DCB* _1);


	[DllImport("kernel32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe int GetCommState(void* _0, [Out] _DCB* _1);


	[DllImport("kernel32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe void* CreateFileA(sbyte* _0, uint _1, uint _2, [In] _SECURITY_ATTRIBUTES* _3, uint _4, uint _5, [In] void* _6);


	[DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe void* @new(uint _0);


	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool Close(ComPort* port)
	{
		// CloseHandle runs only for a non-null handle; a port that was never opened skips it.
		if (port->hComm != null)
		{
			CloseHandle(port->hComm);
		}
		delete(port->hComm);
		// Nulling the handle makes IsOpen report closed and keeps Read from using a handle that
		// has already been closed.
		port->hComm = null;
		// The handle was just set to null, so the function always returns true.
		bool result = true;
		if (port->hComm != null)
		{
			result = false;
		}
		return result;
	}


	/// <summary>
	/// Reads at most maxBytesToRead bytes in one blocking call; a null overlapped pointer means
	/// synchronous I/O.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool Read(ComPort* port, byte* inputBuf, int maxBytesToRead, uint* numBytesRead)
	{
		bool result = false;
		// Short-circuit order matters: ReadFile is never called with a zero or negative size or a
		// null handle, and numBytesRead is only read after ReadFile succeeds.
		if (maxBytesToRead > 0 && port->hComm != null && ReadFile(port->hComm, inputBuf, (uint)maxBytesToRead, numBytesRead, null) != 0 && *numBytesRead > 0U)
		{
			// A successful read that returned zero bytes, as after a timeout, still counts as
			// false.
			result = true;
		}
		return result;
	}


	/// <summary>
	/// Only checks that the handle is non-null; it does not query the device.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool IsOpen(ComPort* port)
	{
		return port->hComm != null;
	}
}
