using System.Runtime.InteropServices;

/// <summary>
/// A native serial port: the Win32 handle that ComPortNative opens, reads, writes and closes.
/// </summary>
internal unsafe struct ComPort
{
	public void* hComm;
}

// Win32 structures that ComPortNative's kernel32 imports take, in their Win32 layouts.

[StructLayout(LayoutKind.Sequential)]
internal unsafe struct _OVERLAPPED
{
	public ulong* Internal;
	public ulong* InternalHigh;
	public uint Offset;
	public uint OffsetHigh;
	public void* hEvent;
}

[StructLayout(LayoutKind.Sequential)]
internal struct _DCB
{
	public uint DCBlength;
	public uint BaudRate;
	// fBinary, fParity, fOutxCtsFlow, ... fAbortOnError bit fields; bit 0 is fBinary.
	public uint Flags;
	public ushort wReserved;
	public ushort XonLim;
	public ushort XoffLim;
	public byte ByteSize;
	public byte Parity;
	public byte StopBits;
	public sbyte XonChar;
	public sbyte XoffChar;
	public sbyte ErrorChar;
	public sbyte EofChar;
	public sbyte EvtChar;
	public ushort wReserved1;
}

[StructLayout(LayoutKind.Sequential)]
internal struct _COMMTIMEOUTS
{
	public uint ReadIntervalTimeout;
	public uint ReadTotalTimeoutMultiplier;
	public uint ReadTotalTimeoutConstant;
	public uint WriteTotalTimeoutMultiplier;
	public uint WriteTotalTimeoutConstant;
}

[StructLayout(LayoutKind.Sequential)]
internal unsafe struct _SECURITY_ATTRIBUTES
{
	public uint nLength;
	public void* lpSecurityDescriptor;
	public int bInheritHandle;
}
