using System;
using System.Diagnostics;
using System.IO;

namespace selsaDex.Tests
{
    /// <summary>
    /// Runs stubs/ucsim, the display microcontroller's stand-in, on a pseudo-terminal of its own.
    /// </summary>
    internal class Ucsim : IDisposable
    {
        private Process process;

        public string PortName { get; private set; }

        public Ucsim(string arguments)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ucsim.exe");
            ProcessStartInfo startInfo = new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments);
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardInput = true;
            startInfo.RedirectStandardOutput = true;
            process = Process.Start(startInfo);
            PortName = process.StandardOutput.ReadLine();
        }

        /// <summary>
        /// Presses the panel's brightness key, which the device reports unasked.
        /// </summary>
        public void PressBrightnessKey(int value)
        {
            process.StandardInput.WriteLine(value);
            process.StandardInput.Flush();
        }

        public void Dispose()
        {
            process.Kill();
            process.Dispose();
        }
    }
}
