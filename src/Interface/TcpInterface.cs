/*
 * Talks to a printer over one TCP connection and finds printers on the local networks. OpenPort
 * connects to _portName on _TcpPort, sets keep-alive values and starts a 5 ms
 * System.Threading.Timer. On each tick, ReadTick drains the stream one byte at a time into
 * _ReadData until the expected count or a carriage return completes a reply, then passes the reply
 * to DoDataReceived. Send, SendWithReceive and Receive set the expected count, byte index, timeout
 * flag and tick counter on the caller's thread, and the timer thread reads and clears them. Writes
 * go out in 1000-byte chunks. GetPrintersOnInterface pings every host address of each active
 * adapter and picks printers out of the ARP table by MAC prefix.
 */
using System;
using System.Collections.Generic;
using System.Text;

using System.Net.Sockets;
using System.Threading;
using System.Runtime.InteropServices;
using VELSATO.Files;
using VELSATO.Network;

using System.Diagnostics;

namespace VELSATO.Interface
{
    public class TcpInterface : BasicInterface
    {
        /// <summary>
        /// One discovered printer; both strings are taken from an upper-cased "arp -a" line.
        /// </summary>
        public class PrinterInfo
        {
            public string IP;
            public string MAC;
        }
        /// <summary>
        /// Selects what GetPrintersOnInterface returns: an array of IP strings, an array of MAC
        /// strings or a PrinterInfo array.
        /// </summary>
        public enum PrinterInfoType
        {
            StringIPArray = 0,
            StringMACArray,
            PrinterInfoArray
        }

        private TcpClient _Client;
        private NetworkStream _NetStream;

        /// <summary>
        /// True only after the connection, keep-alive and timer setup have all succeeded. ClosePort
        /// clears it first, and ReadTick and the send methods check it.
        /// </summary>
        private bool _IsOpen;

        /// <summary>
        /// Created by OpenPort and disposed by ClosePort or on a timeout; the next Send,
        /// SendWithReceive or Receive creates it again when it is null.
        /// </summary>
        protected System.Threading.Timer timerReadIntervall;

        public int TcpPort
        {
            get
            {
                return _TcpPort;
            }
            set
            {
                _TcpPort = value;
            }
        }

        protected int _TcpPort = 50020;


        /// <summary>
        /// Number of 5 ms ticks spent waiting for the current reply; -1 stops the count.
        /// </summary>
        private int _TimeoutCount;


        public TcpInterface() { InitializeData(); }                                 //constructor
        public TcpInterface(object MyParent) { InitializeData(); Parent = MyParent; }


        private void InitializeData()
        {
            _IsOpen = false;
            // Host name or address that OpenPort passes to TcpClient; set it and TcpPort before
            // opening.
            _portName = "192.168.0.1";
        }

        ~TcpInterface() // destructor
        {
            Dispose(false);
        }

        /// <summary>
        /// ClosePort runs after the base dispose and sleeps for 750 ms in total; only Dispose runs
        /// it, a finalizer leaves the client and stream to their own finalizers.
        /// </summary>
        protected override void Dispose(bool fDisposing)
        {
            base.Dispose(fDisposing);
            if (fDisposing)
                ClosePort();
        }

        #region KeepAlive

        /// <summary>
        /// Builds the 12-byte option block for IOControlCode.KeepAliveValues: three 4-byte unsigned
        /// values at offsets 0, 4 and 8, in BitConverter's byte order, laid out like the native
        /// structure above. The times are in milliseconds.
        /// </summary>
        public static void SetTcpKeepAlive(Socket socket, uint keepaliveTime, uint keepaliveInterval)
        {
            /* the native structure (lengths in bytes)
            struct tcp_keepalive {
                u_long  onOff;
                u_long  keepaliveTime;
                u_long  keepaliveInterval;
            };
            */

            // marshal the equivalent of the native structure into a byte array
            uint dummy = 0;
            byte[] inOptionValues = new byte[Marshal.SizeOf(dummy) * 3];
            BitConverter.GetBytes(keepaliveTime).CopyTo(inOptionValues, 0);
            BitConverter.GetBytes(keepaliveTime).CopyTo(inOptionValues, Marshal.SizeOf(dummy));
            BitConverter.GetBytes(keepaliveInterval).CopyTo(inOptionValues, Marshal.SizeOf(dummy) * 2);

            // write SIO_VALS to Socket IOControl
            socket.IOControl(IOControlCode.KeepAliveValues, inOptionValues, null);
        }

