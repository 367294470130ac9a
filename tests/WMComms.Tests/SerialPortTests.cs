/*
 * Tests the serial layer directly and through CommsManager. A ManagedComPort is opened on a
 * pseudo-terminal link and passes bytes both ways with the device end. A read with nothing waiting
 * must fail and fire the bound timeout callback once. Going online on a port with no link must
 * yield one Error event that names the port, and the port list must match the registry's serial
 * map.
 */
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using WMComms;
using Xunit;

namespace WMComms.Tests
{
    public class SerialPortTests
    {
        [Fact]
        public unsafe void PortWritesReadsTimesOutAndCloses()
        {
            using var link = new SerialLink();
            var port = new ManagedComPort();
            int timeouts = 0;
            // The counter is bumped with Interlocked and read inside Pump's loop, so a callback
            // raised on another thread is still counted.
            port.BindPortTimeoutDelegate(() => Interlocked.Increment(ref timeouts));
            Assert.True(port.OpenPort(link.PortName, 9600, 0, 0));
            Assert.True(port.IsPortOpen());

            var device = new StarterDevice.SerialLink(link.DevicePath);
            byte[] sent = { 2, 66, 49, 48, 3 };
            fixed (byte* p = sent) Assert.True(port.Write(p, sent.Length));
            // Reads one byte from the device end for each byte sent, so the order of the bytes is
            // checked as well as their values.
            Assert.Equal(sent, sent.Select(b => device.ReadByte()).ToArray());

            device.Write(new byte[] { 7, 8, 9 });
            var read = new byte[3];
            fixed (byte* p = read) Assert.True(port.Read(p, 3));
            Assert.Equal(new byte[] { 7, 8, 9 }, read);
            Assert.Equal(0, timeouts);

            var watch = System.Diagnostics.Stopwatch.StartNew();
            // Nothing is queued now, so the read must wait out its timeout and return false; the
            // range bounds that wait.
            fixed (byte* p = read) Assert.False(port.Read(p, 3));
            Assert.InRange(watch.ElapsedMilliseconds, 200, 2000);
            Assert.True(Pump.Until(() => timeouts == 1, 2000));

            Assert.True(port.ClosePort());
            Assert.False(port.IsPortOpen());
        }

        [Fact]
        public void GoingOnlineWithAMissingPortReportsItByName()
        {
            using var host = new Host();
            host.Comms.SetComPort("COM99");
            host.Comms.SetProtocol("AP ASCII");
            host.Comms.SetMode(CommsMode.Online);
            NetworkStatusEventArgs status = Assert.Single(host.Network);
            Assert.Equal(CommsMode.Error, status.Mode);
            // Host maps log_com_port_message to "Cannot open [comx]", and the expected text shows
            // [comx] replaced by the port name, COM99.
            Assert.Equal("Cannot open COM99", status.ErrorMessage);
        }

        [Fact]
        public void ComPortsComeFromTheSerialCommRegistryKey()
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey("HARDWARE\\DEVICEMAP\\SERIALCOMM"))
            {
                // Existing values are cleared so the list holds only the two seeded names; the
                // result is sorted because the order GetComPorts returns is not relied on.
                foreach (string name in key.GetValueNames()) key.DeleteValue(name);
                key.SetValue("\\Device\\Serial0", "COM1");
                key.SetValue("\\Device\\Serial1", "COM3");
            }
            Assert.Equal(new[] { "COM1", "COM3" }, new CommsManager().GetComPorts().OrderBy(n => n));
        }
    }
}
