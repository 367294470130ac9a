/*
 * Holds the fixed three-character code strings that name each command, request and parameter
 * transfer sent to a starter in the ASCII protocol. Every code is a static field, so one shared
 * copy serves all callers and no instance is needed to read any of them.
 */
using System.Collections.Generic;

namespace WMComms.ZenleDorAsciiProtocol
{
    public class AsciiCommand
    {
        #region Constructor

        public AsciiCommand()
        {
        }
        #endregion

        #region Command definitions

        // List of ASCII commands that can be sent to a starter
        public static string Start = "B10";
        public static string Stop = "B12";
        public static string Reset = "B14";
        public static string QuickStop = "B16";
        public static string ForceTrip = "B18";

        public static string RequestProtocolVersion = "C16";
        public static string RequestTripCode = "C18";
        public static string RequestProdType = "C20";
        public static string RequestState = "C22";
        public static string RequestCurrent = "D10";
        public static string RequestTemp = "D12";

        public static string ReadParameters = "P10";
        public static string WriteParameters = "P12";

        #endregion
    }
}
