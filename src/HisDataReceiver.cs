/*
 * A TCP client for a history quote server: it connects, logs in with a "login user:token" line,
 * and then exchanges newline-terminated text lines in the Encoding.Default code page. Outgoing
 * lines wait in tosentpacketQ, and SendCallback sends them one after another, in slices of
 * SendBufferSize when a send falls short. Incoming bytes are decoded into sb; ParseData cuts
 * complete lines off it, and ProcessCommand acts on login replies and on klinedata replies,
 * pairing each reply with the oldest entry in tosentHisDataInfo. Parsed bars are merged per
 * contract into dataCollectionlist, whose stored date range lets GetHistoryData ask the server
 * only for missing days or answer from what is held. The static lockObject guards the queues and
 * stored data, and a connection reset starts a background thread that tries to reconnect up to
 * three times.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using plc;
using CodeSet;
using System.Threading;
using System.Xml.Linq;
using KiiikCommon;

namespace NewHQData
{
    class HisDataReceiver
    {     
        /// <summary>
        /// Size of the receive array, the socket's receive buffer option and the most bytes one
        /// BeginReceive can return.
        /// </summary>
        public const Int32 BufferSize = 14600; //接收缓冲区大小
        /// <summary>
        /// Largest slice SendDataFromTo copies into sendBuffer for a follow-up send; the first send
        /// of a packet goes out whole from SendData or GetHistoryData.
        /// </summary>
        public const Int32 SendBufferSize = 1460;

        /// <summary>
        /// Static, so every instance shares this one lock; it guards tosentpacketQ,
        /// tosentHisDataInfo, dataCollectionlist and the queue handling in SendCallback.
        /// </summary>
        private static object lockObject = new object();

        /// <summary>
        /// Null before the first connect and after Close; each connect creates a new socket.
        /// </summary>
        Socket socket;
        //已关闭标记
        bool isClosed;
        //验证标记
        bool isAuthed;

        /// <summary>
        /// Kept so ReconnectThreadProc can connect again to the same server.
        /// </summary>
        IPEndPoint ipEndPoint;

        //数据缓冲区
        private Byte[] buffer = new Byte[BufferSize];
        //string缓冲区
        StringBuilder sb = new StringBuilder();
        //keeps the bytes of a character split between two reads until the rest arrives
        Decoder decoder = Encoding.Default.GetDecoder();

        /// <summary>
        /// Reused by every follow-up slice; the next slice is copied in only from SendCallback,
        /// after EndSend has finished with the previous one.
        /// </summary>
        private byte[] sendBuffer = new byte[SendBufferSize];

        /// <summary>
        /// 用户名
        /// </summary>
        string Username;
        /// <summary>
        /// 网络连接唯一身份token
        /// </summary>
        string Token;
        /// <summary>
        /// Reports the result of login and connection (success flag and message). It is also used
        /// for a connect timeout and for a login reply that does not come in time.
        /// </summary>
        NewHQManager.HisQuoteLoginFeedbackCallBack hisQuoteLoginFeedbackCallBack;

        /// <summary>
        /// Head is the packet currently being sent; a new queue is created on each successful
        /// connect.
        /// </summary>
        Queue<ToSendPacket> tosentpacketQ;
        /// <summary>
        /// One entry per historydata line queued, in send order; a split request adds two entries
        /// carrying the same caller and range.
        /// </summary>
        public Queue<ToSendHisDataInfoPacket> tosentHisDataInfo = new Queue<ToSendHisDataInfoPacket>();    

        /// <summary>
        /// One outgoing line as bytes, with sentIndex counting how many of them the socket has
        /// already taken.
        /// </summary>
        public class ToSendPacket
        {
            public Byte[] content;
            public int sentIndex;

            public ToSendPacket(byte[] aContent)
            {
                content = aContent;
                sentIndex = 0;
            }
        }

        /// <summary>
        /// Remembers who asked for which contract and range, so the matching klinedata reply can be
        /// handed to reqCommObj.
        /// </summary>
        public class ToSendHisDataInfoPacket
        {
            public CodeInfo codeInfo;
            public string startdate;
            public string enddate;
            public CommObj reqCommObj;

            public ToSendHisDataInfoPacket(CodeInfo acodeInfo, string astartdate, string aenddate, CommObj areqCommObj)
            {
                this.codeInfo = acodeInfo;
                this.startdate = astartdate;
                this.enddate = aenddate;
                this.reqCommObj = areqCommObj;
            }
        }

        /// <summary>
        /// After a klinedata reply has been handled, this holds the packet of newly parsed bars
        /// from that reply.
        /// </summary>
        KLineDataPacket kp = new KLineDataPacket();//主推线程如果收到行情避免new，共享该属性

        /// <summary>
        /// One packet per contract, holding all bars received so far and the Starttime/Endtime
        /// range already asked for.
        /// </summary>
        List<KLineDataPacket> dataCollectionlist = new List<KLineDataPacket>();//历史数据集合

        /// <summary>
        /// Starts with no socket and marked closed, so ReadCallback ignores completions until a
        /// connect succeeds.
        /// </summary>
        public HisDataReceiver()
        {
            this.socket = null;
            this.isClosed = true;
        }

        /// <summary>
        /// Clearing isAuthed makes GetHistoryData refuse requests until a new loginsuccessful line
        /// arrives.
        /// </summary>
        public void Logout()
        {
            Util.Log("退出");
            this.isAuthed = false;
            Close();
        }

        /// <summary>
        /// Close first drops any existing socket so a new one is always created below; the
        /// credentials are stored for the login line and for reconnects.
        /// </summary>
        public void Connect(IPEndPoint aIpEndPoint, NewHQManager.HisQuoteLoginFeedbackCallBack function, string username, string token)
        {
            Close();
            Util.Log("开始连接历史数据服务器:" + aIpEndPoint);
            this.Username = username;
            this.Token = token;
            this.hisQuoteLoginFeedbackCallBack = function;
            this.ipEndPoint = aIpEndPoint;

            if (this.socket == null)
            {
                this.socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.Debug, true);
                // Linger is disabled for this socket.
                socket.LingerState = new LingerOption(false, 0);
                // Matches the kernel receive buffer to BufferSize.
                socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveBuffer, BufferSize);
                Util.Log("生成socket");
            }
            // The socket itself is the state, so OnConnectCallBack ends the connect on the socket
            // that started it even if this.socket changes meanwhile; ConnectTimeOut is given to
            // NewHQManager.GoWait with the connect's wait handle.
            IAsyncResult result = this.socket.BeginConnect(aIpEndPoint, new AsyncCallback(this.OnConnectCallBack), this.socket);
            NewHQManager.GoWait(result.AsyncWaitHandle, new TimeOutManager.TimeOutFunction(ConnectTimeOut));

        }

        /// <summary>
        /// 连接状态
        /// </summary>
        /// <param name="aIpEndPoint">IP地址端口</param>
        public void Connect(IPEndPoint aIpEndPoint, NewHQManager.HisQuoteLoginFeedbackCallBack function)
        {
            // Blocking variant: it only acts when there is no socket, takes credentials from API
            // rather than from the stored fields, and writes the login line directly instead of
            // through the queue. This path starts no receive loop and sets neither isClosed nor
            // isAuthed.
            if (this.socket == null)
            {

                Util.Log("开始连接历史数据服务器:" + aIpEndPoint);
                this.socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                this.ipEndPoint = aIpEndPoint;
                this.hisQuoteLoginFeedbackCallBack = function;
                Thread connectThread = new Thread(new ThreadStart(ConnectThread));
                connectThread.IsBackground = true;
                connectThread.Start();
                // Waits at most one second for the thread's connect; Connected below shows whether
                // it finished in that time.
                connectThread.Join(1000);
                if (this.socket.Connected)
                {
                    string msg = "login " + API.GetUsername() + ":" + API.GetToken() + "\n";
                    byte[] msgcontent = Encoding.Default.GetBytes(msg);
                    this.socket.Send(msgcontent, msgcontent.Length, SocketFlags.None);
                    byte[] bytes = new byte[128];
                    // The one-byte-to-128-byte read below gives up after 1000 ms, raising a
                    // SocketException that is caught and logged.
                    this.socket.ReceiveTimeout = 1000;
                    try
                    {
                        this.socket.Receive(bytes);//尝试性收取一下
                    }
                    catch (SocketException ex)
                    {
                        // No answer within the second; the reply is not needed.
                        Util.Log("exception:" + ex.Message);
                    }
                }
                else
                {
                    // The connect did not finish within the wait. The socket is closed, which
                    // ends the thread's connect, and dropped, so a later call can try again.
                    this.socket.Close();
                    connectThread = null;
                    socket = null;
                    // Failure is reported to the caller only while NewHQManager says a login is in
                    // progress.
                    if (NewHQManager.isDuringLoginProcess)
                        function(false, null, "历史行情服务器登录失败");
                }

            }
        }


        /// <summary>
        /// Only reports failure through the login callback; the socket is left as it is.
        /// </summary>
        private void ConnectTimeOut()
        {
            hisQuoteLoginFeedbackCallBack.Invoke(false, null, "连接超时");
        }

        /// <summary>
        /// 调连接异步方法中使用，回调函数中连接成功
        /// </summary>
        /// <param name="iar"></param>
        private void OnConnectCallBack(IAsyncResult iar)
        {
            // EndConnect throws when the connect failed, and the catch reports the exception
            // message through the login callback.
            Socket current = (Socket)iar.AsyncState;
            try
            {
                current.EndConnect(iar);
                this.isClosed = false;

                // A fresh queue drops any packets left over from an earlier connection. Requests
                // left unanswered there get no reply on this one, so their entries go too.
                lock (lockObject)
                {
                    this.tosentpacketQ = new Queue<ToSendPacket>();
                    this.tosentHisDataInfo.Clear();
                }
                // Clearing the text buffer and the decoder's held bytes keeps a partial line from
                // the old connection from being glued to the first line of the new one.
                sb.Clear();
                decoder.Reset();
                // Sent through the queue, so the first packet of every connection is the login
                // line built from the stored credentials.
                SendData("login " + this.Username + ":" + this.Token);
                //开始接收服务器发来的数据(换成异步的)
                BeginReceivePacket();

            }
            catch (Exception ex)
            {
                Util.Log("exception:" + ex.Message);
                Util.Log(ex.StackTrace);
                this.hisQuoteLoginFeedbackCallBack(false, null, ex.Message);
            }
        }

        /// <summary>
        /// 发送请求
        /// </summary>
        /// <param name="msg"></param>
        private void SendData(String msg, AsyncCallback sendcallbackfunction = null)
        {
            // Login lines are logged as "login ***" so the token is kept out of the log.
            Util.Log(this + " msg=" + (msg != null && msg.StartsWith("login ") ? "login ***" : msg));
            Byte[] byteData = Encoding.Default.GetBytes(msg + "\n"); //数据必须以\n结束，表示一条语句的结束
            try
            {
                // Queued before the send starts so SendCallback can compare the completed byte
                // count with this packet's remaining length.
                this.tosentpacketQ.Enqueue(new ToSendPacket(byteData));

                if (sendcallbackfunction == null)
                    sendcallbackfunction = new AsyncCallback(SendCallback);
                // The receiver itself is the async state, which SendCallback checks against this.
                this.socket.BeginSend(byteData, 0, byteData.Length, 0, sendcallbackfunction, this);
            }
            catch (Exception ex)
            {
                Util.Log(this + " exception:" + ex.Message);
                Util.Log(ex.StackTrace);
                if (!this.socket.Connected)
                {
                    //对方连接尚未建立或已经断开
                    Util.Log(this + "连接已经断开");
                    this.Close();
                }
            }
        }

        //异步发送异步回调函数
        public void SendCallback(IAsyncResult ar)
        {

            // EndSend gives the bytes written and the head packet gives what remained. If they
            // match, the packet is dequeued and the next one started at index 0; otherwise
            // sentIndex advances and the next slice goes out. Example: a 3000-byte packet sent in
            // slices: 1460 written (sentIndex 1460), then 1460 (sentIndex 2920), then the last 80
            // match the remainder and the packet is dequeued.
            Util.Log("异步发送了数据:" + this);
            lock (lockObject)
            {
                try
                {
                    HisDataReceiver current = ar.AsyncState as HisDataReceiver;
                    if (current != this)
                    {
                        Util.Log("异步发送了数据 错误，AsyncState与当前对象不符合");
                        this.Close();
                    }
                    if (current.socket == null)
                    {
                        Util.Log("错误 current.socket为空");
                        return;
                    }

                    // The count of bytes the completed send actually wrote, which may be fewer
                    // than were offered.
                    int bytesSent = current.socket.EndSend(ar);

                    if (bytesSent < 0)
                    {
                        Util.Log("异步发送了数据 错误，已经发送的字节数小于0");
                        this.Close();
                    }

                    // Peek throws on an empty queue; the catch below logs that and closes only
                    // when the socket is no longer connected.
                    ToSendPacket nonsentpacket = this.tosentpacketQ.Peek();

                    Util.Log("总共需要发送:" + nonsentpacket.content.Length + "字节的数据");

                    if (bytesSent == nonsentpacket.content.Length - nonsentpacket.sentIndex)
                    {
                        Util.Log(String.Format("成功发送了:{0} 字节的数据到{1}", bytesSent, this));

                        //发送的正好是当前数据包
                        this.tosentpacketQ.Dequeue();
                        if(this.tosentpacketQ.Count>0)
                        {
                            nonsentpacket = tosentpacketQ.Peek();
                            //处理下一个数据包
                            if (!SendDataFromTo(nonsentpacket.content, 0, new AsyncCallback(SendCallback)))
                                throw new Exception("发送数据错误");
                        }
                    }
                    else if (bytesSent < 0)
                    {
                        Util.Log(String.Format("异步发送了数据 错误，发送的字节数为:{0}", bytesSent));
                        this.Close();
                    }
                    else
                    {
                        // A short write leaves the packet at the head, and the next slice starts
                        // where this one stopped.
                        nonsentpacket.sentIndex = nonsentpacket.sentIndex + bytesSent;
                        Util.Log(String.Format("成功发送了:{0} 字节的数据到{1} 总共发送了:{2}字节的数据", bytesSent, this, nonsentpacket.sentIndex));
                        if (!SendDataFromTo(nonsentpacket.content, nonsentpacket.sentIndex, new AsyncCallback(SendCallback)))
                            throw new Exception("发送数据错误");
                    }
                }
                catch (Exception ex)
                {
                    Util.Log("excpetion ex=" + ex.Message);
                    Util.Log(ex.StackTrace);
                    if (!this.socket.Connected)
                    {
                        //对方连接尚未建立或已经断开
                        Util.Log(this + "连接已经断开");
                        this.Close();
                    }
                }
            }
        }

        /// <summary>
        /// 分片发送数据
        /// </summary>
        /// <param name="sendContent"></param>
        /// <param name="startIndex"></param>
        /// <returns></returns>
        bool SendDataFromTo(Byte[] sendContent, int startIndex, AsyncCallback sendcallbackfunction)
        {
            // Copies at most SendBufferSize bytes from startIndex into sendBuffer and starts
            // sending them; it returns false for a negative start or when nothing is left.
            // Example: length 3000 and start 2920 give a slice of 80 bytes.
            int sendCount = SendBufferSize;
            if (startIndex < 0 || sendCount <= 0)
                return false;
            if (startIndex + sendCount > sendContent.Length)
            {
                sendCount = sendContent.Length - startIndex;
            }
            if (sendCount <= 0)
                return false;
            Array.Copy(sendContent, startIndex, this.sendBuffer, 0, sendCount);

            this.socket.BeginSend(this.sendBuffer, 0, sendCount, 0,
                sendcallbackfunction, this);
            return true;
        }


        //通过异步方式开始接收数据服务器端发来的数据
        public void BeginReceivePacket()
        {
            // One receive into buffer is outstanding at a time; ReadCallback calls this again
            // after each batch has been parsed.
            if (socket == null)
            {
                Util.Log("错误 socket为空");
                return;
            }
            try
            {
                Util.Log("开始异步接收数据 remote=" + this);

                Util.Log("目前不存在BeginReceive的计数，开始调用BeginReceive");
                IAsyncResult result = this.socket.BeginReceive(this.buffer, 0, BufferSize, SocketFlags.None,
                    new AsyncCallback(this.ReadCallback), this);
                // If the login reply does not arrive in time, ConnectTimeOut reports a failure
                // through the login callback. Once logged in, a quiet connection is no failure.
                if (!this.isAuthed)
                    NewHQManager.GoWait(result.AsyncWaitHandle, new TimeOutManager.TimeOutFunction(ConnectTimeOut));
            }
            catch (Exception ex)
            {
                Util.Log("remote=" + this + " exception" + ex.Message);
                Util.Log(ex.StackTrace);
                if (!this.socket.Connected)
                {
                    //对方连接尚未建立或已经断开
                    Util.Log("连接已经断开:" + this);
                    Close();
                }
            }
        }

        // 数据处理异步回调函数
        public void ReadCallback(IAsyncResult ar)
        {
            Util.Log("异步接收到数据:" + this);
            // The pending receive of a closed socket still completes; returning here keeps it from
            // reaching a socket field that Close has set to null.
            if (this.isClosed)
                return;
            try
            {
                //取得接受到的数据
                HisDataReceiver current = ar.AsyncState as HisDataReceiver;
                if (current != this)
                {
                    Util.Log("异步接收数据 错误，AsyncState与当前对象不符合");
                    this.Close();
                    return;
                }
                //结束接受操作，收取到的字节数
                int bytesRead = this.socket.EndReceive(ar);
                Util.Log(this + " 此次读取到了" + bytesRead + "字节");
                if (bytesRead > 0)
                {

                    // GetCharCount leaves the decoder's state alone, while GetChars keeps the
                    // bytes of a trailing incomplete multi-byte character for the next read, so
                    // both see the same input.
                    char[] chars = new char[decoder.GetCharCount(this.buffer, 0, bytesRead)];
                    decoder.GetChars(this.buffer, 0, bytesRead, chars, 0);
                    string strRead = new string(chars);
                    Util.Log("此次读取到的内容为:" + strRead);
                    Util.Log("之前內容的长度为:" + sb.ToString().Length);
                    this.sb.Append(strRead);
                    Util.Log(this + " 往SB中添加了" + bytesRead + "字节");

                    Util.Log("此时sb中总字符数为:" + sb.ToString().Length);
                    //处理数据，接收方以换行符作为一条语句的结束
                    this.ParseData(this.sb.ToString());
                    //继续异步循环接受数据
                    this.BeginReceivePacket();
                }
                else
                {
                    // A read of 0 bytes means the peer closed the connection; the exception sends
                    // it to the catch, which closes because it is not a SocketException.
                    throw new Exception(this + " 收到字节数<0");
                }
            }
            catch (Exception ex)
            {
                Util.Log(this + " exception:" + ex.Message);
                Util.Log(ex.StackTrace);
                // Connected still says true after the peer closes the connection (a read of 0
                // bytes), so that case closes too.
                if (!this.socket.Connected || !(ex is SocketException))
                {
                    //对方连接尚未建立或已经断开
                    Util.Log(this + "连接已经断开");
                    this.Close();

                }
                if (ex is SocketException)
                {

                    SocketException sockEx = ex as SocketException;
                    // A connection reset by the peer is the only error that
                    // starts a reconnect; other errors just close.
                    if (sockEx.SocketErrorCode == SocketError.ConnectionReset)
                    {
                        BeginReconnect();
                    }
                }
            }
        }

        /// <summary>
        /// 开始重连
        /// </summary>
        void BeginReconnect()
        {
            // Runs on a background thread so the receive callback that found the reset can return
            // at once.
            Util.Log("开始重连");
            Thread thread = new Thread(new ThreadStart(this.ReconnectThreadProc));
            thread.IsBackground = true;
            thread.Start();
        }
        /// <summary>
        /// 重连线程处理函数
        /// </summary>
        void ReconnectThreadProc()
        {
            // Up to three tries, each waiting 5 s before checking isClosed, which
            // OnConnectCallBack clears once TCP connects, not once the login is accepted. A failed
            // try waits 5 s more, so three failures take about 30 s before the thread ends.
            Util.Log("重连线程开始");
            Close();
            for (int i = 0; i < 3; i++)
            {
                this.Connect(this.ipEndPoint, this.hisQuoteLoginFeedbackCallBack, this.Username, this.Token);
                Thread.Sleep(5000);
                if (this.isClosed == false)
                    return;
                Thread.Sleep(5000);
            }
        }

        /// <summary>
        /// Takes each "\n"-ended line off the front of msg and of sb together and passes it without
        /// the newline to ProcessCommand. Example: for "a\nbc\nd", "a" and then "bc" are processed
        /// and "d" stays in sb. Returns whether any line was found.
        /// </summary>
        private bool ParseData(string msg)
        {
            bool foundCommand = false;
            try
            {
                Util.Log("解析字符串 长度为:" + msg.Length);
                int commandEndIndex = msg.IndexOf("\n");

                bool cancontinue = false;
                while (commandEndIndex != -1)
                {
                    cancontinue = true;
                    Util.Log("发现回车 index=" + commandEndIndex);
                    //找到了结尾表示收到了一条完整的报文
                    string command = msg.Substring(0, commandEndIndex + 1);

                    Util.Log(String.Format("截取后 长度为:{0} command={1}", command.Length, command));
                    // sb starts with the same text as msg, so removing the same count keeps the
                    // two in step.
                    sb.Remove(0, commandEndIndex + 1);

                    Util.Log(String.Format("截取后 SB长度为:{0} sb={1}", sb.ToString().Length, sb.ToString()));
                    msg = msg.Substring(commandEndIndex + 1);
                    this.ProcessCommand(command.Replace("\n", ""));

                    commandEndIndex = msg.IndexOf("\n");
                    foundCommand = true;
                }

                if (!cancontinue)
                {
                    //没有发现回车，表示该消息没有接受完成
                    Util.Log("Warning" + this + " 此次消息未能解析");
                }
            }
            catch (Exception ex)
            {
                Util.Log("exception ex=" + ex.StackTrace);
                Util.Log(ex.StackTrace);
            }
            Util.Log("消息处理完毕");
            return foundCommand;
        }
        /// <summary>
        /// Process a incoming command
        /// </summary>
        /// <param name="command">The command to process.</param>
        /// <returns>Always returns true.</returns>
        private bool ProcessCommand(string command)
        {

            // Recognises login replies and klinedata replies by prefix; "historydata " lines and
            // any other lines are ignored.
            try
            {
                Util.Log(this + "开始处理消息，长度为:" + command.Length);

                if (command.StartsWith("loginsuccessful "))
                {
                    isAuthed = true;
                    if (this.hisQuoteLoginFeedbackCallBack != null)
                        this.hisQuoteLoginFeedbackCallBack(true, null, "用户验证成功!");
                }
                else if (command.StartsWith("loginerror "))
                {
                    this.isAuthed = false;
                    // The text after the prefix is passed on as the failure reason.
                    string reason = command.Substring("loginerror ".Length);
                    if (this.hisQuoteLoginFeedbackCallBack != null)
                    {
                        this.hisQuoteLoginFeedbackCallBack(false, null, reason);
                        // The connection is closed only when a callback was there to report the
                        // error.
                        this.Close();
                    }
                }
                else if (command.StartsWith("historydata "))
                {
                }
                else if (command.StartsWith("klinedata "))
                {
                    // Layout after the prefix: characters 0–7 are the start date, 8 is skipped,
                    // 9–16 are the end date, 17 is skipped and the rest are the rows. A shorter
                    // line throws on Substring and is only logged by the catch below.
                    string tmpstring = command.Substring("klinedata ".Length);
                    string startdatestring = tmpstring.Substring(0, 8);
                    tmpstring = tmpstring.Substring(9);
                    string enddatestring = tmpstring.Substring(0, 8);
                    tmpstring = tmpstring.Substring(9);
                    // Each reply takes the oldest pending request, whether or not it carries rows.
                    // A reply with no request pending is dropped. The lock keeps GetHistoryData
                    // off the queue and the held data meanwhile.
                    lock (lockObject)
                    {
                        if (this.tosentHisDataInfo.Count > 0)
                        {
                            ToSendHisDataInfoPacket sendhisdatainfopacket = this.tosentHisDataInfo.Dequeue();
                            if(tmpstring.Length>0)
                            {    
                                // The return value is the packet of this reply's bars alone, so
                                // the caller gets just them, and this.kp ends up holding that
                                // packet rather than the stored one.
                                kp = ProcessHistoryData(tmpstring, startdatestring, enddatestring);//处理接受的历史数据
                                sendhisdatainfopacket.reqCommObj.OnReceiveKLineDataCallBack(kp);
                            }
                           else
                                Util.Log("请求合约的Kline数据为空。");
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                Util.Log("excpetion:" + ex.Message);
                Util.Log(ex.StackTrace);
            }

            return true;

        }

        /// <summary>
        /// Rows are split on ';' and columns on '|'. Columns 0 and 1 identify the contract, column
        /// 2 is the time as "yyyyMMdd HH:mm:ss", and 3 to 10 are open, high, low, close, volume,
        /// amount, settlement and open interest. A row that throws is logged and skipped; for
        /// example the empty piece left by a trailing ';' has one column, so index 1 throws.
        /// </summary>
        private KLineDataPacket ProcessHistoryData(string linedatastring, string starttime, string endtime)
        {
            KLineDataPacket kp = new KLineDataPacket();

            char[] charArr1 = new char[] { ';' };//行
            string[] klineRows;

            string[] thisPriceString;//某合约的历史价格字符串数组
            klineRows = linedatastring.Split(charArr1);
            bool packetExists = false;
            foreach (string klineRow in klineRows)
            {
                try
                {
                    char[] charArr2 = new char[] { '|' };//列
                    thisPriceString = klineRow.Split(charArr2);


                    // Each row overwrites the contract, so the packet takes that of the last row
                    // that reached this line.
                    kp.codeInfo = API.GetCodeInfo2(thisPriceString[0], thisPriceString[1]);

                    KLineData kd = new KLineData();

                    DateTime time = System.DateTime.ParseExact(thisPriceString[2], "yyyyMMdd HH:mm:ss", null);
                    kd.Time = time;
                    // An empty close becomes NaN, and empty open, high, low and settlement values
                    // fall back to the close; empty volume and open interest become long.MaxValue,
                    // and an empty amount becomes NaN.
                    if (thisPriceString[6] == "")//收盘价格
                    {
                        kd.Close = double.NaN;
                    }
                    else
                    {
                        kd.Close = Convert.ToDouble(thisPriceString[6]);
                    }

                    if (thisPriceString[3] == "")//开盘价格
                    {
                        kd.Open = kd.Close;
                    }
                    else
                    {
                        kd.Open = Convert.ToDouble(thisPriceString[3]);
                    }

                    if (thisPriceString[4] == "")//最高价格
                    {
                        kd.MaxPrice = kd.Close;
                    }
                    else
                    {
                        kd.MaxPrice = Convert.ToDouble(thisPriceString[4]);
                    }

                    if (thisPriceString[5] == "")//最低价格
                    {
                        kd.MinPrice = kd.Close;
                    }
                    else
                    {
                        kd.MinPrice = Convert.ToDouble(thisPriceString[5]);
                    }


                    if (thisPriceString[7] == "")//成交量
                    {
                        kd.Total = long.MaxValue;
                    }
                    else
                    {
                        kd.Total = Convert.ToInt64(thisPriceString[7]);
                    }

                    if (thisPriceString[8] == "")//成交金额
                    {
                        kd.TotalMoney = double.NaN;
                    }
                    else
                    {
                        kd.TotalMoney = Convert.ToDouble(thisPriceString[8]);
                    }

                    if (thisPriceString[9] == "")//结算价
                    {
                        kd.Settlement = kd.Close;
                    }
                    else
                    {
                        kd.Settlement = Convert.ToDouble(thisPriceString[9]);
                    }


                    if (thisPriceString[10] == "")//持仓量
                    {
                        kd.PostionCnt = long.MaxValue;
                    }
                    else
                    {
                        kd.PostionCnt = Convert.ToInt64(thisPriceString[10]);
                    }

                    kp.klineDataList.Add(kd);//封装历史数据中的一条记录
                }
                catch (Exception ex)
                {
                    Util.Log("数据有误，不是有效数字" + ex.Message);
                }
            }

            // Adds the new bars to the stored packet for the same contract, if there is one, in
            // time order. The method still returns the newly parsed packet, while this.kp points
            // at the stored one.
            for (int i = 0; i < dataCollectionlist.Count; i++)
            {
                // Every stored packet whose CodeInfo matches under == receives a copy of the new
                // bars and is then re-sorted by Time.
                if (dataCollectionlist[i].CodeInfo == kp.codeInfo)
                {
                    foreach (KLineData aklinedata in kp.klineDataList)
                    {
                        dataCollectionlist[i].klineDataList.Add(aklinedata);
                    }
                    dataCollectionlist[i].klineDataList.Sort((a, b) => a.Time.CompareTo(b.Time));
                    packetExists = true;
                    this.kp = dataCollectionlist[i];
                }
            }

            if (!packetExists)
            {
                dataCollectionlist.Add(kp);
                this.kp = kp;
            }

            // Records the range from this reply on the stored packet, widening what it held.
            if (!packetExists || String.Compare(starttime, this.kp.Starttime) < 0)
                this.kp.Starttime = starttime;
            if (!packetExists || String.Compare(endtime, this.kp.Endtime) > 0)
                this.kp.Endtime = endtime;
            return kp;

        }


        /// <summary>
        /// Does nothing when there is no socket. isClosed is set before the socket is closed so
        /// ReadCallback sees it; isAuthed is left to Logout and the login replies.
        /// </summary>
        private void Close()
        {
            try
            {
                if (this.socket == null)
                    return;
                Util.Log("断开同" + this + "的连接");
                this.isClosed = true;
                this.socket.Close();
                this.socket = null;
            }
            catch (Exception ex)
            {
                Util.Log("excpetion:" + ex.Message);
                Util.Log(ex.StackTrace);

            }
        }

        /// <summary>
        /// Returns false only when not logged in, and true otherwise, even when the answer comes
        /// from stored data or the send fails. The yyyyMMdd strings are fixed width, so
        /// String.Compare orders them as dates. The stored range for the contract decides which
        /// days are asked for.
        /// </summary>
        public bool GetHistoryData(CodeInfo codeInfo, string startdate, string enddate, CommObj reqCommObj)
        {
            string senddataString = null;
            string senddataString2 = null;
            bool requestedBefore = false;//是否请求过该合约的数据
            if (!isAuthed)
            {
                Util.Log("该用户" + API.GetUsername() + "未认证");
                return false;
            }
            lock (lockObject)
            {

                for (int i = 0; i < this.dataCollectionlist.Count; i++)
                {
                    if (this.dataCollectionlist[i].CodeInfo == codeInfo)//如果已有该合约的信息
                    {
                        //已请求过的起始时间和结束时间
                        string serverstartdate = this.dataCollectionlist[i].Starttime;
                        string serverenddate = this.dataCollectionlist[i].Endtime;
                        // The day before the held start: a request that ends there does not fetch the
                        // held first day again.
                        string dayBeforeServerStart = DateTime.ParseExact(serverstartdate, "yyyyMMdd", System.Globalization.CultureInfo.CurrentCulture).AddDays(-1).ToString("yyyyMMdd");
                        /*判断请求的时间是否在之前某时刻已经请求过的时间段内*/
                        if (String.Compare(serverstartdate, startdate) <= 0 && String.Compare(serverenddate, enddate) >= 0)
                        {
                            //已拥有其数据，客户端无需向服务器请求。
                            Util.Log(codeInfo + "从" + startdate + "到" + enddate + "的数据已存在，无需从服务器请求。");
                            // The whole stored packet is passed, so it may hold bars outside the
                            // requested range.
                            reqCommObj.OnReceiveKLineDataCallBack(this.dataCollectionlist[i]);
                        }
                        else if (String.Compare(serverstartdate, startdate) > 0 && String.Compare(enddate, serverenddate) > 0)
                        {
                            // 请求的时间段覆盖了已有时间段的两端
                            //第一段数据的形式historydata code:market:startdate:dayBeforeServerStart
                            //第二段数据
                            DateTime dtServerEndDate = DateTime.ParseExact(serverenddate, "yyyyMMdd", System.Globalization.CultureInfo.CurrentCulture);//serverenddate格式yyyyMMdd
                            DateTime dayAfterServerEnd = dtServerEndDate.AddDays(1);
                            // Example with held days 10 to 20 and a request for days 5 to 25: this
                            // line asks for 5 to 9 and the next for 21 to 25.
                            senddataString = "historydata " + codeInfo.Code + ":" + codeInfo.ExchangeCode + ":" + startdate + ":" + dayBeforeServerStart;
                            senddataString2 = "historydata " + codeInfo.Code + ":" + codeInfo.ExchangeCode + ":" + dayAfterServerEnd.ToString("yyyyMMdd") + ":" + enddate;
                        }
                        else if (String.Compare(serverstartdate, startdate) <= 0 && String.Compare(serverenddate, enddate) < 0)
                        {
                            //终止时间超出已有时间段，则请求已有终止时间次日到请求终止时间的数据
                            // A start after the held end is asked for from the day after the held
                            // end as well, so the held range stays without a gap.
                            DateTime dtServerEndDate = DateTime.ParseExact(serverenddate, "yyyyMMdd", System.Globalization.CultureInfo.CurrentCulture);//serverenddate格式yyyyMMdd
                            DateTime dayAfterServerEnd = dtServerEndDate.AddDays(1);
                            senddataString = "historydata " + codeInfo.Code + ":" + codeInfo.ExchangeCode + ":" + dayAfterServerEnd.ToString("yyyyMMdd") + ":" + enddate;
                        }
                        else
                        {
                            //其他情况都发送客户端的起始时间到已有起始时间的前一天
                            senddataString = "historydata " + codeInfo.Code + ":" + codeInfo.ExchangeCode + ":" + startdate + ":" + dayBeforeServerStart;
                        }

                        requestedBefore = true;
                        // The stored range grows to take in the requested one, so what was held
                        // before stays held.
                        if (String.Compare(startdate, serverstartdate) < 0)
                            this.dataCollectionlist[i].Starttime = startdate;//更改该合约请求的起始时间
                        if (String.Compare(enddate, serverenddate) > 0)
                            this.dataCollectionlist[i].Endtime = enddate;//更改该合约请求的终止时间
                        break;
                    }
                }

                if (!requestedBefore)//列表中不存在该合约，可能是第一次请求
                {
                    senddataString = "historydata " + codeInfo.Code + ":" + codeInfo.ExchangeCode + ":" + startdate + ":" + enddate;
                }

                // Null only when the stored range already covered the request and the answer was
                // given above.
                if (senddataString == null)
                {
                    return true;
                }
                Util.Log("开始获取历史数据 msg=" + senddataString);
                byte[] datacontent;

                datacontent = Encoding.Default.GetBytes(senddataString + "\n");
                try
                {
                    Util.Log("调用之前tosentpacketlength 长度为:" + this.tosentpacketQ.Count);
                    // Each queued line gets a matching entry in tosentHisDataInfo, so replies,
                    // answered in order, find their caller.
                    this.tosentpacketQ.Enqueue(new ToSendPacket(datacontent));
                    this.tosentHisDataInfo.Enqueue(new ToSendHisDataInfoPacket(codeInfo, startdate, enddate, reqCommObj));
                    Util.Log("调用之后tosentpacketlength 长度为:" + this.tosentpacketQ.Count);
                    // When earlier packets are still queued, SendCallback sends this one once they
                    // finish.
                    if (this.tosentpacketQ.Count == 1)//如果之前队列为空，则直接发送
                        this.socket.BeginSend(datacontent, 0, datacontent.Length, 0, new AsyncCallback(SendCallback), this);
                    // The days after the held end go as a second request, sent like the first.
                    if (senddataString2 != null)
                    {
                        byte[] datacontent2 = Encoding.Default.GetBytes(senddataString2 + "\n");
                        this.tosentpacketQ.Enqueue(new ToSendPacket(datacontent2));
                        this.tosentHisDataInfo.Enqueue(new ToSendHisDataInfoPacket(codeInfo, startdate, enddate, reqCommObj));
                        // With the first packet still queued the count is at least 2 here, so this
                        // one waits for SendCallback.
                        if (this.tosentpacketQ.Count == 1)
                            this.socket.BeginSend(datacontent2, 0, datacontent2.Length, 0, new AsyncCallback(SendCallback), this);
                    }
                }
                catch (Exception ex)
                {
                    Util.Log(this + " exception:" + ex.Message);
                    Util.Log(ex.StackTrace);
                    // A failed send closes the connection, yet the queued entries stay and the
                    // method still returns true.
                    this.Close();
                }
            }
            return true;
        }
        /// <summary>
        /// Runs the blocking connect for the two-argument Connect; a failure is only logged, and
        /// the caller learns of it from Connected after Join.
        /// </summary>
        protected void ConnectThread()
        {
            try
            {
                this.socket.Connect(this.ipEndPoint);
            }
            catch (Exception ex)
            {
                Util.Log("exception:" + ex.Message);
                Util.Log("exception:" + ex.StackTrace);
            }
        }

    }
}
