using System;
using WMComms;

namespace SoftStarter
{
    public class StarterEngine
    {
        public StarterEngine(int address) { }
        public event Action<StarterStatus> StarterStateChangeEvent;
        public event Action<int> StarterCurrentChangeEvent;
        public int TripCode => throw new NotImplementedException();
        public void Start(int rampTimeMs, int fla, int currentLimit, int lockedRotorTime) { throw new NotImplementedException(); }
        public void Stop(int rampTimeMs) { throw new NotImplementedException(); }
        public void ForceTrip(int tripCode) { throw new NotImplementedException(); }
    }
}
