// Stand-in for the framework's SerialPort, built into daldeTia off Windows only. Mono's SerialPort
// cannot open a pseudo-terminal and never raises DataReceived on Linux, so this one opens the port
// name as a device file (such as the path that stubs/ucsim prints) and raises DataReceived from a
// reader thread. Only the members that uCComm calls are here.
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace System.IO.Ports
{
    internal class SerialPort : IDisposable
    {
        private string portName;
        private FileStream reader;
        private FileStream writer;
        private Queue<byte> received = new Queue<byte>();

        public event SerialDataReceivedEventHandler DataReceived;

        public bool IsOpen { get; private set; }

        /// <summary>
        /// The line settings are those of the device file, so they are not applied here.
        /// </summary>
        public SerialPort(string portName, int baudRate, Parity parity, int dataBits, StopBits stopBits)
        {
            this.portName = portName;
        }

        public void Open()
        {
            reader = new FileStream(portName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1);
            writer = new FileStream(portName, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1);
            IsOpen = true;
            Thread readThread = new Thread(ReadPort);
            readThread.IsBackground = true;
            readThread.Start();
        }

        /// <summary>
        /// A read blocks until the device sends, so the reader thread may outlive Close; it raises
        /// no event after it.
        /// </summary>
        private void ReadPort()
        {
            byte[] buffer = new byte[256];
            try
            {
                int count;
                while (IsOpen && (count = reader.Read(buffer, 0, buffer.Length)) > 0)
                {
                    lock (received)
                    {
                        for (int i = 0; i < count; i++) received.Enqueue(buffer[i]);
                    }
                    // The event arguments cannot be built outside the framework; uCComm does not
                    // read them.
                    if (IsOpen && DataReceived != null) DataReceived(this, null);
                }
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
        }

        public int BytesToRead
        {
            get { lock (received) return received.Count; }
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            lock (received)
            {
                int n = 0;
                while (n < count && received.Count > 0) buffer[offset + n++] = received.Dequeue();
                return n;
            }
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            writer.Write(buffer, offset, count);
            writer.Flush();
        }

        public void Close()
        {
            IsOpen = false;
            writer.Dispose();
            reader.Dispose();
        }

        public void Dispose()
        {
            if (IsOpen) Close();
        }
    }
}
