using System;

namespace WMComms;

public partial class SimStarter
{
    public StarterStatus State => throw new NotImplementedException();
    private void OnStarterStateChange(StarterStatus newState) { throw new NotImplementedException(); }
    public void RunCommand(StarterCommand command) { throw new NotImplementedException(); }
}