        #endregion

        #region Open/Close port



        /// <summary>
        /// Returns 0 when connected and -2 on any failure; before a failure returns, it runs
        /// ClosePort, which blocks for about 750 ms. The TcpClient constructor resolves the host
        /// and connects synchronously, so this call blocks until the connection is made or refused.
        /// </summary>
        public override int OpenPort()
        {
            DoLogging("TcpCommunication::OpenPort() Start");
            try
            {
                if (_Client != null)
                {
                    _Client = null;
                }
                if (_NetStream != null)
                { 

                    _NetStream = null;
                }

                _Client = new TcpClient(_portName, _TcpPort);
                _NetStream = _Client.GetStream();

                {
                    Socket s = _Client.Client;
                    uint keepaliveTime = 300 * 1000; // in milliseconds (5 minutes = 300*1000)
                    uint keepaliveInterval = 900 * 1000;// in milliseconds (15 minutes = 900*1000)
                    SetTcpKeepAlive(s, keepaliveTime, keepaliveInterval);
                }

                _TimeoutCount = 0;
                // The first tick comes after 5 ms, then one every 5 ms. The timer starts before
                // _IsOpen is set, and ReadTick returns at once until it is.
                timerReadIntervall = new System.Threading.Timer(new TimerCallback(ReadCallbackFunc), null, 5, 5);
                _IsOpen = true;

                _mBytesReceivedUntilNow = 0;
            }
            catch (Exception e)
            {
                DoLogging("TcpCommunication::OpenPort() - Exception: " + e.Message);
                ClosePort();
                return -2;
            }
            DoLogging("TcpCommunication::OpenPort() End");
            return 0;
        }

        /// <summary>
        /// _IsOpen is cleared before anything is closed, so a running ReadTick leaves its read
        /// loop; disposing the timer does not wait for a tick already in progress. The client and
        /// stream are then closed with 250 ms pauses in between. Both fields end up null, so a
        /// second call finds nothing left to close.
        /// </summary>
        public override void ClosePort()
        {
            DoLogging("TcpCommunication::ClosePort() Start");
            _IsOpen = false;

            if (timerReadIntervall != null)
            {
                timerReadIntervall.Dispose();
                timerReadIntervall = null;
            }

            System.Threading.Thread.Sleep(250);

            if (_Client != null)
            {
                _Client.Close();
            }
            _Client = null;

            System.Threading.Thread.Sleep(250);

            if (_NetStream != null)
            {
                _NetStream.Close();
                _NetStream.Dispose();
            }
            _NetStream = null;

            System.Threading.Thread.Sleep(250);
            DoLogging("TcpCommunication::ClosePort() End");
        }
        #endregion

        #region Send/Receive

        /// <summary>
        /// Returns 0 once every byte is written. It returns -1 when the connection is not open or
        /// the send throws, and -2 when SendDataPacket fails and closes the port. The reply arrives
        /// later through DoDataReceived from ReadTick. The expected count and counters are reset
        /// before writing, so the first reply byte is matched against the new request. Setting
        /// _TimeoutCount back to 0 also restarts a count that Send may have frozen at -1.
        /// </summary>
        public override int SendWithReceive(byte[] bDataToSend, int iBytesToSend, int iBytesToRecv)
        {

            int iRet = -1;

            if (_IsOpen == true && _NetStream != null)
            {
                _mBytesToReceive = iBytesToRecv;
                _mBytesReceivedUntilNow = 0;
                mTimeout = false;
                _TimeoutCount = 0;
                if (timerReadIntervall == null)
                    timerReadIntervall = new System.Threading.Timer(new TimerCallback(ReadCallbackFunc), null, 5, 5);

                // Only the first iBytesToSend bytes are copied, so a larger caller array is sent
                // in part. A shorter array makes BlockCopy throw before the try block.
                byte[] SendBuffer = new byte[iBytesToSend];
                Buffer.BlockCopy(bDataToSend, 0, SendBuffer, 0, iBytesToSend);


                try
                {
                    iRet = SendDataPacket(ref SendBuffer, iBytesToSend);
                }
                catch (Exception e)
                {
                    DoLogging("SEND Recv ended with an exception!");
                    DoLogging("SEND Recv of " + iBytesToSend.ToString() + " Bytes Started!");
                    DoLogging("SEND Recv Hex: " + StringUtils.ConvertDataToHexString(bDataToSend, iBytesToSend));
                    DoLogging("SEND Recv Asc: " + StringUtils.ConvertDataToString(bDataToSend, iBytesToSend, true));
                    DoLogging("ExceptionMsg: " + e.Message);
                    DoLogging("---------------------------------------------------------");
                    iRet = -1;
                }

                if (iRet == iBytesToSend)
                    iRet = 0;
            }
            return iRet;
        }

