using System;
using System.Collections.Generic;

namespace StarterDevice
{
    public static class BinaryDevice
    {
        public static void Serve(SerialLink link, Dictionary<int, Starter> starters) { throw new NotImplementedException(); }
    }
}
