// Stand-in for the starters' Modbus RTU side: the frames and registers described at the top of
// src/ModbusProtocol/Modbus.Worker.cs, every reply computed from the addressed starter's state.
using System.Collections.Generic;

namespace StarterDevice
{
    public static class ModbusDevice
    {
        private const int CommandRegister = 1;
        private const int ParameterRegister = 100;
        // State goes on the wire as the host's StarterStatus, which lists Stopped (3) to Tripped in
        // MotorState's order.
        private const int StatusStopped = 3;
        // The trip command carries no code of its own, so a commanded trip records this one.
        private const int CommandTripCode = 20;

        public static void Serve(SerialLink link, Dictionary<int, Starter> starters)
        {
            var window = new List<byte>();
            while (true)
            {
                window.Add(link.ReadByte());
                if (window.Count < 8) continue;
                byte[] request = window.ToArray();
                // Every request is 8 bytes: on a bad CRC the frame start was missed, so slide on a byte.
                if (Crc(request, 6) != (request[6] | request[7] << 8))
                {
                    window.RemoveAt(0);
                    continue;
                }
                window.Clear();
                if (starters.TryGetValue(request[0], out Starter starter) && !starter.Muted)
                    link.Write(Reply(starter, request));
            }
        }

        private static byte[] Reply(Starter starter, byte[] request)
        {
            int register = request[2] << 8 | request[3];
            int data = request[4] << 8 | request[5];
            var reply = new List<byte> { request[0], request[1] };
            int error = 0;
            if (request[1] == 3)
            {
                reply.Add((byte)(2 * data));
                for (int r = register; r < register + data && error == 0; r++)
                {
                    int? value = Read(starter, r);
                    if (value == null) error = r >= ParameterRegister ? 7 : 3;
                    else reply.AddRange(new[] { (byte)(value >> 8), (byte)value });
                }
            }
            else if (request[1] == 6)
            {
                error = Write(starter, register, data);
                reply.AddRange(new[] { request[2], request[3], request[4], request[5] });
            }
            else error = 1;

            if (error != 0) reply = new List<byte> { request[0], (byte)(request[1] | 0x80), (byte)error };
            byte[] frame = new byte[reply.Count + 2];
            reply.CopyTo(frame);
            int crc = Crc(frame, reply.Count);
            frame[reply.Count] = (byte)crc;
            frame[reply.Count + 1] = (byte)(crc >> 8);
            return frame;
        }

        private static int? Read(Starter starter, int register)
        {
            switch (register)
            {
                case 2: return StatusStopped + (int)starter.State;
                case 3: return starter.TripCode;
                case 4: return starter.Current;
                case 5: return starter.Temperature;
                case 6: return Starter.ProductCode;
                case 7: return starter.Model;
                case 8: return starter.ParamRevision;
            }
            int index = register - ParameterRegister;
            if (index >= 0 && index < starter.Parameters.Length) return starter.Parameters[index];
            return null;
        }

        /// <summary>Returns the exception code, 0 when the write is taken.</summary>
        private static int Write(Starter starter, int register, int value)
        {
            if (register == CommandRegister)
            {
                switch (value)
                {
                    case 1: starter.Start(); break;
                    case 2: starter.Stop(); break;
                    case 3: starter.Reset(); break;
                    // This stand-in has no stop ramp, so a quick stop stops like any other.
                    case 4: starter.Stop(); break;
                    case 5: starter.Trip(CommandTripCode); break;
                    default: return 6;
                }
                return 0;
            }
            int index = register - ParameterRegister;
            if (index >= 0 && index < starter.Parameters.Length)
            {
                starter.Parameters[index] = value;
                return 0;
            }
            return register >= ParameterRegister ? 8 : 4;
        }

        private static int Crc(byte[] data, int length)
        {
            int crc = 0xFFFF;
            for (int i = 0; i < length; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1;
            }
            return crc;
        }
    }
}
