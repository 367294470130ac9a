/*
 * Carries one ASCII command code and the address of the starter it goes to; SerialRequest wraps it
 * as a SendCommand request. The code and address are fixed by the constructor, while the three
 * option flags start false and change only when a caller sets them afterwards.
 */
namespace WMComms.ZenleDorAsciiProtocol
{
    class CommandRequest
    {
        string cmndStr;
        int addr;
        bool lowSpeed;
        bool emergencyStart;
        bool quickStop;

        public CommandRequest(string commandString, int address)
        {
            this.quickStop = false;
            this.lowSpeed = false;
            this.emergencyStart = false;
            this.cmndStr = commandString;
            this.addr = address;
        }

        /// <summary>
        /// There is no setter, so the code cannot change once the request is built.
        /// </summary>
        public string CommandString
        {
            get { return (this.cmndStr); }
        }

        public int Address
        {
            get { return (this.addr); }
        }

        public bool LowSpeed
        {
            get { return (this.lowSpeed); }
            set { this.lowSpeed = value; }
        }

        public bool EmergencyStart
        {
            get { return (this.emergencyStart); }
            set { this.emergencyStart = value; }
        }

        public bool QuickStop
        {
            get { return (this.quickStop); }
            set { this.quickStop = value; }
        }
    }
}
