/*
 * Talks to a microcontroller over a 9600-baud 8N1 serial port using framed packets. Each frame has
 * the header byte 0xF0, a length byte counting the command byte plus its data, the command and
 * data, and a checksum that is the 8-bit sum of the command and data bytes. sendCommand builds and
 * writes one frame under a lock. The port's DataReceived handler parses incoming bytes one at a
 * time through a four-state machine that persists across handler calls. A validated reply updates
 * the cached version or brightness properties, records in ucCurrCmd which ucCommand it answered,
 * and raises CommandReply, while an unsolicited brightness frame raises LcdBrightnessChanged.
 */
using System;
using System.IO.Ports;
using System.Timers;
using System.Threading;

namespace daldeTia
{
    public class uCComm
    {
        public const int minLcdBrightness = 0;
        public const int maxLcdBrightness = 255;

        /// <summary>
        /// Created by Open and released by Close; null whenever opened is false.
        /// </summary>
        SerialPort spFromuC;
        /// <summary>
        /// Gates sendCommand and Close; set only after the port, buffers, lock and receive handler
        /// are all in place.
        /// </summary>
        bool opened = false;

        const int spTimeoutValue = 1000;
        const int cmdTimeoutValue = 1000;
        int cmdSendRetryCount;
        const int cmdSendMaxRetry = 10;
        /// <summary>
        /// Receive parser states: waiting for the header, waiting for the length, collecting
        /// command and data bytes, then waiting for the checksum.
        /// </summary>
        private enum ucSM
        {
            SM_IDLE = 0,
            SM_LEN,
            SM_CMD_DATA,
            SM_CHECKSUM
        }
        /// <summary>
        /// Kept between DataReceived calls, so a frame split across several reads resumes in the
        /// state where the previous read stopped.
        /// </summary>
        ucSM spStateMach = ucSM.SM_IDLE;


        //command
        private const byte cmdHeader = 0xF0;
        public const byte cmdGetucVer = 0xC7;
        public const byte cmdGetLcdBrightness = 0xC0;
        public const byte cmdSetLcdBrightness = 0xC1;
        public const byte cmdGetucCvVer = 0xCA;
        public const byte cmdSetClearFlashUpdateFwFlag = 0xCD;   //update firmware for powercontroller
        //uc response cli command
        public const byte clicmdLcdBrightness = 0xD0;
        public const byte clicmdLcdState = 0xD1;
        public const byte clicmdFunctionKey = 0xD2;
        public const byte clicmdTouchState = 0xD3;

        /// <summary>
        /// Sized 256 so any length byte up to 255 fits; recvdata holds the command and data of the
        /// frame being parsed, and senddata the last frame written, which the brightness-set reply
        /// reads back.
        /// </summary>
        byte[] recvdata;
        byte[] senddata;
        byte recvdatalen = 0;
        byte recvdatacount = 0;
        byte senddatalen = 0;

        private object thisLock;

        public bool ucReady { get; private set; }
        public byte ucFirmwareVersion { get; private set; }
        public byte uccvFirmwareVersion { get; private set; }
        public byte lcdBrightness { get; private set; }

        /// <summary>
        /// Holds the ucCommand ordinal (0 to 3 in the shown code) of the last reply decoded, not
        /// the wire command byte; callers compare it with Convert.ToByte of the command they sent.
        /// </summary>
        public byte ucCurrCmd { get; private set; }
        public enum ucCommand
        {
            CMD_GET_UC_VERSION,
            CMD_GET_LCD_BRIGHTNESS,
            CMD_SET_LCD_BRIGHTNESS,
            CMD_GET_UCCV_VERSION,
            CMD_RECV_LCD_BRIGHTNESS,
            CMD_MAX
        }

        public event EventHandler CommandReply;
        public event EventHandler LcdBrightnessChanged;

