/*
 * Runs a Windows service that bridges local TCP clients to the serial microcontroller through
 * uCComm. OnStart opens the serial port and listens on the loopback address at port 50000, where
 * an accept thread starts one background handler thread per client. Each handler reads text
 * commands of the form name=? or name=value, forwards them with sendCommand, and waits on the
 * auto-reset ucEvent, which the CommandReply handler signals from the serial thread. An osdnotify
 * request waits on ucOsdEvent instead, signalled when the controller reports a brightness change.
 * Also defines a timestamped file logger and a wrapper over native I/O calls that keep a checked
 * brightness byte.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using daldeTia;
using System.Security.Principal;

namespace selsaDex
{
    /// <summary>
    /// Appends timestamped UTF-16 lines. With no path set, the log goes under the current directory
    /// as year\month\date.txt, for the day of each write.
    /// </summary>
    internal class Logger
    {
        private string logPath;
        private int logSize;

        public string FilePath { get; set; }
        public string FileName { get; set; }
        public string LogPath { get; set; }

        public Logger()
        {
        }

        public Logger(string logPath)
        {
            LogPath = logPath;
        }

        /// <summary>
        /// A call with only a string binds to the other overload, so braces in a plain message are
        /// not treated as format items.
        /// </summary>
        public void LogEvent(string format, params object[] arg)
        {
            LogEvent(string.Format(format, arg));
        }

        public void LogEvent(string message)
        {
            string path = LogPath;
            if (string.IsNullOrEmpty(path))
            {
                // Example: a write at 2:00 on a day in March goes to
                // <cwd>\<year>\03\<year>-03-<day>.txt.
                path = string.Format("{0}\\{1:yyyy}\\{1:MM}\\{1:yyyy-MM-dd}.txt",
                    Directory.GetCurrentDirectory(), DateTime.Now);
            }

            // FileInfo.Directory is the parent folder of path; creating it covers the per-year and
            // per-month folders the first time a date is logged.
            var fi = new FileInfo(path);
            if (!fi.Directory.Exists)
            {
                fi.Directory.Create();
            }

            var log = string.Format("{0:yyyy/MM/dd HH:mm:ss} {1}", DateTime.Now, message) + Environment.NewLine;

            // Each call opens, appends to and closes the file, so lines are written as they are
            // logged rather than buffered.
            System.IO.File.AppendAllText(path, log, Encoding.Unicode);
        }

        public void SetLogPath(string logPath)
        {
            Console.Write("Logger : SetLogPath");
            this.logPath = logPath;
        }

        public void SetLogSize(int logSize)
        {
            Console.Write("Logger : SetLogSize");
            this.logSize = logSize;
        }
    }

    /// <summary>
    /// Pairs a client socket with the thread serving it; the handler clears both fields once the
    /// connection is closed.
    /// </summary>
    internal class TcpConnection
    {
        public TcpClient tcpClient;
        public Thread tcpClientThread;
    }

    public class Service1 : ServiceBase
    {
        private const int defaultPortNumber = 50000;
        private EventLog errorEventLog = new EventLog();
        private const string defaultErrorEventLogSource = "seltaDorServiceLogSource"; //default error event log source
        private const string defaultErrorEventLog = "seltaDorServiceLog"; //default error event log
        private const string defaultComPortName = "COM3";
        private const long defaultUcInoLen = 4096;      // default applicaion binary lengeth from uc

        private const string defaultUcEventName = "mxucEvent";        // default event name for uc response
        private const string defaultUcUpdateEventName = "mxucUpdateEvent";        // default event name for uc response
        private const string defaultUcOsdEventName = "mxucOsdAppEvent";        // default event name for uc response
        private const string defaultUcSetLedEventName = "mxucSetLedEvent";        // default event name for uc response
        private const string defaultUcGetKeyEventName = "mxucGetKeyEvent";

        public uCComm ucController;  // uc  

        private Thread tcpThread;
        private Thread ucThread;

        //for tcp socket 
        TcpListener tcpListener;
        /// <summary>
        /// Shared by the accept thread and every client handler; each add and each remove locks on
        /// the list itself.
        /// </summary>
        LinkedList<TcpConnection> tcpConnections;
        int portNumber = defaultPortNumber;
        bool tcpThreadQuit;

        /// <summary>
        /// Named, auto-reset events: other processes can open them by name, and each Set releases a
        /// single waiter.
        /// </summary>
        public EventWaitHandle ucEvent;
        public EventWaitHandle ucOsdEvent;

        private volatile bool threadShouldStop;

        Process myProcess = null;
        byte[] ucValue;

        /// <summary>
        /// Set by the brightness-changed handler on the serial thread and cleared by whichever
        /// osdnotify handler reports the change.
        /// </summary>
        public bool lcdBrChanged;
        private byte currBrightnessValue;
        private byte cmosBrightnessValue;   // brightness value from cmos

        private ProcessStartInfo startInfo;

        private System.ComponentModel.IContainer components = null;

        public Service1()
        {
            InitializeComponent();

            // The source is created only when absent; after this, entries written through
            // errorEventLog go to that log under that source.
            if (!EventLog.SourceExists(defaultErrorEventLogSource))
                EventLog.CreateEventSource(defaultErrorEventLogSource, defaultErrorEventLog);
            errorEventLog.Source = defaultErrorEventLogSource;
            errorEventLog.Log = defaultErrorEventLog;

            ucValue = new byte[defaultUcInoLen];
            ucController = new uCComm();
            tcpConnections = new LinkedList<TcpConnection>();

            // setup uccomm interface event
            ucController.LcdBrightnessChanged += new EventHandler(ucController_LcdBrightnessChanged);
            ucController.CommandReply += new EventHandler(ucController_CommandReply);
            
           
            // Both events start unsignalled, so waiters block until a reply or a brightness change
            // arrives.
            ucEvent = new EventWaitHandle(false, EventResetMode.AutoReset, defaultUcEventName);
            ucOsdEvent = new EventWaitHandle(false, EventResetMode.AutoReset, defaultUcOsdEventName);
            ucThread = new Thread(restartOsdForm);
        }

        private void restartOsdForm()
        {
        }

        public void StartService(string[] args)
        {
            OnStart(args);
        }

        public void StopService()
        {
            OnStop();
        }


        /// <summary>
        /// Serves one client until it disconnects, stays silent too long or an exception occurs,
        /// then removes itself from tcpConnections and closes the socket; each loop pass handles
        /// one message.
        /// </summary>
        private void TcpClientHandler(object arg)
        {
            TcpConnection tcpConn = (TcpConnection)arg;

            // Kept across passes, but every query path assigns it before sending, so a value from
            // an earlier pass is not sent.
            uCComm.ucCommand command = uCComm.ucCommand.CMD_MAX;
            while (true)
            {
                try
                {
                    // Reading the Message from the Client
                    String receiveMsg = ReceiveMsg(tcpConn.tcpClient);
                    // add for detect tcp client disconnect
                    if(receiveMsg == string.Empty)
                    {
                        try
                        {
                            Process[] processCollection = Process.GetProcessesByName("mxPPCOSD");
                            if (processCollection.Length != 0)
                            {
                                for (int k = 0; k < processCollection.Length; k++)
                                {
                                    processCollection[k].Kill();
                                }
                            }
                        }
                        catch { }
                    }

                    // Maps the empty message to disconnect so the check below ends the loop.
                    if (receiveMsg == "") receiveMsg = "disconnect";
                    // Split on '=': lcdbrightness=? gives two parts, a bare word gives one, and
                    // extra '=' signs give more parts, of which only the first two are used.
                    String[] splitCommand = receiveMsg.Split('=');
                    String respondMsg = "unsupported";
                    if (splitCommand.Length == 1)
                    {
                        // disconnect tcp, check if tcpClient connected
                        if (splitCommand[0].ToLower() == "disconnect")
                        {
                            break;
                        }
                        else if (splitCommand[0].ToLower() == "osdnotify")
                        {
                            // wait notfiy by uc CV, until the client sends or drops, so that a
                            // dropped client's thread does not take a change meant for a live one
                            while (!ucOsdEvent.WaitOne(500) && !tcpConn.tcpClient.Client.Poll(0, SelectMode.SelectRead)) { }

                            // If the wait ended because the client sent data rather than because
                            // of a change, nothing is sent and that data is read on the next pass.
                            if (lcdBrChanged)
                            {
                                respondMsg = String.Format("lcdbr={0}", ucController.lcdBrightness);
                                SendMsg(respondMsg, tcpConn.tcpClient);
                                lcdBrChanged = false;
                            }
                        }

                    }
                    else if (splitCommand.Length >= 2)
                    {
                        bool processOk = true;
                        if (splitCommand[1] == "?")
                        {
                            switch (splitCommand[0].ToLower())
                            {
                                case "lcdbrightness":
                                    command = uCComm.ucCommand.CMD_GET_LCD_BRIGHTNESS;
                                    break;
                                case "fwcvversion":
                                    command = uCComm.ucCommand.CMD_GET_UCCV_VERSION;
                                    break;
                                case "fwversion":
                                    command = uCComm.ucCommand.CMD_GET_UC_VERSION;
                                    break;
                                default:
                                    SendMsg(respondMsg, tcpConn.tcpClient);
                                    processOk = false;
                                    break;
                            }
                            // An unknown query has already been answered with unsupported, so no
                            // command goes to the controller.
                            if (!processOk) continue;
                            // Notify CC
                            ucController.sendCommand(command, 0);

                            // Waits up to 3 s; ucEvent is auto-reset and shared, so a reply to
                            // another client's command can also release this wait, and ucCurrCmd
                            // is compared next for that reason.
                            if (!ucEvent.WaitOne(3000)) respondMsg = "timeout";
                            else
                            {
                                // If the last reply answered a different command, respondMsg stays
                                // unsupported.
                                if (ucController.ucCurrCmd == Convert.ToByte(command))
                                {
                                    switch (command)
                                    {
                                        case uCComm.ucCommand.CMD_GET_UC_VERSION:
                                            // The version byte holds the major number in its high
                                            // nibble and the minor in its low nibble: 0x12 gives
                                            // V1.2, and 0xA3 gives V10.3.
                                            respondMsg = String.Format("V{0}.{1}",
                                                (ucController.ucFirmwareVersion >> 4),
                                                (ucController.ucFirmwareVersion & 0x0F));
                                            break;
                                        case uCComm.ucCommand.CMD_GET_UCCV_VERSION:
                                            respondMsg = String.Format("V{0}.{1}",
                                                (ucController.uccvFirmwareVersion >> 4),
                                                (ucController.uccvFirmwareVersion & 0x0F));
                                            break;
                                        case uCComm.ucCommand.CMD_GET_LCD_BRIGHTNESS:
                                            respondMsg = String.Format("{0}",
                                                (ucController.lcdBrightness));
                                            break;
                                    }
                                }
                            }

                            // Sending the respond message
                            SendMsg(respondMsg, tcpConn.tcpClient);
                        }
                        else
                        {
                            switch (splitCommand[0].ToLower())
                            {
                                case "lcdbrightness":
                                    try
                                    {
                                        // Convert.ToByte throws for text that is not a number from
                                        // 0 to 255, such as 300 or abc, which yields ERROR with no
                                        // wait.
                                        int brValue = Convert.ToByte(splitCommand[1]);
                                        ucController.sendCommand(uCComm.ucCommand.CMD_SET_LCD_BRIGHTNESS, brValue);
                                        respondMsg = String.Format("set lcdbrightness = {0}", brValue);
                                    }
                                    catch
                                    {
                                        respondMsg = "ERROR";
                                        processOk = false;
                                    }
                                    break;
                            }
                            // Waits up to 10 s for the set reply; a name other than lcdbrightness
                            // sends nothing yet still waits here, then answers unsupported or
                            // timeout.
                            if (processOk)
                            {
                                if (!ucEvent.WaitOne(10000)) respondMsg = "timeout";
                            }
                            SendMsg(respondMsg, tcpConn.tcpClient);
                        }
                    }
                }
                catch
                {
                    //----------> abnormal exit...kill seltaDor
                    try
                    {
                        // Any exception thrown during a pass ends the handler after this cleanup.
                        Process[] processCollection = Process.GetProcessesByName("mxPPCOSD");
                        if (processCollection.Length != 0)
                        {
                            for (int k = 0; k < processCollection.Length; k++)
                            {
                                processCollection[k].Kill();
                            }
                        }
                    }
                    catch { }
                    break;
                }
            }
            // The list is also changed by the accept thread, under the same lock.
            lock (tcpConnections) tcpConnections.Remove(tcpConn);
            // Closing happens after the list no longer refers to the connection, so the accept
            // side never sees a closed entry in the list.
            tcpConn.tcpClient.Close();
            tcpConn.tcpClient = null;
            tcpConn.tcpClientThread = null;
        }

        private void TcpServerService()
        {
            // tcpThreadQuit is checked only between accepts, because AcceptTcpClient blocks until
            // a client connects.
            while (!tcpThreadQuit)
            {
                TcpConnection newTcpConn = new TcpConnection();
                newTcpConn.tcpClient = tcpListener.AcceptTcpClient();
                try
                {
                    if (newTcpConn.tcpClient.Connected == true)
                    {
                        Thread newTcpClientThread = new Thread(TcpClientHandler);
                        newTcpConn.tcpClientThread = newTcpClientThread;
                        // Added to the list before the thread starts, so the handler's final
                        // Remove finds it.
                        lock (tcpConnections) tcpConnections.AddLast(newTcpConn);
                        // Background threads do not keep the process alive once the service's
                        // foreground threads finish.
                        newTcpClientThread.IsBackground = true;
                        newTcpClientThread.Start(newTcpConn);
                    }
                }
                catch (Exception e)
                {
                }
            }
        }

        /*******SendMsg******/
        /*Call by thread*/
        //  Sending Message through the instance
        public void SendMsg(String msg, TcpClient tmpTcpClient)
        {
            try
            {
                NetworkStream networkStream = tmpTcpClient.GetStream();
                if (networkStream.CanWrite)
                {
                    // Encoding.Default is the system's ANSI code page, which ReceiveMsg also uses
                    // to decode; write errors are swallowed, so a dead client does not throw out
                    // of here.
                    Byte[] sendbytes = Encoding.Default.GetBytes(msg);
                    networkStream.Write(sendbytes, 0, sendbytes.Length);

                }
            }
            catch (Exception e)
            {

            }
        }

        /*******ReceiveMsg******/
        /*Call by thread*/
        //********Receiving Message through the client
        public String ReceiveMsg(TcpClient tmpTcpClient)
        {
            String receiveMsg = String.Empty;
            Byte[] receiveBytes = new Byte[tmpTcpClient.ReceiveBufferSize];
            int numberOfBytesRead = 0;
            NetworkStream ns = tmpTcpClient.GetStream();
            if (ns.CanRead)
            {
                // Each pass overwrites receiveMsg, so when data keeps arriving the returned text
                // is that of the final read only.
                do
                {
                    // The blocking Read runs on its own thread so the caller can stop waiting
                    // after one second; a read error leaves receiveMsg unchanged.
                    Thread thread = new Thread(delegate(object obj){
                         try
                         {
                             numberOfBytesRead = ns.Read(receiveBytes, 0, tmpTcpClient.ReceiveBufferSize);
                             receiveMsg = Encoding.Default.GetString(receiveBytes, 0, numberOfBytesRead);
                             
                         }
                         catch { }
                     });

		     thread.Start();
		     // After one second without data the method returns an empty string, which the caller
		     // treats as disconnect.
		     if (!thread.Join(TimeSpan.FromMilliseconds(1000)))     // timeout
		     {
			     return String.Empty;
		     }
            } while (ns.DataAvailable);
            }
            else
            {
            }
            // A peer that has closed gives a read of 0 bytes and so an empty string, the same
            // result as the timeout.
            return receiveMsg;
        }

        private void ucController_CommandReply(object sender, EventArgs e)
        {
            daldeTia.uCComm.ucCommand command = (daldeTia.uCComm.ucCommand)ucController.ucCurrCmd;
            // The four reply ordinals 0 to 3 are all at or below CMD_GET_UCCV_VERSION, so each
            // decoded reply signals ucEvent once.
            if (command > daldeTia.uCComm.ucCommand.CMD_GET_UCCV_VERSION) return;
            ucEvent.Set();
        }

        private void ucController_LcdBrightnessChanged(object sender, EventArgs e)
        {
            currBrightnessValue = ucController.lcdBrightness;
            lcdBrChanged = true;
            // lcdBrChanged is set before the event, so a released osdnotify handler sees the new
            // state.
            ucOsdEvent.Set();
        }

        protected override void OnStart(string[] args)
        {
            // The helper process gets up to 60 s to exit before it is killed; any failure in this
            // step is swallowed, so the serial and TCP setup below still runs.
            int timeout = 60000;
            //-----restart process
            using (Process exeProcess = new Process())
            {
                try
                {
                    exeProcess.StartInfo = startInfo;
                    exeProcess.Start();

                    if (!exeProcess.WaitForExit(timeout))
                    {
                        exeProcess.Kill();
                    }
                    exeProcess.Close();
                }
                catch{}
                
                finally
                {
                    
                }
            }
            try
            {
                // Open uc interface
                if (args.Length >= 3)
                {
                    ucController.Open(args[2]);
                }
                else
                {
                    ucController.Open(defaultComPortName);
                }

                //  Starting the tcpListener
                threadShouldStop = false;
                // Binding to loopback accepts clients on this machine only.
                IPAddress localAddr = IPAddress.Loopback;
                IPEndPoint endPoint = new IPEndPoint(localAddr, portNumber);
                tcpListener = new TcpListener(endPoint);
                tcpListener.Start();

                // Starting the tcp thread
                tcpThreadQuit = false;
                tcpThread = new Thread(TcpServerService);
                tcpThread.IsBackground = true;
                tcpThread.Start();

            }
            catch (Exception ex)
            {
                // A failure from Open or from the listener is logged to the service's event log,
                // and OnStart still returns normally.
                errorEventLog.WriteEntry(ex.ToString());
            }
        }

        
    private static void exeps_ErrorDataReceived(object sender, DataReceivedEventArgs e)
    {

    }

    private static void exeps_OutputDataReceived(Object sendingProcess, DataReceivedEventArgs outLine)
    {
    }
    
        protected override void OnStop()
        {
            lcdBrChanged = false;
            if (myProcess != null)
            {
                myProcess.Kill();
            }
            try
            {
                // Errors while closing the serial port are logged rather than thrown out of
                // OnStop.
                ucController.Close();
            }
            catch (Exception e)
            {
                errorEventLog.WriteEntry(e.ToString());
            }
            cmosBrightnessValue = currBrightnessValue;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.ServiceName = "Service1";
        }
    }

    /// <summary>
    /// Wraps native MxGeneralIo.dll calls that read and write single bytes at I/O addresses; Open
    /// must run before the brightness methods do anything.
    /// </summary>
    class MxGeneralIo
    {
        public const int IO_TYPE_SUPERIO = 0;
        public const int IO_TYPE_IOBASE = 1;   

        [System.Runtime.InteropServices.DllImport("MxGeneralIo.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        public static extern bool MxGeneralIoOpen();

        [System.Runtime.InteropServices.DllImport("MxGeneralIo.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        public static extern void MxGeneralIoClose();

        [System.Runtime.InteropServices.DllImport("MxGeneralIo.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        public static extern bool MxGetGeneralIoVal(int nIoType, UInt16 wIoAddress, IntPtr pdwPortVal, byte bSize);
        [System.Runtime.InteropServices.DllImport("MxGeneralIo.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        public static extern bool MxSetGeneralIoVal(int nIoType, UInt16 wIoAddress, UInt32 dwPortValue, byte bSize);

        private bool m_Init = false;

        public bool Open()
        {
            // A second Open before Close returns false without calling the native open again.
            if (m_Init) return false;

            MxGeneralIoOpen();
            m_Init = true;
            return true;
        }

        public void Close()
        {
            if (m_Init)
            {
                MxGeneralIoClose();
                m_Init = false;
            }
        }

        /// <summary>Read CMOS data</summary>
        /// <returns>return Brightness value.</returns>
        public byte GetBrightnessValFromCmos()
        {
            // Returns 0 when not opened, a value distinct from the fallback of 100 below.
            if (!m_Init) return 0;

            IntPtr pdwPortVal = IntPtr.Zero;
            byte[] blHspdwDataBuff = new byte[1] { 0 };
            byte[] blLspdwDataBuff = new byte[1] { 0 };

            // get MSB brightness value from CMOS
            MxSetGeneralIoVal(IO_TYPE_IOBASE, 0x72, 0x7E, 1);
            // One unmanaged byte receives the native read; it is copied out and freed before the
            // next read.
            pdwPortVal = System.Runtime.InteropServices.Marshal.AllocHGlobal(blHspdwDataBuff.Length);
            MxGetGeneralIoVal(IO_TYPE_IOBASE, 0x73, pdwPortVal, 1);
            System.Runtime.InteropServices.Marshal.Copy(pdwPortVal, blHspdwDataBuff, 0, blHspdwDataBuff.Length);
            System.Runtime.InteropServices.Marshal.FreeHGlobal(pdwPortVal);

            // get LSB brightness value from CMOS
            MxSetGeneralIoVal(IO_TYPE_IOBASE, 0x72, 0x7F, 1);
            pdwPortVal = System.Runtime.InteropServices.Marshal.AllocHGlobal(blLspdwDataBuff.Length);
            MxGetGeneralIoVal(IO_TYPE_IOBASE, 0x73, pdwPortVal, 1);
            System.Runtime.InteropServices.Marshal.Copy(pdwPortVal, blLspdwDataBuff, 0, blLspdwDataBuff.Length);
            System.Runtime.InteropServices.Marshal.FreeHGlobal(pdwPortVal);

            // The byte read after selecting 0x7E is valid only when the byte read after selecting
            // 0x7F is its complement: storing 0x40 leaves 0xBF, and 0x40 + 0xBF = 0xFF. On a
            // mismatch the pair is rewritten for 100 and 100 is returned.
            if ((blHspdwDataBuff[0] + blLspdwDataBuff[0]) == 0xFF) return blHspdwDataBuff[0];
            else
            {
                SetBrightnessValToCmos(100);
                return 100;
            }
        }

        public void SetBrightnessValToCmos(Byte blInputValue)
        {
            if (!m_Init) return;

            // Writes the value and then its bitwise complement, the pair the read side checks: 100
            // is stored with (byte)~100 = 155, and 100 + 155 = 255.
            MxSetGeneralIoVal(IO_TYPE_IOBASE, 0x72, 0x7E, 1);
            MxSetGeneralIoVal(IO_TYPE_IOBASE, 0x73, blInputValue, 1);

            MxSetGeneralIoVal(IO_TYPE_IOBASE, 0x72, 0x7F, 1);
            MxSetGeneralIoVal(IO_TYPE_IOBASE, 0x73, (byte)~blInputValue, 1);
        }
    }
}
