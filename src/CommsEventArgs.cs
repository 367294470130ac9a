/*
 * Event argument classes that carry each protocol's results to the host's handlers. The shown
 * protocol workers build a new instance for each report: transfers raise one per parameter with
 * Percent and a Complete or Error flag, and only the last download event carries the filled
 * ParamSet. The address of a parameter transfer and the mode and error kind of a network status
 * are fixed by the constructor; everything else is set after construction.
 */
using System;

namespace WMComms
{
    public class LiveDataEventArgs : EventArgs
    {
        public int Address { get; set; }
        public StarterStatus StarterState { get; set; }
        /// <summary>
        /// True when the state just read differs from the one the protocol last held for this
        /// starter.
        /// </summary>
        public bool StateChanged { get; set; }
        public int Current { get; set; }
        public int Temperature { get; set; }
        public int TripCode { get; set; }
        public bool ModelNumberAvailable { get; set; }
    }

    public class StarterStateChangeEventArgs : EventArgs
    {
        public int Address { get; set; }
        public StarterStatus State { get; set; }
        public int TripCode { get; set; }
        public bool ModelNumberAvailable { get; set; }
    }

    public class NetworkStatusEventArgs : EventArgs
    {
        /// <summary>
        /// ErrorType and ErrorOutput keep their enum defaults here, ComPortError and MessageBox,
        /// the zero values.
        /// </summary>
        public NetworkStatusEventArgs(CommsMode mode)
        {
            Mode = mode;
        }

        public NetworkStatusEventArgs(CommsMode mode, CommsErrorType errorType, CommsErrorOutput errorOutput)
        {
            Mode = mode;
            ErrorType = errorType;
            ErrorOutput = errorOutput;
        }

        public CommsMode Mode { get; }
        public CommsErrorType ErrorType { get; }
        public CommsErrorOutput ErrorOutput { get; }
        public string ErrorMessage { get; set; }
    }

    public class ParamDownloadEventArgs : EventArgs
    {
        public ParamDownloadEventArgs(int starterAddress)
        {
            StarterAddress = starterAddress;
        }

        public int StarterAddress { get; }
        /// <summary>
        /// Whole percent done, e.g. the third of five parameters gives 3 * 100 / 5 = 60.
        /// </summary>
        public int Percent { get; set; }
        public bool DownloadComplete { get; set; }
        public bool DownloadError { get; set; }
        public WMDatabase.ParameterSet ParamSet { get; set; }
        public string ParameterName { get; set; }
        public int ParameterValue { get; set; }
    }

    public class ParamUploadEventArgs : EventArgs
    {
        public ParamUploadEventArgs(int starterAddress)
        {
            StarterAddress = starterAddress;
        }

        public int StarterAddress { get; }
        public int Percent { get; set; }
        public bool UploadComplete { get; set; }
        public bool UploadError { get; set; }
        public string ParameterName { get; set; }
    }

    public class NetSearchEventArgs : EventArgs
    {
        public int Percent { get; set; }
        public bool SearchComplete { get; set; }
        public bool StarterFound { get; set; }
        public int Address { get; set; }
        public int ProductCode { get; set; }
        public int ModelIndex { get; set; }
    }

    public class RegisterEventArgs : EventArgs
    {
        public int Address { get; set; }
        public int StartRegister { get; set; }
        /// <summary>
        /// Null when ReadError is set, because a failed register read leaves no values.
        /// </summary>
        public int[] Values { get; set; }
        public bool ReadError { get; set; }
    }

    public class ReadTextEventArgs : EventArgs
    {
        public int Address { get; set; }
        public string Text { get; set; }
        public bool ReadError { get; set; }
    }

    public class CommsErrorEventArgs : EventArgs
    {
    }
}