        public void Open(String portname)
        {
            // Create a new SerialPort object with default settings.
            spFromuC = new SerialPort(portname, 9600, Parity.None, 8, StopBits.One);
            // Open the port for communications
            spFromuC.Open();
            if (spFromuC.IsOpen)
            {
                // The lock and both buffers exist only while the port is open, so they are created
                // here rather than in the constructor.
                thisLock = new object();
                recvdata = new byte[256];
                senddata = new byte[256];

                // Attach a method to be called when there
                // is data waiting in the port's buffer
                spFromuC.DataReceived += new SerialDataReceivedEventHandler(spFromuC_DataReceived);
                opened = true;

                // The three queries go out back to back; each sendCommand sleeps 100 ms under the
                // lock, so they are spaced at least that far apart, and their replies fill the
                // cached properties later on the serial event thread.
                sendCommand(ucCommand.CMD_GET_UC_VERSION, 0);
                sendCommand(ucCommand.CMD_GET_UCCV_VERSION, 0);
                sendCommand(ucCommand.CMD_GET_LCD_BRIGHTNESS, 0);
            }
            else
            {
                spFromuC.Dispose();
                spFromuC = null;
            }
        }

        public void Close()
        {
            // Close is a no-op if Open never succeeded or Close already ran, so a failed start or a
            // second call does nothing.
            if (opened)
            {
                opened = false;
                thisLock = null;
                if (spFromuC.IsOpen) spFromuC.Close();
                spFromuC.Dispose();
                spFromuC = null;
                recvdata = null;
                senddata = null;
                ucReady = false;
            }
        }

        public void sendCommand(ucCommand uccmd, int value)
        {
            if (!opened) return;
            lock (thisLock)
            {
                // Worked frame for setting brightness to 0x40: F0 02 C1 40, then checksum (0xC1 +
                // 0x40) mod 256 = 0x01. A firmware version query is F0 01 C7 C7.
                senddatalen = 0;
                senddata[senddatalen++] = cmdHeader;

                switch (uccmd)
                {
                    case ucCommand.CMD_GET_UC_VERSION:
                        senddata[senddatalen++] = 0x01;
                        senddata[senddatalen++] = cmdGetucVer;
                        break;
                    case ucCommand.CMD_GET_UCCV_VERSION:
                        senddata[senddatalen++] = 0x01;
                        senddata[senddatalen++] = cmdGetucCvVer;
                        break;
                    case ucCommand.CMD_GET_LCD_BRIGHTNESS:
                        senddata[senddatalen++] = 0x01;
                        senddata[senddatalen++] = cmdGetLcdBrightness;
                        break;
                    case ucCommand.CMD_SET_LCD_BRIGHTNESS:
                        senddata[senddatalen++] = 0x02;
                        senddata[senddatalen++] = cmdSetLcdBrightness;
                        senddata[senddatalen++] = (byte)value;
                        break;
                    // Any other ucCommand writes nothing and leaves the retry count untouched.
                    default:
                        return;
                }
                byte checksum = 0;
                // Starts at index 2 so the header and length bytes are left out of the sum; the
                // byte accumulator wraps modulo 256.
                for (byte i = 2; i < senddatalen; i++) checksum += senddata[i];
                senddata[senddatalen++] = checksum;
                spFromuC.Write(senddata, 0, senddatalen);
                // Sleeping while the lock is held keeps any other caller from writing the next
                // frame within 100 ms of this one.
                Thread.Sleep(100);
                cmdSendRetryCount = 0;
                
            }
        }

        private void spTimeout_Elapsed(object sender, ElapsedEventArgs e)
        {
            spStateMach = ucSM.SM_IDLE;
        }

        private void cmdTimeout_Elapsed(object sender, ElapsedEventArgs e)
        {
            if(cmdSendRetryCount++ > cmdSendMaxRetry) return;
            spFromuC.Write(senddata, 0, senddatalen);
            Thread.Sleep(100);
        }