        /// <summary>
        /// Identical to the three-argument overload; the wait is bounded by the base Timeout
        /// counted in ReadTick.
        /// </summary>
        public override int SendWithReceive(byte[] bDataToSend, int iBytesToSend, int iBytesToRecv, int iTimeout)
        {
            int iRet = -1;

            if (_IsOpen == true && _NetStream != null)
            {
                _mBytesToReceive = iBytesToRecv;
                _mBytesReceivedUntilNow = 0;
                mTimeout = false;
                _TimeoutCount = 0;
                if (timerReadIntervall == null) timerReadIntervall = new System.Threading.Timer(new TimerCallback(ReadCallbackFunc), null, 5, 5);

                byte[] SendBuffer = new byte[iBytesToSend];
                Buffer.BlockCopy(bDataToSend, 0, SendBuffer, 0, iBytesToSend);


                try
                {
                    iRet = SendDataPacket(ref SendBuffer, iBytesToSend);
                }
                catch (Exception e)
                {
                    DoLogging("SEND Recv ended with an exception!");
                    DoLogging("SEND Recv of " + iBytesToSend.ToString() + " Bytes Started!");
                    DoLogging("SEND Recv Hex: " + StringUtils.ConvertDataToHexString(bDataToSend, iBytesToSend));
                    DoLogging("SEND Recv Asc: " + StringUtils.ConvertDataToString(bDataToSend, iBytesToSend, true));
                    DoLogging("ExceptionMsg: " + e.Message);
                    DoLogging("---------------------------------------------------------");
                    iRet = -1;
                }

                if (iRet == iBytesToSend)
                    iRet = 0;
            }
            return iRet;
        }

        /// <summary>
        /// Send-only. _TimeoutCount = -1 stops the tick counter, and _mBytesToReceive = 0 means no reply
        /// is waited for.
        /// </summary>
        public override int Send(byte[] bDataToSend, int iBytesToSend)
        {
            int iRet = -1;

            _mBytesToReceive = 0;
            _mBytesReceivedUntilNow = 0;
            mTimeout = false;
            _TimeoutCount = -1;
            // The timer is created even when the connection is closed; ReadTick then returns at
            // once because _IsOpen is false.
            if (timerReadIntervall == null) timerReadIntervall = new System.Threading.Timer(new TimerCallback(ReadCallbackFunc), null, 5, 5);

            if (_IsOpen == true && _NetStream != null)
            {
                byte[] SendBuffer = new byte[iBytesToSend];
                Buffer.BlockCopy(bDataToSend, 0, SendBuffer, 0, iBytesToSend);

                try
                {
                    iRet = SendDataPacket(ref SendBuffer, iBytesToSend);
                }
                catch (Exception e)
                {
                    DoLogging("SEND ended with an exception!");
                    DoLogging("SEND of " + iBytesToSend.ToString() + " Bytes Started!");
                    DoLogging("SEND Hex: " + StringUtils.ConvertDataToHexString(bDataToSend, iBytesToSend));
                    DoLogging("SEND Asc: " + StringUtils.ConvertDataToString(bDataToSend, iBytesToSend, true));
                    DoLogging("ExceptionMsg: " + e.Message);
                    DoLogging("---------------------------------------------------------");
                    iRet = -1;
                }
                if (iRet == iBytesToSend)
                {
                    iRet = 0;
                }
            }
            return iRet;
        }

