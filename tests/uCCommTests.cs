/*
 * Drives uCComm against the simulated device: one test checks that Open fetches both firmware
 * versions and the brightness and that Close can repeat, the other that an unasked brightness
 * report updates lcdBrightness and raises only LcdBrightnessChanged.
 */
using System;
using System.Threading;
using daldeTia;
using Xunit;

namespace selsaDex.Tests
{
    public class uCCommTests
    {
        [Fact]
        public void OpenReadsVersionsAndBrightness()
        {
            using (Ucsim device = new Ucsim("45 12 90"))
            {
                uCComm uc = new uCComm();
                uc.Open(device.PortName);
                // The device's answers come in on the port's reader thread after Open returns,
                // hence the wait.
                Thread.Sleep(200);
                // ucsim parses the first two arguments as hex and the third as decimal, so "45 12
                // 90" reads back as 0x45, 0x12 and 90.
                Assert.Equal(new byte[] { 0x45, 0x12, 90 }, new[] { uc.ucFirmwareVersion, uc.uccvFirmwareVersion, uc.lcdBrightness });
                uc.Close();
                // After Close, a second Close and a late command do nothing.
                uc.Close();
                uc.sendCommand(uCComm.ucCommand.CMD_GET_UC_VERSION, 0);
            }
        }

        [Fact]
        public void BrightnessReportRaisesOnlyLcdBrightnessChanged()
        {
            using (Ucsim device = new Ucsim("45 12 90"))
            {
                uCComm uc = new uCComm();
                uc.Open(device.PortName);
                Thread.Sleep(200);
                ManualResetEvent changed = new ManualResetEvent(false);
                bool replied = false;
                // The handlers are attached after the opening replies have settled, so those
                // replies are not counted.
                uc.LcdBrightnessChanged += (sender, e) => changed.Set();
                uc.CommandReply += (sender, e) => replied = true;
                // ucsim sends this as an unasked frame with command 0xD0 and value 60.
                device.PressBrightnessKey(60);
                Assert.True(changed.WaitOne(5000));
                Assert.Equal(60, uc.lcdBrightness);
                Assert.False(replied);
                uc.Close();
            }
        }
    }
}
