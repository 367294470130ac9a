using System;

namespace WMComms.ZenleDorAsciiProtocol
{
    internal partial class ZenleDorASCII
    {
        public virtual bool SetNetworkParity(ParitySetting setting) { throw new NotImplementedException(); }
        public virtual void SendCommand(StarterCommand command, int Address) { throw new NotImplementedException(); }
        private void ConnectToStarter(ConnectRequest request) { throw new NotImplementedException(); }
        private void SendStarterCommand(CommandRequest request) { throw new NotImplementedException(); }
        private void WriteParameters(WMDatabase.ParameterSet paramSet, int address) { throw new NotImplementedException(); }
        private void ReadParameters(WMDatabase.ParameterSet paramSet, int address) { throw new NotImplementedException(); }
        private void SearchNetwork() { throw new NotImplementedException(); }
        private void WriteSingleParameter(int value, int index, int address, string name) { throw new NotImplementedException(); }
        private void ReadLiveData(NetStarter starter, bool groupPoll) { throw new NotImplementedException(); }
    }
}
