using System;
using Microsoft.Win32;

namespace WMComms
{
    public partial class ManagedComPort
    {
        public delegate void PortTimeoutDelegate();

        public PortTimeoutDelegate portTimeoutDelegate;

        //Native Com Port
        private unsafe ComPort* comPort;

        private string lastError;

        //Don't want a timer to trigger until a port has started opening etc. Some timeout
        //needs to be reset upon operation of that port.
        private System.Timers.Timer comPortTimeoutTmr;

        
        public ManagedComPort()
        {
            //Setup the comPort timeout timer.
            comPortTimeoutTmr = new System.Timers.Timer();

            //Add handlers
            comPortTimeoutTmr.Elapsed += new System.Timers.ElapsedEventHandler(OnComPortTimeout);
            

            //Make comport timeout one shot timer.
            comPortTimeoutTmr.AutoReset = false;
        }

        /// <summary>
        /// Utilises the .Net Registry class to get a list of the com ports
        /// </summary>
        /// <returns>Collection of com Port names</returns>
        public static string[] GetPortNames()
        {
            Microsoft.Win32.RegistryKey key = null;
            string[] keyNames = null;
            string[] portNames = null;

            try
            {
                // CreateSubKey opens the key if it exists and creates it if not; an error shows a
                // message box and the method returns null.
                key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey("HARDWARE\\DEVICEMAP\\SERIALCOMM", RegistryKeyPermissionCheck.ReadSubTree);
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show("Registry CreateSubKey Exception - " + ex.Message);
            }

            if (key != null)
            {
                keyNames = key.GetValueNames();
                // There is one slot per registry value, and a slot stays null if reading that
                // value fails.
                portNames = new string[keyNames.Length];

                for (int i = 0; i < keyNames.Length; i++)
                {
                    try
                    {
                        portNames[i] = key.GetValue(keyNames[i]).ToString();
                    }
                    catch (Exception ex)
                    {
                        System.Windows.Forms.MessageBox.Show("Registry GetValue Exception - " + ex.Message);
                    }
                }
                key.Close();
            }
            // Returns null when the key could not be opened, and an empty array when no serial
            // ports are listed.
            return portNames;
        }

        public unsafe bool ClosePort()
        {
            //Close the port
            if (comPort != null)
            {
                return ComPortNative.Close(comPort);
            }
            else
            {
                // With no native port there is nothing to close, so closing reports success.
                return true;
            }
        }

        public unsafe bool Write(byte* data, int dataLength)
        {
            if (comPort != null)
            {
                return ComPortNative.Write(comPort, data, dataLength);
            }
            else
            {
                return false;
            }
        }

        public unsafe bool IsPortOpen()
        {
            if (comPort != null)
            {
                return ComPortNative.IsOpen(comPort);
            }
            else
            {
                return false;
            }
        }

        public void BindPortTimeoutDelegate(PortTimeoutDelegate dlgt)
        {
            portTimeoutDelegate = dlgt;
        }
        
        private void OnComPortTimeout(object source, System.Timers.ElapsedEventArgs e)
        {
            //Give the upper layer a chance to do something with this.
            if (portTimeoutDelegate != null)
            {
                portTimeoutDelegate();
            }
        }       
    }
}
