using WMComms;
using Xunit;

namespace WMComms.Tests
{
    public class CommsManagerTests
    {
        [Fact]
        public void OffersTheThreeProtocolsAndBuildsEach()
        {
            var comms = new CommsManager();
            string[] names = comms.GetProtocols();
            Assert.Equal(new[] { "AP Binary", "AP ASCII", "Modbus" }, names);
            foreach (string name in names)
            {
                Assert.True(comms.SetProtocol(name));
                // Each protocol's own state is built by Initialise: these calls use it.
                comms.RemoveNetStarter(20);
                Assert.False(comms.IsStarterOnline(20));
            }
            comms.Shutdown();
        }
    }
}
