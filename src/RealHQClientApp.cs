/*
 * Keeps one TCP connection to the quote front server and turns its text lines into Packets for
 * quoteSender. Connect starts an asynchronous connect, and OnConnectCallBack then queues the login
 * line and starts the receive loop. Outgoing lines wait in tosentpacketQ so that only one
 * BeginSend is ever outstanding, and SendCallback finishes partial writes and starts the next
 * line. Incoming bytes collect in sb, ParseData cuts out the complete lines, and ProcessCommand
 * either reports the login result to the stored callback or parses quote and time-share data.
 * Close resets the shared state under lockObject and sets socket to null, so callbacks from an old
 * socket can tell they are stale.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using KiiikCommon;
using plc;

namespace NewHQData
{
    // Wire format of the quote front server: text lines ended by \n, fields split by '|', rows
    // by ';', times as yyyyMMdd HH:mm:ss.
    // Client to server:
    //   login <username>:<token>
    //   snapshot <code>|<exchange>;...     one quote line for each contract
    //   subscribe <code>|<exchange>;...    the same, then a quote line each time one of them ticks
    //   unsubscribe <code>|<exchange>;...  stops the pushes of those contracts
    //   fenshi <code>|<exchange>           the day's time-share points
    // Server to client:
    //   loginsuccessful <msg>, or loginerror <reason>
    //   quote <code>|<exchange>|<time>|<latest>|<open>|<high>|<low>|<volume>
    //   fenshi <code>|<exchange>;<time>|<price>|<volume>;...   one row a minute
    /// <summary>
    /// Client for the quote front server. Every quote and time-share line is handed to the
    /// QuoteSender as a Packet, and the QuoteSender calls back the CommObjs that asked.
    /// </summary>
    class RealHQClientApp
    {
        /// <summary>
        /// Size of one receive. A line longer than this is still handled, because sb keeps
        /// collecting bytes until a newline arrives.
        /// </summary>
        public const int BufferSize = 14600;
        const string TimeFormat = "yyyyMMdd HH:mm:ss";

        /// <summary>
        /// Null before the first Connect and after Close; callbacks compare their own socket with
        /// this field to detect that they are stale.
        /// </summary>
        Socket socket;
        /// <summary>
        /// Starts true, so SendData drops every line until OnConnectCallBack has finished
        /// EndConnect successfully.
        /// </summary>
        bool isClosed = true;
        string Username;
        /// <summary>
        /// Shared by every BeginReceive; this works only because the next receive starts after the
        /// previous chunk has been parsed.
        /// </summary>
        byte[] buffer = new byte[BufferSize];
        /// <summary>
        /// Holds the unfinished tail of a line between reads; OnConnectCallBack empties it for each
        /// new connection.
        /// </summary>
        StringBuilder sb = new StringBuilder();
        object lockObject = new object();
        /// <summary>
        /// Lines waiting to be sent; the head is being sent, sentIndex of its bytes already out.
        /// </summary>
        Queue<byte[]> tosentpacketQ = new Queue<byte[]>();
        int sentIndex;
        QuoteSender quoteSender = new QuoteSender();
        /// <summary>
        /// Stored by Connect; later called for a timeout, a connect error, loginsuccessful and
        /// loginerror.
        /// </summary>
        NewHQManager.QuoteFrontLoginFeedbackCallBack quoteFrontLoginFeedbackCallBack;

        /// <summary>
        /// Close runs first, which drops any previous connection together with its queued lines. A
        /// synchronous failure reports false and the exception message straight to function. Later
        /// failures go through the stored callback.
        /// </summary>
        public void Connect(NewHQManager.QuoteFrontLoginFeedbackCallBack function, string username, IPEndPoint ipendpoint)
        {
            Close();
            Util.Log("连接行情服务器:" + ipendpoint);
            this.quoteFrontLoginFeedbackCallBack = function;
            this.Username = username;
            try
            {
                socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                // With lingering off, Close does not block while waiting for unsent data.
                socket.LingerState = new LingerOption(false, 0);
                IAsyncResult result = socket.BeginConnect(ipendpoint, new AsyncCallback(OnConnectCallBack), socket);
                NewHQManager.GoWait(result.AsyncWaitHandle, new TimeOutManager.TimeOutFunction(ConnectTimeOut));
            }
            catch (Exception ex)
            {
                Util.Log("exception:" + ex.Message);
                Util.Log(ex.StackTrace);
                function(false, null, ex.Message);
            }
        }

        /// <summary>
        /// Reports the timeout to the callback that Connect stored; the socket is left as it is.
        /// </summary>
        private void ConnectTimeOut()
        {
            quoteFrontLoginFeedbackCallBack(false, null, "连接超时");
        }

        /// <summary>
        /// Runs when the connect completes, and EndConnect throws if it failed. Both flags are
        /// changed under the lock before the login is sent. If isClosed were still true, SendData
        /// would drop the login line. Bytes left in sb from an earlier connection would spoil the
        /// first reply.
        /// </summary>
        private void OnConnectCallBack(IAsyncResult iar)
        {
            Socket current = (Socket)iar.AsyncState;
            try
            {
                current.EndConnect(iar);
                lock (lockObject)
                {
                    isClosed = false;
                    sb.Clear();
                }
                // The login line is queued before the first receive starts; the server's
                // loginsuccessful or loginerror reply then arrives through ReadCallback and
                // ProcessCommand.
                SendData("login " + Username + ":" + NewHQManager.Token);
                BeginReceivePacket();
            }
            catch (Exception ex)
            {
                Util.Log("exception:" + ex.Message);
                Util.Log(ex.StackTrace);
                quoteFrontLoginFeedbackCallBack(false, null, ex.Message);
            }
        }

        /// <summary>
        /// Login lines are logged as "login ***", so the token never reaches the log. The same
        /// Encoding.Default is used in ReadCallback to decode incoming bytes.
        /// </summary>
        private void SendData(string msg)
        {
            Util.Log("msg=" + (msg.StartsWith("login ") ? "login ***" : msg));
            byte[] content = Encoding.Default.GetBytes(msg + "\n");
            lock (lockObject)
            {
                try
                {
                    // While closed, a line is only logged and dropped, and the caller is not told.
                    if (isClosed)
                    {
                        Util.Log("行情服务器未连接，无法发送");
                        return;
                    }
                    tosentpacketQ.Enqueue(content);
                    // Only the head is ever being sent; SendCallback starts the next one.
                    if (tosentpacketQ.Count == 1)
                    {
                        // The queue was empty before this line, so nothing is in flight. With a
                        // line already being sent, Count would be 2 and SendCallback would start
                        // this one after it.
                        sentIndex = 0;
                        socket.BeginSend(content, 0, content.Length, SocketFlags.None, new AsyncCallback(SendCallback), socket);
                    }
                }
                catch (Exception ex)
                {
                    Util.Log("exception:" + ex.Message);
                    Util.Log(ex.StackTrace);
                    // Close also clears the queue, so the line just added is discarded.
                    Close();
                }
            }
        }

        /// <summary>
        /// Runs under the same lock as SendData, so an enqueue cannot slip in between the check for
        /// an empty queue and the return. EndSend may report fewer bytes than were asked for. For
        /// example, with a 100-byte head of which 60 bytes are sent, sentIndex becomes 60 and the
        /// remaining 40 bytes are sent again from offset 60. Once sentIndex reaches 100, the head
        /// is removed and the next line starts at 0.
        /// </summary>
        private void SendCallback(IAsyncResult ar)
        {
            lock (lockObject)
            {
                Socket current = (Socket)ar.AsyncState;
                try
                {
                    int bytesSent = current.EndSend(ar);
                    // The send belonged to a socket that has since been replaced or closed, so the
                    // queue no longer belongs to it and is left alone.
                    if (current != socket)
                    {
                        return;
                    }
                    byte[] content = tosentpacketQ.Peek();
                    sentIndex += bytesSent;
                    if (sentIndex == content.Length)
                    {
                        tosentpacketQ.Dequeue();
                        sentIndex = 0;
                        if (tosentpacketQ.Count == 0)
                        {
                            return;
                        }
                        content = tosentpacketQ.Peek();
                    }
                    socket.BeginSend(content, sentIndex, content.Length - sentIndex, SocketFlags.None, new AsyncCallback(SendCallback), socket);
                }
                catch (Exception ex)
                {
                    Util.Log("exception:" + ex.Message);
                    Util.Log(ex.StackTrace);
                    // A failure on a stale socket must not close the connection that replaced it.
                    if (current == socket)
                    {
                        Close();
                    }
                }
            }
        }

        /// <summary>
        /// If Close has already set socket to null, the resulting exception lands in the catch, and
        /// Close returns early because socket is null.
        /// </summary>
        private void BeginReceivePacket()
        {
            try
            {
                socket.BeginReceive(buffer, 0, BufferSize, SocketFlags.None, new AsyncCallback(ReadCallback), socket);
            }
            catch (Exception ex)
            {
                Util.Log("exception:" + ex.Message);
                Util.Log(ex.StackTrace);
                Close();
            }
        }

        /// <summary>
        /// After Close, the result is dropped and no new receive is started, which ends the loop.
        /// </summary>
        private void ReadCallback(IAsyncResult ar)
        {
            if (isClosed)
            {
                return;
            }
            Socket current = (Socket)ar.AsyncState;
            try
            {
                int bytesRead = current.EndReceive(ar);
                // Zero bytes means the server closed its side. Throwing sends this down the same
                // path as a socket error.
                if (bytesRead <= 0)
                {
                    throw new Exception("行情服务器断开连接");
                }
                sb.Append(Encoding.Default.GetString(buffer, 0, bytesRead));
                // Parsing happens before the next receive is started, so buffer and sb are only
                // ever used by one callback at a time.
                ParseData();
                BeginReceivePacket();
            }
            catch (Exception ex)
            {
                Util.Log("exception:" + ex.Message);
                Util.Log(ex.StackTrace);
                if (current == socket)
                {
                    Close();
                }
            }
        }

        /// <summary>
        /// Processes every complete line in sb and keeps the rest.
        /// </summary>
        private void ParseData()
        {
            // For example, sb holding "quote a\nquo" calls ProcessCommand("quote a") and leaves
            // "quo" in sb for the next read. A '\r' is not stripped, and an empty line becomes an
            // empty command that matches no prefix.
            string msg = sb.ToString();
            int index = msg.IndexOf('\n');
            while (index != -1)
            {
                ProcessCommand(msg.Substring(0, index));
                msg = msg.Substring(index + 1);
                index = msg.IndexOf('\n');
            }
            sb.Clear();
            sb.Append(msg);
        }

        /// <summary>
        /// A line that fails to parse, for example one with too few fields or a bad time or number,
        /// is logged and dropped, and the connection stays open. Lines with an unknown prefix are
        /// only logged. The return value is always true.
        /// </summary>
        private bool ProcessCommand(string command)
        {
            try
            {
                Util.Log("command=" + command);
                if (command.StartsWith("loginsuccessful "))
                {
                    quoteFrontLoginFeedbackCallBack(true, null, "行情服务器登录成功");
                }
                else if (command.StartsWith("loginerror "))
                {
                    quoteFrontLoginFeedbackCallBack(false, null, command.Substring("loginerror ".Length));
                    // After a login error the connection is closed, so the receive loop stops.
                    Close();
                }
                else if (command.StartsWith("quote "))
                {
                    // In order, fields hold code, exchange, time, latest, open, high, low and
                    // volume; these map to NewPrice, Open, MaxPrice, MinPrice and Total.
                    string[] fields = command.Substring("quote ".Length).Split('|');
                    RealData d = new RealData();
                    d.codeInfo = API.GetCodeInfo2(fields[0], fields[1]);
                    d.Time = DateTime.ParseExact(fields[2], TimeFormat, null);
                    d.NewPrice = Convert.ToDouble(fields[3]);
                    d.Open = Convert.ToDouble(fields[4]);
                    d.MaxPrice = Convert.ToDouble(fields[5]);
                    d.MinPrice = Convert.ToDouble(fields[6]);
                    d.Total = Convert.ToInt64(fields[7]);
                    // Both one-time and pushed quotes go as SNAPSHOT; QuoteSender routes each.
                    quoteSender.Enqueue(new Packet { packetType = PACKETYPE.SNAPSHOT, code = fields[0], exchange = fields[1], data = d });
                }
                else if (command.StartsWith("fenshi "))
                {
                    // rows[0] is the head "code|exchange", and each later row is
                    // "time|price|volume". For example, "fenshi IF2612|CFFEX;20261101
                    // 09:31:00|3900|12" gives one point. If any row fails to parse, the whole line
                    // is dropped.
                    string[] rows = command.Substring("fenshi ".Length).Split(';');
                    string[] head = rows[0].Split('|');
                    FenShiDataPacket fp = new FenShiDataPacket();
                    fp.codeInfo = API.GetCodeInfo2(head[0], head[1]);
                    for (int i = 1; i < rows.Length; i++)
                    {
                        string[] fields = rows[i].Split('|');
                        // Time-share points reuse KLineData, with only Time, Close and Total set.
                        KLineData kd = new KLineData();
                        kd.Time = DateTime.ParseExact(fields[0], TimeFormat, null);
                        kd.Close = Convert.ToDouble(fields[1]);
                        kd.Total = Convert.ToInt64(fields[2]);
                        fp.fenshiDataList.Add(kd);
                    }
                    quoteSender.Enqueue(new Packet { packetType = PACKETYPE.FENSHI, code = head[0], exchange = head[1], data = fp });
                }
            }
            catch (Exception ex)
            {
                Util.Log("excpetion:" + ex.Message);
                Util.Log(ex.StackTrace);
            }
            return true;
        }

        public void RequestSnapShot(List<CodeInfo> codeInfoList, CommObj reqCommObj)
        {
            // A copy, since the QuoteSender takes out what was already requested.
            codeInfoList = codeInfoList?.ToList();
            // The request is sent only when FilterAndRecord returns true, and it carries only the
            // codes left in the copied list.
            if (quoteSender.FilterAndRecord(codeInfoList, reqCommObj, PACKETYPE.UPDATE))
            {
                SendData("snapshot " + JoinCodes(codeInfoList));
            }
        }

        public void RequestSnapShotPlusUpdate(List<CodeInfo> codeInfoList, CommObj reqCommObj)
        {
            codeInfoList = codeInfoList?.ToList();
            if (quoteSender.FilterAndRecord(codeInfoList, reqCommObj, PACKETYPE.SNAPSHOT))
            {
                SendData("subscribe " + JoinCodes(codeInfoList));
            }
        }

        public void RequestFenshi(CodeInfo codeInfo, CommObj reqCommObj)
        {
            List<CodeInfo> codeInfoList = new List<CodeInfo> { codeInfo };
            // One contract per request, sent as "fenshi code|exchange".
            if (quoteSender.FilterAndRecord(codeInfoList, reqCommObj, PACKETYPE.FENSHI))
            {
                SendData("fenshi " + JoinCodes(codeInfoList));
            }
        }

        /// <summary>
        /// Stops the pushes that no other CommObj still wants.
        /// </summary>
        public void ClearUpdate(List<CodeInfo> codeInfoList, CommObj reqCommObj)
        {
            // PreClearUpdate decides which codes to drop. A null or empty result sends nothing.
            List<CodeInfo> toClear = quoteSender.PreClearUpdate(codeInfoList, reqCommObj);
            if (toClear != null && toClear.Count > 0)
            {
                SendData("unsubscribe " + JoinCodes(toClear));
            }
        }

        /// <summary>
        /// Resets only quoteSender; the connection stays open.
        /// </summary>
        public void Clear()
        {
            quoteSender.Clear();
        }

        public void Disconnect()
        {
            Close();
        }

        /// <summary>
        /// For example, IF2612/CFFEX and rb2701/SHFE give "IF2612|CFFEX;rb2701|SHFE".
        /// </summary>
        private static string JoinCodes(List<CodeInfo> codeInfoList)
        {
            return string.Join(";", codeInfoList.Select(c => c.Code + "|" + c.ExchangeCode));
        }

        /// <summary>
        /// Calling this a second time does nothing, because socket is already null. isClosed is set
        /// first so that ReadCallback drops late results. Closing the socket makes pending
        /// BeginSend and BeginReceive calls complete with exceptions, which their callbacks treat
        /// as stale because socket is now null. sb is left as it is here; OnConnectCallBack clears
        /// it.
        /// </summary>
        private void Close()
        {
            lock (lockObject)
            {
                try
                {
                    if (socket == null)
                    {
                        return;
                    }
                    Util.Log("断开同行情服务器的连接");
                    isClosed = true;
                    tosentpacketQ.Clear();
                    socket.Close();
                    socket = null;
                }
                catch (Exception ex)
                {
                    Util.Log("excpetion:" + ex.Message);
                    Util.Log(ex.StackTrace);
                }
            }
        }
    }
}
