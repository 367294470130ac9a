// Stand-in for the starters' AP ASCII side: answers the frames laid out at the top of
// src/ZenleDorAsciiProtocol/ZenleDorASCII.Worker.cs from each starter's state.
using System.Collections.Generic;
using System.Text;

namespace StarterDevice
{
    public static class AsciiDevice
    {
        private const byte STX = 2, ETX = 3, ACK = 6, ERR = 7, NAK = 21;
        // The trip code a forced (test) trip reports.
        private const int ForcedTripCode = 99;

        public static void Serve(SerialLink link, Dictionary<int, Starter> starters)
        {
            Starter selected = null;
            // What the selected starter waits for after P10/P12: "read", "write" (the index) or
            // "value"; null for a request code.
            string pending = null;
            int index = 0;

            while (true)
            {
                var frame = new List<byte>();
                byte b;
                while (link.ReadByte() != STX) { }
                frame.Add(STX);
                while ((b = link.ReadByte()) != ETX) frame.Add(b);
                if (frame.Count < 3) continue;

                string text = Encoding.ASCII.GetString(frame.ToArray(), 1, frame.Count - 3);
                string lrc = Encoding.ASCII.GetString(frame.ToArray(), frame.Count - 2, 2);
                bool answering = selected != null && !selected.Muted;
                if (lrc != Lrc(frame.GetRange(0, frame.Count - 2)))
                {
                    if (answering) link.Write(new[] { NAK });
                    continue;
                }

                if (text.Length == 3 && text[0] == 'A')
                {
                    starters.TryGetValue(int.Parse(text.Substring(1)), out selected);
                    pending = null;
                    if (selected != null && !selected.Muted) link.Write(new[] { ACK });
                    continue;
                }
                if (!answering) continue;

                Starter s = selected;
                byte[] reply;
                if (pending == "read" || pending == "write")
                {
                    index = int.Parse(text);
                    bool inRange = index < s.Parameters.Length;
                    if (pending == "read") reply = inRange ? Frame(s.Parameters[index].ToString("D5")) : new[] { ERR };
                    else reply = new[] { inRange ? ACK : ERR };
                    pending = pending == "write" && inRange ? "value" : null;
                }
                else if (pending == "value")
                {
                    s.Parameters[index] = int.Parse(text);
                    pending = null;
                    reply = new[] { ACK };
                }
                else
                {
                    reply = new[] { ACK };
                    switch (text)
                    {
                        case "B10": s.Start(); break;
                        case "B12": s.Stop(); break;
                        case "B14": s.Reset(); break;
                        case "B16": s.Stop(); break;
                        case "B18": s.Trip(ForcedTripCode); break;
                        case "C16": reply = Frame(s.ProtocolVersion.ToString("D2") + s.ParamRevision.ToString("D3")); break;
                        case "C18": reply = Frame(s.TripCode.ToString("D3")); break;
                        case "C20": reply = Frame(Starter.ProductCode.ToString("D2") + s.Model.ToString("D2")); break;
                        // StarterStatus numbers: Stopped 3 ... Tripped 7, in MotorState order.
                        case "C22": reply = Frame(((int)s.State + 3).ToString("D2")); break;
                        case "D10": reply = Frame(s.Current.ToString("D4")); break;
                        case "D12": reply = Frame(s.Temperature.ToString("D3")); break;
                        case "P10": pending = "read"; break;
                        case "P12": pending = "write"; break;
                        default: reply = new[] { ERR }; break;
                    }
                }
                link.Write(reply);
            }
        }

        // STX, the digits, their LRC, ETX.
        private static byte[] Frame(string digits)
        {
            var bytes = new List<byte> { STX };
            bytes.AddRange(Encoding.ASCII.GetBytes(digits));
            bytes.AddRange(Encoding.ASCII.GetBytes(Lrc(bytes)));
            bytes.Add(ETX);
            return bytes.ToArray();
        }

        private static string Lrc(List<byte> bytes)
        {
            int sum = 0;
            foreach (byte b in bytes) sum += b;
            return ((256 - (sum & 0xFF)) & 0xFF).ToString("X2");
        }
    }
}
