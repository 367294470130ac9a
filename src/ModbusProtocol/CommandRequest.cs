/*
 * Carries one command for a starter device. The command number and the address are fixed by the
 * constructor and are read-only. The low-speed, emergency-start and quick-stop flags start false
 * and may be set afterwards.
 */
namespace WMComms.ModbusProtocol {
    class CommandRequest {

        public CommandRequest(int command, int address)
        {
            quickStop = false;
            lowSpeed = false;
            emergencyStart = false;

            cmndNum = command;
            addr = address;
        }

        private int cmndNum;
        private int addr;
        private bool lowSpeed;
        private bool emergencyStart;
        private bool quickStop;
        
        /// <summary>
        /// Command Number
        /// </summary>
        public int Command {
            get { return cmndNum; }
        }

        /// <summary>
        /// Starter Device Address
        /// </summary>
        public int Address {
            get { return addr; }
        }


        /// <summary>
        /// These three flags are the only state a caller can change after construction.
        /// </summary>
        public bool LowSpeed { get { return lowSpeed; } set { lowSpeed = value; } }
        public bool EmergencyStart { get {return emergencyStart;} set{emergencyStart = value;} }
        public bool QuickStop { get {return quickStop;} set{quickStop = value;} }

    }
}
