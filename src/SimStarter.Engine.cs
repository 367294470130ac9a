namespace WMComms;

public partial class SimStarter
{
    public StarterStatus State
    {
        get
        {
            return state;
        }
    }

    private void OnStarterStateChange(StarterStatus newState)
    {
        state = newState;
    }

    public void RunCommand(StarterCommand command)
    {
        switch (command)
        {
            case StarterCommand.Start:
                OnStartCommand();
                break;
            case StarterCommand.Stop:
                OnStopCommand();
                break;
            case StarterCommand.Reset:
                // Reset clears a trip, as a trip code of 0 does.
                starterEngine.ForceTrip(0);
                break;
            case StarterCommand.QuickStop:
                // A quick stop has no ramp: the motor is stopped at once.
                starterEngine.Stop(0);
                break;
            case StarterCommand.Trip:
                starterEngine.ForceTrip(SoftStarter.StarterEngine.CommandTripCode);
                break;
        }
    }
}
