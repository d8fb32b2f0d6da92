using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

// ReceiveMsg gives a client 1 s for each command, so the tests run one at a time to keep that
// window clear of other tests' work.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace selsaDex.Tests
{
    /// <summary>
    /// One service for all these tests, started as Program starts it with -c: its listener keeps
    /// port 50000 and its named events are shared within the process.
    /// </summary>
    public class ServiceFixture : IDisposable
    {
        internal Ucsim Device = new Ucsim("23 11 100");
        internal Service1 Service = new Service1();

        public ServiceFixture()
        {
            Service.StartService(new[] { "-c", "-", Device.PortName });
        }

        public void Dispose()
        {
            Service.StopService();
            Device.Dispose();
        }
    }

    [CollectionDefinition("service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture> { }

    [Collection("service")]
    public class ServiceTests
    {
        private ServiceFixture fixture;

        public ServiceTests(ServiceFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>
        /// Sends each command as soon as the last reply is in, as ReceiveMsg gives up after 1 s,
        /// then disconnects.
        /// </summary>
        private static List<string> Ask(params string[] commands)
        {
            List<string> replies = new List<string>();
            using (TcpClient client = new TcpClient("127.0.0.1", 50000))
            {
                NetworkStream stream = client.GetStream();
                stream.ReadTimeout = 15000;
                byte[] buffer = new byte[256];
                foreach (string command in commands)
                {
                    byte[] bytes = Encoding.Default.GetBytes(command);
                    stream.Write(bytes, 0, bytes.Length);
                    replies.Add(Encoding.Default.GetString(buffer, 0, stream.Read(buffer, 0, buffer.Length)));
                }
                stream.Write(Encoding.Default.GetBytes("disconnect"), 0, "disconnect".Length);
            }
            return replies;
        }

        [Fact]
        public void FirmwareVersionsAreReadFromTheDevice()
        {
            Assert.Equal(new[] { "V2.3", "V1.1" }, Ask("fwversion=?", "fwcvversion=?"));
        }

        [Fact]
        public void BrightnessSetReachesTheDevice()
        {
            Assert.Equal(new[] { "set lcdbrightness = 200", "200" }, Ask("lcdbrightness=200", "lcdbrightness=?"));
        }

        [Fact]
        public void BadBrightnessIsRefusedAndNotSent()
        {
            List<string> replies = Ask("lcdbrightness=?", "lcdbrightness=300", "lcdbrightness=?");
            Assert.Equal("ERROR", replies[1]);
            Assert.Equal(replies[0], replies[2]);
        }

        [Fact]
        public void UnknownQueryIsUnsupported()
        {
            Assert.Equal(new[] { "unsupported" }, Ask("foo=?"));
        }

        [Fact]
        public void OsdNotifyGetsTheFirstChangeAfterAClientDropped()
        {
            new TcpClient("127.0.0.1", 50000).Close();
            // One more drops while it waits on osdnotify.
            using (TcpClient waiter = new TcpClient("127.0.0.1", 50000))
            {
                waiter.GetStream().Write(Encoding.Default.GetBytes("osdnotify"), 0, "osdnotify".Length);
                Thread.Sleep(300);
            }
            Thread.Sleep(1000);
            using (TcpClient client = new TcpClient("127.0.0.1", 50000))
            {
                NetworkStream stream = client.GetStream();
                stream.ReadTimeout = 5000;
                stream.Write(Encoding.Default.GetBytes("osdnotify"), 0, "osdnotify".Length);
                Thread.Sleep(500);
                fixture.Device.PressBrightnessKey(150);
                byte[] buffer = new byte[256];
                Assert.Equal("lcdbr=150", Encoding.Default.GetString(buffer, 0, stream.Read(buffer, 0, buffer.Length)));
                stream.Write(Encoding.Default.GetBytes("disconnect"), 0, "disconnect".Length);
            }
        }
    }
}
