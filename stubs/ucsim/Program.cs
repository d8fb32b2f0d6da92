// Stand-in for the display microcontroller, which these machines lack. It serves uCComm's frames on
// a pseudo-terminal: start it with the two firmware version bytes in hex and the starting
// brightness (mono ucsim.exe 23 11 100), give the path it prints as the service's port name, and
// type a brightness 0..255 on its standard input to press the panel's brightness key.
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading;

namespace ucsim
{
    static class Program
    {
        [DllImport("libc")] static extern int posix_openpt(int flags);
        [DllImport("libc")] static extern int grantpt(int fd);
        [DllImport("libc")] static extern int unlockpt(int fd);
        [DllImport("libc")] static extern IntPtr ptsname(int fd);
        [DllImport("libc")] static extern int open(string path, int flags);
        [DllImport("libc")] static extern int tcgetattr(int fd, byte[] termios);
        [DllImport("libc")] static extern void cfmakeraw(byte[] termios);
        [DllImport("libc")] static extern int tcsetattr(int fd, int action, byte[] termios);
        [DllImport("libc")] static extern IntPtr read(int fd, byte[] buf, IntPtr count);
        [DllImport("libc")] static extern IntPtr write(int fd, byte[] buf, IntPtr count);

        const int O_RDWR = 2;
        const int O_NOCTTY = 0x100;
        const int TCSANOW = 0;

        const byte cmdHeader = 0xF0;
        const byte cmdGetucVer = 0xC7;
        const byte cmdGetLcdBrightness = 0xC0;
        const byte cmdSetLcdBrightness = 0xC1;
        const byte cmdGetucCvVer = 0xCA;
        const byte clicmdLcdBrightness = 0xD0;

        static int master;
        static byte ucFirmwareVersion;
        static byte uccvFirmwareVersion;
        static byte lcdBrightness;
        static readonly object writeLock = new object();

        static void Main(string[] args)
        {
            ucFirmwareVersion = byte.Parse(args[0], NumberStyles.HexNumber);
            uccvFirmwareVersion = byte.Parse(args[1], NumberStyles.HexNumber);
            lcdBrightness = byte.Parse(args[2]);

            master = posix_openpt(O_RDWR | O_NOCTTY);
            if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0)
                throw new InvalidOperationException("no pseudo-terminal");
            string slavePath = Marshal.PtrToStringAnsi(ptsname(master));
            // The slave stays open here, so the master reads block, rather than fail, while the
            // service has the port closed. Raw mode passes every byte through unchanged.
            int slave = open(slavePath, O_RDWR | O_NOCTTY);
            byte[] termios = new byte[256];
            tcgetattr(slave, termios);
            cfmakeraw(termios);
            tcsetattr(slave, TCSANOW, termios);
            Console.WriteLine(slavePath);
            Console.Out.Flush();

            Thread keyThread = new Thread(ReadBrightnessKey);
            keyThread.IsBackground = true;
            keyThread.Start();
            ServeFrames();
        }

        /// <summary>
        /// Each line holding 0..255 is a press of the brightness key, reported unasked.
        /// </summary>
        static void ReadBrightnessKey()
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                byte value;
                if (!byte.TryParse(line.Trim(), out value)) continue;
                lcdBrightness = value;
                SendFrame(clicmdLcdBrightness, value);
            }
        }

        /// <summary>
        /// Parses header, length, command plus data and checksum, and answers each frame whose sum
        /// matches. count is -2 while hunting for a header and -1 while waiting for the length.
        /// </summary>
        static void ServeFrames()
        {
            byte[] rdbyte = new byte[1];
            byte[] frame = new byte[256];
            int len = 0;
            int count = -2;
            while ((long)read(master, rdbyte, (IntPtr)1) == 1)
            {
                byte b = rdbyte[0];
                if (count == -2)
                {
                    if (b == cmdHeader) count = -1;
                }
                else if (count == -1)
                {
                    len = b;
                    count = len == 0 ? -2 : 0;
                }
                else if (count < len)
                {
                    frame[count++] = b;
                }
                else
                {
                    byte checksum = 0;
                    for (int i = 0; i < len; i++) checksum += frame[i];
                    if (checksum == b) Answer(frame, len);
                    count = -2;
                }
            }
        }

        static void Answer(byte[] frame, int len)
        {
            switch (frame[0])
            {
                case cmdGetucVer:
                    SendFrame(cmdGetucVer, ucFirmwareVersion);
                    break;
                case cmdGetucCvVer:
                    SendFrame(cmdGetucCvVer, uccvFirmwareVersion);
                    break;
                case cmdGetLcdBrightness:
                    SendFrame(cmdGetLcdBrightness, lcdBrightness);
                    break;
                case cmdSetLcdBrightness:
                    if (len < 2) break;
                    lcdBrightness = frame[1];
                    // The set reply carries no value.
                    Write(new byte[] { cmdHeader, 0x01, cmdSetLcdBrightness, cmdSetLcdBrightness });
                    break;
            }
        }

        static void SendFrame(byte command, byte value)
        {
            Write(new byte[] { cmdHeader, 0x02, command, value, (byte)(command + value) });
        }

        static void Write(byte[] data)
        {
            lock (writeLock) write(master, data, (IntPtr)data.Length);
        }
    }
}
