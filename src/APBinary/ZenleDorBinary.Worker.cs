namespace WMComms.APBinary
{
  using System;

  internal partial class ZenleDorBinary
  {
    public void SendCommand(StarterCommand command, int Address) { throw new NotImplementedException(); }
    private void ConnectToStarter(ConnectRequest request) { throw new NotImplementedException(); }
    private void SendStarterCommand(CommandRequest request) { throw new NotImplementedException(); }
    private void WriteParameterSet(WMDatabase.ParameterSet paramSet) { throw new NotImplementedException(); }
    private void ReadParameterSet(WMDatabase.ParameterSet paramSet) { throw new NotImplementedException(); }
    private void SearchForStarter() { throw new NotImplementedException(); }
    private void WriteSingleParameter(int value, int index, string name) { throw new NotImplementedException(); }
    private void ReadSingleParameter(int index, string name) { throw new NotImplementedException(); }
    private void ReadRegisters(ReadRegisterRequest request) { throw new NotImplementedException(); }
    private void ReadText(ReadTextRequest request) { throw new NotImplementedException(); }
    private void ReadLiveData(NetStarter starter) { throw new NotImplementedException(); }
  }
}