        private void spFromuC_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            byte[] rdbyte = new byte[1];
            // Only the bytes already buffered are consumed; bytes that arrive later raise another
            // DataReceived call and continue from spStateMach.
            int rdlen = spFromuC.BytesToRead;
           
            for (int k = 0; k < rdlen; k++)
            {
                spFromuC.Read(rdbyte, 0, 1);

                switch (spStateMach)
                {
                    case ucSM.SM_IDLE:
                        if (rdbyte[0] == cmdHeader)
                        {
                            spStateMach = ucSM.SM_LEN;
                        }
                        break;
                    case ucSM.SM_LEN:
                        // A zero length is not accepted as a frame, so the parser goes back to
                        // looking for a header.
                        if (rdbyte[0] != 0)
                        {
                            recvdatalen = rdbyte[0];
                            recvdatacount = 0;
                            spStateMach = ucSM.SM_CMD_DATA;
                        }
                        else
                        {
                            spStateMach = ucSM.SM_IDLE;
                        }
                        break;
                    case ucSM.SM_CMD_DATA:
                        // recvdatacount stops at recvdatalen, at most 255, so writes stay inside
                        // the 256-byte buffer.
                        recvdata[recvdatacount++] = rdbyte[0];

                        if (recvdatacount == recvdatalen)
                        {
                            spStateMach = ucSM.SM_CHECKSUM;
                        }
                        break;
                    case ucSM.SM_CHECKSUM:
                        // Recomputes the sum over the command and data bytes; on a mismatch the
                        // frame is dropped without any event and the parser resets below.
                        byte checksum = 0;
                        for (byte i = 0; i < recvdatalen; i++)
                        {
                            checksum += recvdata[i];
                        }
                        if (checksum == rdbyte[0])
                        {
                            bool notifyEvent = true;
                            switch (recvdata[0])
                            {
                                case cmdGetucVer:
                                    ucFirmwareVersion = recvdata[1];
                                    ucCurrCmd = Convert.ToByte(ucCommand.CMD_GET_UC_VERSION);
                                    break;
                                case cmdGetucCvVer:
                                    uccvFirmwareVersion = recvdata[1];
                                    ucCurrCmd = Convert.ToByte(ucCommand.CMD_GET_UCCV_VERSION);
                                    break;
                                case cmdSetLcdBrightness:
                                    // The brightness is not read from the reply here but from the
                                    // data byte of the last frame sent, senddata[3].
                                    lcdBrightness = senddata[3];
                                    ucCurrCmd = Convert.ToByte(ucCommand.CMD_SET_LCD_BRIGHTNESS);
                                    break;
                                case cmdGetLcdBrightness:
                                    lcdBrightness = recvdata[1];
                                    ucCurrCmd = Convert.ToByte(ucCommand.CMD_GET_LCD_BRIGHTNESS);
                                    break;
                                default:
                                    notifyEvent = false;
                                    break;
                            }
                            // CommandReply handlers run synchronously on the serial port's event
                            // thread, so parsing of further bytes waits until they return.
                            if (notifyEvent)
                            {
                                if(CommandReply!= null)
                                {
                                    CommandReply(this, EventArgs.Empty);
                                }
                            }

                            // Checked separately from the reply switch: 0xD0 frames arrive from
                            // the controller on its own and update lcdBrightness, while the other
                            // cli codes pass the checksum but are ignored.
                            switch (recvdata[0])
                            {
                                case clicmdLcdBrightness:
                                    lcdBrightness = recvdata[1];
                                    if (LcdBrightnessChanged != null)
                                    {
                                        LcdBrightnessChanged(this, EventArgs.Empty);
                                    }
                                    break;
                                default:
                                    break;
                            }
                        }
                        // Reached for good and bad checksums alike, so every completed frame
                        // returns the parser to idle.
                        spStateMach = ucSM.SM_IDLE;
                        break;
                }

            }
        }
    }
}
