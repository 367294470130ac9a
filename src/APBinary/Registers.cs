namespace WMComms.APBinary
{
    public static class Registers
    {
        //These are the definitions of the register numbers in the User defined register area which we
        //need to poll

        public static int VERSION_INFO = 0;
        public static int DEVICE_DETAILS = 1;

        public static int CHANGED_PARAM_NUM = 2;
        public static int CHANGED_PARAM_VALUE = 3;
        public static int STATUS = 4;
        public static int CURRENT = 5;
        public static int CURRENT_PERC_FLC = 6;
        public static int TEMPERATURE = 7;
        public static int POWER = 8;
        public static int POWER_FACTOR = 9;
        public static int VOLTAGE = 10;
        public static int PHASE_1_CURRENT = 11;
        public static int PHASE_2_CURRENT = 12;
        public static int PHASE_3_CURRENT = 13;
        public static int PHASE_1_VOLTAGE = 14;
        public static int PHASE_2_VOLTAGE = 15;
        public static int PHASE_3_VOLTAGE = 16;

        /// <summary>
        /// This is the last index in the user-defined area, so the registers run from 0 to 17.
        /// </summary>
        public static int PARAMETERS_REVISION = 17;
    }
}