        /// <summary>
        /// Writes the buffer in chunks of at most 1000 bytes, with a 100 ms pause between chunks
        /// and none after the last. For 2500 bytes it writes 1000, 1000 and 500, iBytesLeft goes
        /// 1500, 500, -500, and the loop ends after two pauses. Returns 0 on success; any write
        /// exception closes the port and returns -2.
        /// </summary>
        private int SendDataPacket(ref byte[] SendBuffer, int iBytesToSend)
        {
            int iRet = 0;

            int iAttempt = 0;
            int iSendPacketSize = 1000;
            bool fLastPacket = false;
            int iBytesLeft = iBytesToSend;
            int BufferPos = 0;
            byte[] SendData = null;

            try
            {
                while (!fLastPacket)
                {
                    if (iBytesLeft < iSendPacketSize)
                    {
                        SendData = new byte[iBytesLeft];
                        Buffer.BlockCopy(SendBuffer, BufferPos, SendData, 0, iBytesLeft);
                        _NetStream.Write(SendData, 0, iBytesLeft);
                    }
                    else
                    {
                        SendData = new byte[iSendPacketSize];
                        Buffer.BlockCopy(SendBuffer, BufferPos, SendData, 0, iSendPacketSize);
                        _NetStream.Write(SendData, 0, iSendPacketSize);
                    }
                    // The position and remainder move by a full chunk even after a short last
                    // chunk; the negative remainder only ends the loop.
                    BufferPos = BufferPos + iSendPacketSize;
                    iBytesLeft = iBytesLeft - iSendPacketSize;

                    if (iBytesLeft <= 0)
                        fLastPacket = true;
                    else
                        System.Threading.Thread.Sleep(100);
                }
            }
            catch (Exception e)
            {
                DoLogging("ERROR_EXCEPTION in SEND_DATA!");
                DoLogging("ERROR_EXCEPTION: " + e.Message);
                DoLogging("ERROR_EXCEPTION: Close port! Attempt: " + iAttempt.ToString());
                ClosePort();
                iRet = -2;
            }


            return iRet;
        }

        protected override bool GetComOpen()
        {
            return _IsOpen;
        }

        /// <summary>
        /// Arms a wait without sending, for a reply that arrives on its own. Resetting the byte
        /// index to 0 means any bytes collected while nothing was awaited are overwritten. Returns
        /// 0 when the wait is armed and -1 when the connection is not open.
        /// </summary>
        public override int Receive(int iBytesToRecv, int iTimeout = 0)
        {
            int iRet = 0;
            if (_IsOpen == true)
            {
                _mBytesToReceive = iBytesToRecv;
                _mBytesReceivedUntilNow = 0;
                mTimeout = false;
                _TimeoutCount = 0;
                if (timerReadIntervall == null) timerReadIntervall = new System.Threading.Timer(new TimerCallback(ReadCallbackFunc), null, 5, 5);
            }
            else
                iRet = -1;

            return iRet;
        }

        #endregion

        /// <summary>
        /// Either 0 or 1; the running tick sets it to 1 atomically and it goes back to 0 when that
        /// tick ends.
        /// </summary>
        private int _InReadTick = 0;
        /// <summary>
        /// Reply buffer shared across ticks; it starts at 4096 bytes and doubles when needed.
        /// </summary>
        private byte[] _ReadData = new byte[4096];

        /// <summary>
        /// Timer ticks overlap when one runs late (seen under Mono), and two ticks reading the same
        /// reply into their own buffers garble it; a tick that finds another still running leaves.
        /// </summary>
        private void ReadCallbackFunc(object state)
        {
            if (Interlocked.Exchange(ref _InReadTick, 1) == 1)
                return;
            try
            {
                ReadTick(state);
            }
            finally
            {
                // Reset in finally, so an exception from ReadTick does not lock out every later
                // tick.
                _InReadTick = 0;
            }
        }

