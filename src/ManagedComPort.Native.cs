namespace WMComms
{
    public partial class ManagedComPort
    {
        /// <summary>
        /// Opens the named port (e.g. "COM1"), closing it first if it is already open. parity and
        /// stopBits are the Win32 codes (0 = none, 0 = one stop bit).
        /// </summary>
        public unsafe bool OpenPort(string portName, int baudRate, int parity, int stopBits)
        {
            if (comPort == null)
            {
                comPort = (ComPort*)ComPortNative.malloc((uint)sizeof(ComPort));
                comPort->hComm = null;
            }
            else if (comPort->hComm != null)
            {
                ComPortNative.Close(comPort);
            }

            comPortTimeoutTmr.Interval = ComPortNative.READ_TIMEOUT_MS;
            return ComPortNative.Open(comPort, portName, baudRate, parity, stopBits);
        }

        /// <summary>
        /// Reads up to dataLength bytes, waiting at most the port's read timeout; false when
        /// nothing arrives, and the port timeout then fires.
        /// </summary>
        public unsafe bool Read(byte* data, int dataLength)
        {
            uint bytesRead = 0;
            bool result = false;

            if (comPort != null)
            {
                // Each read resets the timeout; only a read that gets no answer lets it run out.
                comPortTimeoutTmr.Stop();
                comPortTimeoutTmr.Start();
                result = ComPortNative.Read(comPort, data, dataLength, &bytesRead);
                if (result)
                {
                    comPortTimeoutTmr.Stop();
                }
            }
            return result;
        }
    }
}
