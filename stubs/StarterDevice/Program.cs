// Stand-in for the soft starters on the far end of the serial line: a console program that opens
// the device end of a socat pty pair and plays the starters at the addresses given, for one
// protocol. Every reply is computed from each starter's own state.
//
//   mono StarterDevice.exe <ap-binary|ap-ascii|modbus> <device path> <address>... [--revision N] [--params N]
//
// Lines on standard input: "mute <address>" makes that starter stop answering, "answer <address>"
// makes it answer again.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace StarterDevice
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var starters = new Dictionary<int, Starter>();
            int revision = 1, paramCount = 20;
            for (int i = 2; i < args.Length; i++)
            {
                if (args[i] == "--revision") revision = int.Parse(args[++i]);
                else if (args[i] == "--params") paramCount = int.Parse(args[++i]);
                else starters[int.Parse(args[i])] = null;
            }
            foreach (int address in new List<int>(starters.Keys))
                starters[address] = new Starter(address, revision, paramCount);

            var link = new SerialLink(args[1]);
            new Thread(() => ReadControl(starters)) { IsBackground = true }.Start();
            switch (args[0])
            {
                case "ap-binary": BinaryDevice.Serve(link, starters); break;
                case "ap-ascii": AsciiDevice.Serve(link, starters); break;
                case "modbus": ModbusDevice.Serve(link, starters); break;
                default: Console.Error.WriteLine("unknown protocol " + args[0]); return 2;
            }
            return 0;
        }

        private static void ReadControl(Dictionary<int, Starter> starters)
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] words = line.Split(' ');
                if (words.Length == 2 && starters.TryGetValue(int.Parse(words[1]), out Starter starter))
                    starter.Muted = words[0] == "mute";
            }
        }
    }

    /// <summary>
    /// The device end of the serial line: blocking byte reads and whole writes.
    /// </summary>
    public class SerialLink
    {
        // One stream each way: Mono's read-write FileStream writes bytes it has read back out.
        private readonly FileStream input;
        private readonly FileStream output;

        public SerialLink(string path)
        {
            input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1);
            output = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1);
        }

        public byte ReadByte()
        {
            int b = input.ReadByte();
            if (b < 0) throw new EndOfStreamException();
            return (byte)b;
        }

        public void Write(byte[] data)
        {
            output.Write(data, 0, data.Length);
            output.Flush();
        }
    }

    public enum MotorState { Stopped, Starting, Running, Stopping, Tripped }

    /// <summary>
    /// One simulated starter: what it is, what it is doing, and its parameter values.
    /// </summary>
    public class Starter
    {
        public const int ProductCode = 7;

        public Starter(int address, int paramRevision, int paramCount)
        {
            Address = address;
            Model = address % 4 + 1;
            ParamRevision = paramRevision;
            Parameters = new int[paramCount];
            for (int i = 0; i < paramCount; i++) Parameters[i] = 10 * (i + 1);
        }

        public int Address { get; }
        public int Model { get; }
        public int ProtocolVersion => 2;
        public int ParamRevision { get; }
        public int[] Parameters { get; }
        public volatile bool Muted;
        public MotorState State { get; private set; }
        public int TripCode { get; private set; }
        public bool SixWire { get; set; }

        // A running motor draws its full-load current, parameter 1, at a temperature that rises
        // with it.
        public int Current => State == MotorState.Running ? Parameters[0] : 0;
        public int Temperature => State == MotorState.Running ? 45 : 25;

        public void Start() { if (State != MotorState.Tripped) State = MotorState.Running; }
        public void Stop() { if (State != MotorState.Tripped) State = MotorState.Stopped; }
        public void Reset() { if (State == MotorState.Tripped) { State = MotorState.Stopped; TripCode = 0; } }
        public void Trip(int code) { State = MotorState.Tripped; TripCode = code; }
    }
}
