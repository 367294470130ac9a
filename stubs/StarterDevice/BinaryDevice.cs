// Stand-in for the AP Binary side of the starters: it plays the one starter at address 20 and
// follows the frame layout written at the top of src/APBinary/ZenleDorBinary.Worker.cs.
using System;
using System.Collections.Generic;
using System.Text;

namespace StarterDevice
{
    public static class BinaryDevice
    {
        private const int Address = 20;
        private const int RegisterCount = 18;
        // The supply the starter is fed from, and what a running motor's power factor comes to.
        private const int MainsVoltage = 400;
        private const int RunningPowerFactor = 85;
        // The trip a "trip" command over the serial line causes.
        private const int CommandTripCode = 1;
        // Texts are held as single bytes, so the host's encoding decides what it reads.
        private static readonly Encoding TextEncoding = Encoding.GetEncoding("iso-8859-1");

        // The parameter last written, for the CHANGED_PARAM registers.
        private static int changedNumber, changedValue;

        public static void Serve(SerialLink link, Dictionary<int, Starter> starters)
        {
            starters.TryGetValue(Address, out Starter starter);
            while (true)
            {
                byte code = link.ReadByte();
                int length = RequestLength(code);
                if (length == 0)
                {
                    if (starter != null && !starter.Muted) link.Write(Error(1));
                    continue;
                }
                var frame = new byte[length];
                frame[0] = code;
                for (int i = 1; i < length; i++) frame[i] = link.ReadByte();

                // A starter that is muted, or not there, hears the frame but never answers.
                if (starter == null || starter.Muted) continue;
                link.Write(Lrc(frame, length - 1) != frame[length - 1] ? Error(2) : Answer(starter, frame));
            }
        }

        private static int RequestLength(byte code)
        {
            switch (code)
            {
                case 1: return 5;
                case 2: return 4;
                case 3: return 5;
                case 4: return 6;
                case 5: return 9;
                default: return 0;
            }
        }

        private static byte[] Answer(Starter starter, byte[] frame)
        {
            switch (frame[0])
            {
                case 1: return ReadRegisters(starter, Word(frame, 1), frame[3]);
                case 2: return Command(starter, frame);
                case 3: return ReadParameter(starter, Word(frame, 1), frame[3] == 1);
                case 4: return WriteParameter(starter, frame);
                default: return ReadText(starter, Word(frame, 1), frame[3], Word(frame, 4), Word(frame, 6));
            }
        }

        private static byte[] ReadRegisters(Starter starter, int start, int count)
        {
            if (start + count > RegisterCount) return Error(3);
            var reply = new byte[2 * count + 2];
            reply[0] = 1;
            for (int i = 0; i < count; i++) PutWord(reply, 1 + 2 * i, Register(starter, start + i));
            return WithLrc(reply);
        }

        private static int Register(Starter starter, int number)
        {
            switch (number)
            {
                case 0: return starter.ProtocolVersion;
                case 1: return Starter.ProductCode << 8 | starter.Model;
                case 2: return changedNumber;
                case 3: return changedValue;
                case 4: return (int)starter.State << 8 | starter.TripCode;
                case 5: return starter.Current;
                case 6: return starter.Parameters[0] == 0 ? 0 : starter.Current * 100 / starter.Parameters[0];
                case 7: return starter.Temperature;
                // kW from the three phases
                case 8: return (int)(Math.Sqrt(3) * MainsVoltage * starter.Current * PowerFactor(starter) / 100 / 1000);
                case 9: return PowerFactor(starter);
                case 10: return MainsVoltage;
                case 11: case 12: case 13: return starter.Current;
                case 14: case 15: case 16: return MainsVoltage;
                default: return starter.ParamRevision;
            }
        }

        private static int PowerFactor(Starter starter) => starter.Current == 0 ? 0 : RunningPowerFactor;

        private static byte[] Command(Starter starter, byte[] frame)
        {
            // Quick stop, low speed and emergency start flags change nothing this starter does.
            switch (frame[1])
            {
                case 1: starter.Start(); break;
                case 2: starter.Stop(); break;
                case 3: starter.Reset(); break;
                case 4: starter.Trip(CommandTripCode); break;
                default: return Error(1);
            }
            return frame;
        }

        private static byte[] ReadParameter(Starter starter, int number, bool checkLimits)
        {
            if (number >= starter.Parameters.Length) return Error(4);
            int value = starter.Parameters[number];
            // The full-load current, parameter 0, must lie within the starter's rating.
            if (checkLimits && number == 0 && value > RatedCurrent(starter)) return Error(5);
            var reply = new byte[6];
            reply[0] = 3;
            PutWord(reply, 1, number);
            PutWord(reply, 3, value);
            return WithLrc(reply);
        }

        private static int RatedCurrent(Starter starter) => starter.Model * 100;

        private static byte[] WriteParameter(Starter starter, byte[] frame)
        {
            int number = Word(frame, 1);
            if (number >= starter.Parameters.Length) return Error(4);
            starter.Parameters[number] = Word(frame, 3);
            changedNumber = number;
            changedValue = starter.Parameters[number];
            return frame;
        }

        private static byte[] ReadText(Starter starter, int primary, int supplementary, int start, int secondary)
        {
            string text = Text(starter, primary, secondary + supplementary);
            if (text == null || start > text.Length) return Error(7);
            byte[] bytes = TextEncoding.GetBytes(text.Substring(start));
            var reply = new byte[bytes.Length + 3];
            reply[0] = 29;
            reply[1] = (byte)bytes.Length;
            bytes.CopyTo(reply, 2);
            return WithLrc(reply);
        }

        /// <summary>
        /// The texts the starter holds, all in area 1; null for an address that holds none.
        /// </summary>
        private static string Text(Starter starter, int area, int index)
        {
            if (area != 1) return null;
            switch (index)
            {
                case 0: return "Soft starter model " + starter.Model;
                case 1: return starter.State.ToString();
                case 2: return starter.TripCode == 0 ? "No trip" : "Trip " + starter.TripCode;
                case 3: return starter.Temperature + " \u00b0C";
                default: return null;
            }
        }

        private static byte[] Error(int code) => WithLrc(new byte[] { 7, (byte)code, 0 });

        private static int Word(byte[] frame, int at) => frame[at] << 8 | frame[at + 1];

        private static void PutWord(byte[] frame, int at, int value)
        {
            frame[at] = (byte)(value >> 8);
            frame[at + 1] = (byte)value;
        }

        /// <summary>Fills the last byte with the LRC of the others.</summary>
        private static byte[] WithLrc(byte[] frame)
        {
            frame[frame.Length - 1] = Lrc(frame, frame.Length - 1);
            return frame;
        }

        // The 2's complement of the byte sum, as the host's CalcBinaryLRC.
        private static byte Lrc(byte[] data, int count)
        {
            int sum = 0;
            for (int i = 0; i < count; i++) sum += data[i];
            return (byte)(256 - (sum & 0xFF));
        }
    }
}