        /// <summary>
        /// One poll: while a reply is awaited it counts the tick toward the timeout, then reads
        /// every byte the stream has ready and checks after each one whether the reply is complete.
        /// Bytes read while _mBytesToReceive is 0 still go into the buffer. No reply is delivered
        /// for them, and the next request starts over at index 0.
        /// </summary>
        private void ReadTick(object state)
        {
            if(_IsOpen == false)
                return;

            // The bytes of one reply stay in one buffer from tick to tick, like the byte index; a
            // reply handed on keeps that array and the next one starts in a fresh buffer.
            byte[] Data = _ReadData;

            if (mTimeout == false)
            {
                if (_mBytesToReceive != 0)
                {
                    // _TimeoutCount counts 5 ms ticks and is compared with the base Timeout. For
                    // example, a Timeout of 200 gives about 1 s. A value of -1 freezes the count.
                    if (_TimeoutCount >= 0) 
                        _TimeoutCount++;
                    // Timeout is counted in ticks. The tick that passes it still reads, and the
                    // next tick takes the timeout branch.
                    if (_TimeoutCount > Timeout)
                    {
                        mTimeout = true;
                    }
                }

                try
                {                  
                    // A tick still reading when ClosePort clears _IsOpen leaves before the stream
                    // is closed under it.
                    while (_IsOpen && _NetStream.DataAvailable)
                    {
                        int iBytesRead = 0;
                        // A reply longer than the buffer doubles it, so the offset
                        // _mBytesReceivedUntilNow always lies inside.
                        if (_mBytesReceivedUntilNow == Data.Length)
                        {
                            Array.Resize(ref _ReadData, Data.Length * 2);
                            Data = _ReadData;
                        }
                        try
                        {
                            // Reading one byte at a time lets the end check run after every byte,
                            // so bytes of a following reply are not pulled into this one. A failed
                            // read counts as no byte.
                            iBytesRead = _NetStream.Read(Data, _mBytesReceivedUntilNow, 1);
                        }
                        catch
                        {
                            iBytesRead = 0;
                        }
                        if (iBytesRead > 0)
                            _mBytesReceivedUntilNow++;
                        int iBytesRec = _mBytesReceivedUntilNow;
                        int iBytesToRecv = _mBytesToReceive;
                        // Delimiter mode: the reply ends with a carriage return (13), which is
                        // kept in the data. For OK followed by a carriage return, the third byte
                        // sets the index to 3, Data[2] is 13, and the handler gets -1 expected and
                        // 3 received.
                        if (_mBytesToReceive == -1)
                        {
                            if (_mBytesReceivedUntilNow > 0 && Data[_mBytesReceivedUntilNow - 1] == 13)
                            {
                                _mBytesToReceive = 0;
                                _mBytesReceivedUntilNow = 0;
                                _ReadData = new byte[4096];
                                DoDataReceived(iBytesToRecv, iBytesRec, Data, false);
                                break;
                            }
                        }
                        else
                        {
                            
                            // Fixed-length mode: with 5 bytes expected, the fifth byte makes the
                            // index 5 and the reply is handed on with counts 5 and 5. The array
                            // passed is the whole buffer, so it is longer than the count.
                            if (_mBytesReceivedUntilNow == _mBytesToReceive)
                            {
                                _mBytesToReceive = 0;
                                _mBytesReceivedUntilNow = 0;
                                _ReadData = new byte[4096];
                                DoDataReceived(iBytesToRecv, iBytesToRecv, Data, false); 
                                break;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // A failure while reading closes the connection, which blocks this tick for
                    // about 750 ms while the guard makes other ticks skip. An error with zero
                    // counts is then reported.
                    DoLogging("ERROR_EXCEPTION in READ_DATA!");
                    DoLogging("ERROR_EXCEPTION: " + e.Message);
                    ClosePort();
                    DoLogging("ERROR_EXCEPTION: Send Answer with 0 Bytes and error-flag!");
                    DoDataReceived(0, 0, Data, true);
                }
            }
            else
            {
                // On timeout the timer is disposed, so the next Send, SendWithReceive or Receive
                // has to create a new one. A tick already queued still runs after Dispose, so the
                // flag is cleared too, or it would report the same timeout again.
                if (timerReadIntervall != null)
                {
                    timerReadIntervall.Dispose();
                    timerReadIntervall = null;
                }
                _mBytesToReceive = 0;
                _mBytesReceivedUntilNow = 0;
                _TimeoutCount = -1;
                mTimeout = false;
                
                DoLogging("TCP Timeout");
                DoLogging("TCP Timeout: Send Answer with 0 Bytes and error-flag!");
                // Data still holds any bytes of the partial reply, but the counts reported are 0.
                DoDataReceived(0, 0, Data, true);
            }
        }
        /// <summary>
        /// Returns printer IP addresses, or null when none are found or discovery throws.
        /// </summary>
        public static string[] GetPrintersOnInterface()
        {
            return (string[])GetPrintersOnInterface(PrinterInfoType.StringIPArray);
        }
        /// <summary>
        /// Runs external commands and blocks throughout. It clears the ARP cache, pings every host
        /// address on each active non-loopback adapter, waits 3 s, then reads the ARP table and
        /// keeps entries that contain a fixed MAC prefix. Returns null when nothing matches or when
        /// any step throws, for example on an adapter address that IPtoInt cannot parse.
        /// </summary>
        public static object GetPrintersOnInterface(PrinterInfoType RetType)
        {
            object ReturnValue = null;
            List<PrinterInfo> tmpPrinterInfoList = new List<PrinterInfo>();

            tmpPrinterInfoList.Clear();

            ExecuteCmd RemoteCmd = new ExecuteCmd();
            try
            {
                // Clearing the cache first means the table read later lists hosts that answered
                // the pings rather than entries left over from earlier traffic.
                RemoteCmd.ExecuteCommandSync("arp -d *");

                List<NetworkInfo.Adapter> AllNetworkInterfaces = NetworkInfo.GetNetworkInfo();
                List<NetworkInfo.Adapter> EnabledNetworkInterfaces = new List<NetworkInfo.Adapter>();

                foreach (NetworkInfo.Adapter IntfInfo in AllNetworkInterfaces)
                {
                    // Loopback adapters are recognized by that word in the adapter name, compared
                    // in upper case.
                    if (IntfInfo.Active && !IntfInfo.Name.ToUpper().Contains("LOOPBACK"))
                    {
                        EnabledNetworkInterfaces.Add(IntfInfo);
                    }
                }

                AllNetworkInterfaces.Clear();
                AllNetworkInterfaces = null;

                foreach (NetworkInfo.Adapter IntfInfo in EnabledNetworkInterfaces)
                {
                    uint tmpIP = IPtoInt(IntfInfo.IP);
                    uint tmpSubnet = IPtoInt(IntfInfo.Subnet);
                    uint NetAddress = CalcNetworkAddress(tmpIP, tmpSubnet);
                    uint NetCount = CalcNetworkClientCount(tmpSubnet);
                    uint BroadcastAddress = CalcNetworkBroadcastAddress(tmpSubnet, NetAddress);

                    // Runs j from the network address up to network plus count, exclusive, so the
                    // /24 example covers .0 to .254; .0 is skipped, which leaves 254 pings. A /32
                    // mask gives a count of 0 and no pings, and a /31 mask reaches only the
                    // network address, which is skipped.
                    for (uint j = NetAddress; j < NetAddress + NetCount; j++)
                    {
                        if ((j != NetAddress) && (j != BroadcastAddress))
                        {
                            string JIP = IntToIP(j);
                            // -n 1 sends one echo request, and -w 250 waits at most 250 ms for the
                            // answer.
                            RemoteCmd.ExecuteCommandSyncNoRedirect("ping -n 1 -w 250 " + JIP);
                            Trace.WriteLine("ping -n 1 -w 250 " + JIP);
                        }
                    }
                }

                // Gives late replies time to enter the ARP table before it is read.
                Thread.Sleep(3000);

                RemoteCmd.ExecuteCommandSync("arp -a");
                Trace.WriteLine("arp -a");

                // Lines are split on newline only; the whitespace split below drops any trailing
                // carriage return.
                string[] arpLines = (RemoteCmd.Result).Split('\n');

                PrinterInfo PrinterInfoItem = null;
                

                foreach (string line in arpLines)
                {
                    string tmpLine = line.TrimStart(' ').ToUpper();

                    // The line was upper-cased, so the prefix is matched in both dash and colon
                    // notation.
                    if (tmpLine.Contains("00-50-C2-E9-4") ||
                        tmpLine.Contains("00:50:C2:E9:4"))
                    {
                        PrinterInfoItem = new PrinterInfo();
                        // An "arp -a" line holds the IP, the MAC and the type in columns padded
                        // with runs of spaces, so it is split on runs of whitespace.
                        PrinterInfoItem.IP = tmpLine.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)[0];
                        PrinterInfoItem.MAC = tmpLine.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)[1];
                        tmpPrinterInfoList.Add(PrinterInfoItem);
                        Trace.WriteLine("printer found: " + PrinterInfoItem.IP + " -- " + PrinterInfoItem.MAC);
                    }
                }


                // Each case leaves ReturnValue null when the list is empty; any other enum value
                // falls through to the IP array.
                switch (RetType)
                {
                    case PrinterInfoType.StringMACArray:
                        if (tmpPrinterInfoList.Count > 0)
                        {
                            ReturnValue = new string[tmpPrinterInfoList.Count];

                            for (int i = 0; i < tmpPrinterInfoList.Count; i++)
                            {
                                ((string[])ReturnValue)[i] = tmpPrinterInfoList[i].MAC;
                            }
                        }
                        break;
                    case PrinterInfoType.PrinterInfoArray:
                        if (tmpPrinterInfoList.Count > 0)
                        {
                            ReturnValue = new PrinterInfo[tmpPrinterInfoList.Count];

                            for (int i = 0; i < tmpPrinterInfoList.Count; i++)
                            {
                                ((PrinterInfo[])ReturnValue)[i] = tmpPrinterInfoList[i];
                            }
                        }
                        break;
                    case PrinterInfoType.StringIPArray:
                    default:
                        if (tmpPrinterInfoList.Count > 0)
                        {
                            ReturnValue = new string[tmpPrinterInfoList.Count];

                            for (int i = 0; i < tmpPrinterInfoList.Count; i++)
                            {
                                ((string[])ReturnValue)[i] = tmpPrinterInfoList[i].IP;
                            }
                        }
                        break;
                }

            }
            catch
            {
                ReturnValue = null;
            }
            return ReturnValue;
        }
        /// <summary>
        /// Sets every host bit of the network address; in the example, mask 0xFFFFFF00 gives
        /// 192.168.0.255.
        /// </summary>
        private static uint CalcNetworkBroadcastAddress(uint sub, uint netIP)
        {
            return ~sub | netIP;
        }
        /// <summary>
        /// Returns the inverted mask, which is the host offset of the broadcast address: 255 for a
        /// /24.
        /// </summary>
        private static uint CalcNetworkClientCount(uint sub)
        {
            return ~sub;
        }
        private static uint CalcNetworkAddress(uint ip, uint sub)
        {
            return ip & sub;
        }
        private static uint IPtoInt(string a)
        {
            uint Y = 0;
            string[] _a = a.Split('.');

            Y = Convert.ToUInt32(_a[0]) << 24;
            Y |= Convert.ToUInt32(_a[1]) << 16;
            Y |= Convert.ToUInt32(_a[2]) << 8;
            Y |= Convert.ToUInt32(_a[3]);
            return Y;
        }
        /// <summary>
        /// Inverse of IPtoInt: takes the four bytes from high to low, so 0xC0A80011 gives
        /// 192.168.0.17.
        /// </summary>
        private static string IntToIP(uint ip)
        {
            string s;
            s = ((ip & 0xFF000000) >> 24).ToString();
            s += "." + ((ip & 0x00FF0000) >> 16).ToString();
            s += "." + ((ip & 0x0000FF00) >> 8).ToString();
            s += "." + ((ip & 0x000000FF)).ToString();
            return s;

        }
    }
}
