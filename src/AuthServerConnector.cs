/*
 * Keeps one TCP connection to the authentication server and exchanges line-based text with it:
 * every request is a keyword, a space and arguments ended by '\n', encoded with Encoding.Default.
 * Connect opens the socket, then OnConnectCallBack queues the login line and starts the receive
 * loop. In that loop ReadCallback decodes bytes into sb, ParseData cuts out complete lines, and
 * ProcessCommand routes each line by its keyword prefix to the delegate stored by the latest
 * matching request. Outgoing lines go through a locked queue: EnqueueToSend tells the caller
 * whether to send at once, and SendCallback finishes partial sends and starts the next packet.
 * Close resets the socket and the authentication state, and a reset read starts a background
 * reconnect to the last endpoint.
 */
using KiiikCommon;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net.Sockets;
using System.Net;
using System.Threading;
using plc;

namespace NewHQData
{
    //与认证服务器的通讯类
    class AuthServerConnector
    {
        /// <summary>
        /// Size in bytes of the single receive buffer, and also the value given to the socket's
        /// ReceiveBuffer option in Connect, so one read can return up to 1,460,000 bytes.
        /// </summary>
        public const int BufferSize = 1460000;
        //一次发送的字节数
        public const int SendBufferSize = 1460;

        /// <summary>
        /// Null until Connect creates it, and set back to null by Close; every send and receive
        /// path reads this field, so a call made after Close reaches a null socket and ends in its
        /// own catch block.
        /// </summary>
        Socket socket = null;
        /// <summary>
        /// Starts true, turns false only after EndConnect succeeds, and turns true again in Close;
        /// ReadCallback drops data while it is true, and ReconnectThreadProc polls it to see
        /// whether an attempt connected.
        /// </summary>
        bool isClosed = true;
        private bool isAuthed = false;//是否已经认证

        /// <summary>
        /// Becomes true when a loginsuccessful line arrives, and false again on loginerror or
        /// whenever Close tears down an existing socket.
        /// </summary>
        public bool IsAuthed
        {
            get { return isAuthed; }
        }

        /// <summary>
        /// The trailing space is part of the prefix, so a line starting "plugindownloadrights "
        /// never matches it and reaches its own branch in ProcessCommand.
        /// </summary>
        const string PLUGINDOWNLOAD_TAG = "plugindownload ";

        /// <summary>
        /// Read from NewHQManager on every access, so the login line carries whatever name is
        /// current at the moment the connection completes.
        /// </summary>
        private string Username
        {
            get { return NewHQManager.GetUsername(); }
        }

        /// <summary>
        /// Exact, case-sensitive comparison, so only the literal lowercase "guest" counts.
        /// </summary>
        private bool IsDefaultUser
        {
            get { return Username.Equals("guest"); }
        }

        /// <summary>
        /// Computed from NewHQManager.password through Util.GetMD5 on each read; the login line
        /// carries this value rather than the stored text, and SendData masks the whole login line
        /// in the log.
        /// </summary>
        private string Password
        {
            get { return Util.GetMD5(NewHQManager.password); }

        }
 

        //to send 队列
        Queue<ToSendPacket> tosentpacketQ;
        /// <summary>
        /// Each request method overwrites its family's delegate before sending, and ProcessCommand
        /// calls whatever delegate is stored when the reply arrives, so overlapping requests of one
        /// family all answer through the delegate given last.
        /// </summary>
        NewHQManager.AuthServerLoginFeedbackCallBack authServerLoginFeedbackCallBack;
        //断开事件的回调函数
        NewHQManager.AuthServerDisconnectedCallBack authServerDisconnectCallBack;
        //服务器踢走事件的回调函数
        NewHQManager.AuthServerKickoutCallBack authServerKickoutCallBack;
        //插件查询回调函数
        NewHQManager.PluginInfoCallBack pluginfoCallBack;
        //插件下载回调函数
        NewHQManager.PluginDownloadCallBack pluginDownloadCallBack;
        //插件权限回调函数
        NewHQManager.PluginRightsCallBack pluginRightsCallBack;
        //请求插件下载权限回调函数
        NewHQManager.ReqPluginDownloadRightsCallBack pluginDownloadRightsCallBack;

        //侃涨跌查询回调
        API.KanzhangdieUserCallBack akanzhangdieuserCallBack;
        //侃涨跌详细信息回调
        API.KanZhangDieInfoCallBack akanzhangDieInfoCallBack;


        private object receiveLockObj = new object();
        //发送队列的锁
        private object sendLockObj = new object();
        /// <summary>
        /// Reused by every receive; only one BeginReceive is pending at a time, because
        /// ReadCallback starts the next one only after the current bytes are decoded and parsed.
        /// </summary>
        byte[] buffer = new byte[BufferSize];
        /// <summary>
        /// Holds decoded text that has not yet reached a '\n'; ParseData removes each complete line
        /// from the front, so after parsing only an unterminated tail is left here.
        /// </summary>
        StringBuilder sb = new StringBuilder();
        //keeps the bytes of a character split between two reads until the rest arrives
        Decoder decoder = Encoding.Default.GetDecoder();

        /// <summary>
        /// Used only by SendDataFromTo for follow-up chunks; the next chunk is issued from
        /// SendCallback after EndSend, so only one chunk occupies this buffer at a time.
        /// </summary>
        byte[] sendBuffer = new byte[SendBufferSize];

        private Guid guid = Guid.NewGuid();
        public AuthServerConnector()
        {
        }

        /// <summary>
        /// Remembered so that ReconnectThreadProc can call Connect again with the same endpoint and
        /// the same callbacks.
        /// </summary>
        private IPEndPoint lastIPEndpoint;
        /// <summary>
        /// 连接服务器
        /// </summary>
        /// <param name="ipendpoint"></param>
        public void Connect(IPEndPoint ipendpoint,
            NewHQManager.AuthServerLoginFeedbackCallBack function,
            NewHQManager.AuthServerDisconnectedCallBack disconnectFunction,
            NewHQManager.AuthServerKickoutCallBack authServerKickOutFunction
            )
        {
            //最好把之前的连接关掉
            this.Close();

            // Close has already run with the previous callbacks still stored, so any disconnect
            // notice goes to the old disconnect callback; only after that are the new callbacks
            // recorded.
            lastIPEndpoint = ipendpoint;
            this.authServerLoginFeedbackCallBack = function;
            this.authServerDisconnectCallBack = disconnectFunction;
            this.authServerKickoutCallBack = authServerKickOutFunction;
            Util.Log("连接认证服务器:" + ipendpoint);
       
            // Close always leaves socket null, so every Connect builds a fresh socket here.
            if (socket == null)
            {
                socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.Debug, true);
                // With lingering disabled, closing the socket returns at once instead of waiting
                // for unsent data.
                socket.LingerState = new LingerOption(false, 0);

                // Matches the socket's receive buffer to the size of the buffer array handed to
                // BeginReceive.
                socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveBuffer, BufferSize);
                
                Util.Log("socket已经生成了");
            }
            // The socket itself is the async state, so OnConnectCallBack ends the connect on the
            // exact socket that began it; the wait handle goes to NewHQManager.GoWait together
            // with ConnectTimeOut.
            var result = socket.BeginConnect(ipendpoint, new AsyncCallback(OnConnectCallBack), socket);
            NewHQManager.GoWait(result.AsyncWaitHandle,
                new TimeOutManager.TimeOutFunction(ConnectTimeOut));

        }

        /// <summary>
        /// 连接超时 
        /// </summary>
        private void ConnectTimeOut()
        {
            //告诉主窗口登录失败
            this.authServerLoginFeedbackCallBack(false, null, "连接超时");
        }

        //连接回调
        private void OnConnectCallBack(IAsyncResult iar)
        {
            // Taken from the state given to BeginConnect rather than from the field, so the
            // connect that started this callback is the one that is ended.
            Socket client = (Socket)iar.AsyncState;
            //连接成功
            try
            {
                // Throws when the connection could not be made; the catch then reports a failed
                // login, isClosed stays true, and the socket stays assigned until the next Connect
                // closes it.
                client.EndConnect(iar);
                // Must turn false before the first read is posted, or ReadCallback would discard
                // incoming data; ReconnectThreadProc treats this flag as the sign that a reconnect
                // worked.
                isClosed = false;
                //what an earlier connection left half received does not belong to this one
                sb.Clear();
                decoder.Reset();
                // A fresh queue per connection drops any packets still waiting from the old
                // socket; it must exist before SendData, which enqueues into it.
                this.tosentpacketQ = new Queue<ToSendPacket>();
                //发送登陆信息
                SendData("login " + Username + ":" + Password);
                // Receiving begins only after the login line is queued, and the replies to it
                // arrive through ReadCallback.
                BeginReceivePacket();
            }
            catch (Exception ex)
            {
                // Connection failures go through the login feedback callback, not the disconnect
                // callback, so the caller sees them as a failed login.
                Util.Log("exception:" + ex.Message);
                Util.Log(ex.StackTrace);
                //告诉主窗口登录失败
                this.authServerLoginFeedbackCallBack(false, null, ex.Message);
            }
        }

        /// <summary>
        /// 下载插件
        /// </summary>
        /// <param name="name"></param>
        /// <param name="aPluginDownloadCallBack"></param>
        public void DownloadPlugin(string name, NewHQManager.PluginDownloadCallBack aPluginDownloadCallBack)
        {
            Util.Log("开始下载插件 name=" + name);

            // Replaces any earlier download delegate; the reply is delivered through
            // ProcessPluginDownload, either from a complete line or from an unterminated buffer in
            // ParseData.
            this.pluginDownloadCallBack = aPluginDownloadCallBack;

            string msg = PLUGINDOWNLOAD_TAG + name;
            // The '\n' ends the request line; a name that itself contains '\n' would split the
            // request into two lines.
            byte[] sendContent = Encoding.Default.GetBytes(msg + "\n");
            try
            {
                // When EnqueueToSend returns true the queue was empty, so this packet goes out
                // whole right now; otherwise SendCallback sends it later, in chunks of at most
                // SendBufferSize bytes, after the packets ahead of it.
                bool sendNow = this.EnqueueToSend(sendContent);
                if (sendNow)
                    this.socket.BeginSend(
                         sendContent, 0, sendContent.Length, SocketFlags.None,
                              new AsyncCallback(SendCallback), this
                                  );
            }
            catch (Exception ex)
            {
                Util.Log(this + " exception:" + ex.Message);
                Util.Log(ex.StackTrace);
                // Any failure here, including a null queue before the first connection or a null
                // socket after Close, drops the connection through Close with disconnect feedback.
                this.Close();
            }
        }

        /// <summary>
        /// 搜索插件
        /// </summary>
        /// <param name="text"></param>
        public void SearchPluginInfo(string text, NewHQManager.PluginInfoCallBack aPluginfoCallBack, AsyncCallback sendcallbackfunction = null)
        {
           
            // Sends "pluginSearch <text>", and the reply line with the same prefix is passed to
            // pluginfoCallBack without its keyword.
            string msg = "pluginSearch " + text;
            Util.Log("开始搜索特定插件信息 msg=" + msg);
            byte[] sendContent = Encoding.Default.GetBytes(msg + "\n");

            // Shares pluginfoCallBack with the info, rank, score, screenshot and comment requests,
            // so replies of all six families reach whichever delegate was stored last.
            this.pluginfoCallBack = aPluginfoCallBack;
            try
            {
                // Reading tosentpacketQ.Count throws before the first connection has created the
                // queue; that exception lands in the catch below and closes the connection.
                Util.Log("调用之前tosentpacketlength 长度为:" + tosentpacketQ.Count);
                bool sendNow = this.EnqueueToSend(sendContent);
                Util.Log("调用之后tosentpacketlength 长度为:" + tosentpacketQ.Count);
                // A caller-supplied callback replaces SendCallback for this first send only;
                // SendCallback then does not run for this packet, so the queue head advances only
                // if the supplied callback drives it, and a packet that waits in the queue is
                // later sent with SendCallback regardless.
                if (sendcallbackfunction == null)
                {
                    sendcallbackfunction = new AsyncCallback(SendCallback);
                }
                // Only the caller that turned the queue from empty to one packet starts a send,
                // which keeps a single BeginSend chain running per connection.
                if (sendNow)
                    this.socket.BeginSend(
                       sendContent, 0, sendContent.Length, SocketFlags.None,
                            sendcallbackfunction, this
                                );

            }
            catch (Exception ex)
            {
                Util.Log(this + " exception:" + ex.Message);
                Util.Log(ex.StackTrace);
                //断开连接
                this.Close();
            }
        }

        public void GetPluginScreenshot(string name , Int32 Tag , string username ,NewHQManager.PluginInfoCallBack aPluginfoCallBack, AsyncCallback sendcallbackfunction = null)
        {
            // Fields are separated by single spaces in the order Tag, username, name, so a space
            // inside username moves the later fields along.
            string msg = "pluginImage " + Tag + " " + username + " " + name;
            Util.Log("开始搜索特定插件信息 msg=" + msg);
            byte[] sendContent = Encoding.Default.GetBytes(msg + "\n");

            this.pluginfoCallBack = aPluginfoCallBack;
            try
            {
                Util.Log("调用之前tosentpacketlength 长度为:" + tosentpacketQ.Count);
                bool sendNow = this.EnqueueToSend(sendContent);
                Util.Log("调用之后tosentpacketlength 长度为:" + tosentpacketQ.Count);
                if (sendcallbackfunction == null)
                {
                    sendcallbackfunction = new AsyncCallback(SendCallback);
                }
                if (sendNow)
                    this.socket.BeginSend(
                       sendContent, 0, sendContent.Length, SocketFlags.None,
                            sendcallbackfunction, this
                                );

            }
            catch (Exception ex)
            {
                Util.Log(this + " exception:" + ex.Message);
                Util.Log(ex.StackTrace);
                //断开连接
                this.Close();
            }
        }

        public void GetPluginScore(string Pluginname,Int32 start,Int32 count,NewHQManager.PluginInfoCallBack aPluginfoCallBack, AsyncCallback sendcallbackfunction = null)
        {
            // Converts a page number into a row offset: start 2 with count 10 sends an offset of
            // 20, and the line becomes "pluginScore <name> 20 10".
            Int32 start_sql = start * count;
            string msg = "pluginScore " + Pluginname + " " + start_sql + " " + count;
            Util.Log("开始搜索特定插件信息 msg=" + msg);
            byte[] sendContent = Encoding.Default.GetBytes(msg + "\n");

            this.pluginfoCallBack = aPluginfoCallBack;
            try
            {
                Util.Log("调用之前tosentpacketlength 长度为:" + tosentpacketQ.Count);
                bool sendNow = this.EnqueueToSend(sendContent);
                Util.Log("调用之后tosentpacketlength 长度为:" + tosentpacketQ.Count);
                if (sendcallbackfunction == null)
                {
                    sendcallbackfunction = new AsyncCallback(SendCallback);
                }
                if (sendNow)
                    this.socket.BeginSend(
                       sendContent, 0, sendContent.Length, SocketFlags.None,
                            sendcallbackfunction, this
                                );

            }
            catch (Exception ex)
            {
                Util.Log(this + " exception:" + ex.Message);
                Util.Log(ex.StackTrace);
                //断开连接
                this.Close();
            }
        }

        //吐槽
        public void PluginInsertComment(string username,string Pluginname , string rate,string comment,string dateTime , NewHQManager.PluginInfoCallBack apluginfoCallback, AsyncCallback sendcallbackfunction = null)
        {
            // Fields are joined with '|', so a '|' inside any value adds an extra separator, and a
            // '\n' inside the comment text ends the request line early.
            string msg = "pluginInsertComment " + username +"|" +Pluginname + "|" + rate + "|" + comment + "|" + dateTime;

            Util.Log("开始搜索特定插件信息 msg=" + msg);

            byte[] sendContent = Encoding.Default.GetBytes(msg + "\n");

            this.pluginfoCallBack = apluginfoCallback;
            try
            {
                Util.Log("调用之前tosentpacketlength 长度为:" + tosentpacketQ.Count);
                bool sendNow = this.EnqueueToSend(sendContent);
                Util.Log("调用之后tosentpacketlength 长度为:" + tosentpacketQ.Count);
                if (sendcallbackfunction == null)
                {
                    sendcallbackfunction = new AsyncCallback(SendCallback);
                }
                if (sendNow)
                    this.socket.BeginSend(
                       sendContent, 0, sendContent.Length, SocketFlags.None,
                            sendcallbackfunction, this
                                );

            }
            catch (Exception ex)
            {
                Util.Log(this + " exception:" + ex.Message);
                Util.Log(ex.StackTrace);
                //断开连接
                this.Close();
            }

        }

        public void GetPluginRank(Int32 start, Int32 count, NewHQManager.PluginInfoCallBack aPluginfoCallBack, AsyncCallback sendcallbackfunction = null)
        {
            // Sends start and count separated by ':', for example "pluginRank 0:20"; unlike
            // GetPluginScore, start is passed through as given.
            string msg = "pluginRank " + start + ":" + count;
            Util.Log("开始获取插件信息 msg=" + msg);
            byte[] sendContent = Encoding.Default.GetBytes(msg + "\n");

            this.pluginfoCallBack = aPluginfoCallBack;
            try
            {
                Util.Log("调用之前tosentpacketlength 长度为:" + tosentpacketQ.Count);
                bool sendNow = this.EnqueueToSend(sendContent);
                Util.Log("调用之后tosentpacketlength 长度为:" + tosentpacketQ.Count);
                if (sendcallbackfunction == null)
                {
                    sendcallbackfunction = new AsyncCallback(SendCallback);
                }
                if (sendNow)
                    this.socket.BeginSend(
                       sendContent, 0, sendContent.Length, SocketFlags.None,
                            sendcallbackfunction, this
                                );

            }
            catch (Exception ex)
            {
                Util.Log(this + " exception:" + ex.Message);
                Util.Log(ex.StackTrace);
                //断开连接
                this.Close();
            }
        }

        /// <summary>
        /// 获得插件信息
        /// </summary>
        public void GetPluginInfo(int type , int start , int count, NewHQManager.PluginInfoCallBack aPluginfoCallBack, AsyncCallback sendcallbackfunction = null )
        {
            // Sends type, start and count separated by ':', for example "pluginfo 1:0:20"; the
            // reply arrives under the prefix "plugininfo ".
            string msg = "pluginfo " + type + ":" + start + ":" + count;
            Util.Log("开始获取插件信息 msg=" + msg);
            byte[] sendContent = Encoding.Default.GetBytes(msg + "\n");
            
            this.pluginfoCallBack = aPluginfoCallBack;
            try
            {
                Util.Log("调用之前tosentpacketlength 长度为:" + tosentpacketQ.Count);
                bool sendNow = this.EnqueueToSend(sendContent);
                Util.Log("调用之后tosentpacketlength 长度为:" + tosentpacketQ.Count);
                if (sendcallbackfunction == null)
                {
                    sendcallbackfunction = new AsyncCallback(SendCallback);
                }
                if (sendNow)
                    this.socket.BeginSend(
                       sendContent, 0, sendContent.Length, SocketFlags.None,
                            sendcallbackfunction, this
                                );

            }
            catch (Exception ex)
            {
                Util.Log(this + " exception:" + ex.Message);
                Util.Log(ex.StackTrace);
                //断开连接
                this.Close();
            }
        }

        /// <summary>
        /// 加入发送队列。Returns true when nothing else is being sent, so the caller sends the
        /// packet now; otherwise SendCallback sends it when the packets ahead of it are out.
        /// </summary>
        private bool EnqueueToSend(byte[] sendContent)
        {
            lock (sendLockObj)
            {
                this.tosentpacketQ.Enqueue(new ToSendPacket(sendContent));
                // Count is checked under the same lock that SendCallback uses to dequeue, so
                // exactly one caller sees the queue go from 0 to 1; with one packet still sending,
                // a new one makes the count 2 and returns false.
                return this.tosentpacketQ.Count == 1;
            }
        }

        /// <summary>
        /// Shared by the login step: the packet is queued like any other and sent at once only when
        /// the queue was empty.
        /// </summary>
        private void SendData(string msg, AsyncCallback sendcallbackfunction = null)
        {
            // Any line beginning "login " is logged as "login ***", so the credentials never reach
            // the log.
            Util.Log(this + " msg=" + (msg.StartsWith("login ") ? "login ***" : msg));
            byte[] sendContent = Encoding.Default.GetBytes(msg + "\n");
            try
            {
                bool sendNow = this.EnqueueToSend(sendContent);
                // Falls back to SendCallback, which owns the chunked sending and the dequeueing of
                // finished packets.
                if (sendcallbackfunction == null)
                {
                    sendcallbackfunction = new AsyncCallback(SendCallback);
                }
                if (sendNow)
                    this.socket.BeginSend(
                       sendContent, 0, sendContent.Length, SocketFlags.None,
                            sendcallbackfunction, this
                                );

            }
            catch (Exception ex)
            {
                Util.Log(this + " exception:" + ex.Message);
                Util.Log(ex.StackTrace);
                this.Close();
            }
        }

        /// <summary>
        /// 从startIndex开始发送最多SendBufferSize字节的数据
        /// </summary>
        /// <param name="sendContent"></param>
        /// <param name="startIndex"></param>
        /// <param name="sendcallbackfunction"></param>
        /// <returns>true 成功  false失败</returns>
        private bool SendDataFromTo(byte[] sendContent, int startIndex, AsyncCallback sendcallbackfunction)
        {
            // Fixed at SendBufferSize, so the count check below only trims it at the end of the
            // array.
            int count = SendBufferSize;
            Util.Log("sendContent length=" + sendContent.Length);

            // A negative start index is refused and reported through the false result, which
            // SendCallback turns into an exception and a disconnect.
            if (startIndex < 0 || count <= 0)
            {
                Util.Log("startIndex=" + startIndex + " count=" + count);
                return false;
            }
            //check count 如果startIndex+count之和超过了sendContent的范围
            if (startIndex + count > sendContent.Length)
            {
                // Trims the last chunk to what remains: a 4000-byte packet at index 3920 sends 80
                // bytes instead of 1460.
                count = sendContent.Length - startIndex;
            }

            // Reached when startIndex is at or past the end of the array, so there is nothing left
            // to send.
            if (count <= 0)
            {
                Util.Log("count=" + count + ",count<0");
                return false;
            }
            //复制到buffer中
            Array.Copy(sendContent, startIndex, sendBuffer, 0, count);
            // The state object is this connector, which SendCallback checks by reference before
            // ending the send.
            socket.BeginSend(sendBuffer, 0, count, SocketFlags.None,
                               sendcallbackfunction, this);
            return true;
        }

        /// <summary>
        /// Runs after every BeginSend issued with it; it ends the send and either moves the head
        /// packet forward or removes it and starts the next queued packet from offset 0.
        /// </summary>
        public void SendCallback(IAsyncResult ar)
        {
            Util.Log("异步发送了数据:" + this);
            try
            {
                //check  state
                AuthServerConnector current = ar.AsyncState as AuthServerConnector;
                // The state must be this instance; a mismatch closes the connection with
                // disconnect feedback.
                if (!object.ReferenceEquals(current, this))
                {
                    Util.Log("异步发送了数据 错误，AsyncState与当前对象不符合");
                    this.Close();
                    return;
                }
                // The socket is null when Close ran while the send was pending; the callback then
                // ends quietly, leaving the queue untouched.
                if (current.socket == null)
                {
                    Util.Log("错误 current.socket为空");
                    return;
                }
                // Returns how many bytes of this send went out; the comparison below uses that
                // count against the head packet's unsent remainder.
                int count = current.socket.EndSend(ar);
                if (count < 0)
                {
                    Util.Log("异步发送了数据 错误，已经发送的字节数小于0");
                    this.Close();
                    return;
                }

                // Holding sendLockObj keeps EnqueueToSend from judging the queue empty while the
                // head packet is being removed or advanced.
                lock (sendLockObj)
                {
                    // The head is always the packet in flight, because packets leave the queue
                    // only here and only after their last byte is sent.
                    ToSendPacket currentpacket = tosentpacketQ.Peek();
                    Util.Log("总共需要发送:" + currentpacket.content.Length + "字节的数据");
                    //如果到达了最后
                    if (count == currentpacket.content.Length - currentpacket.sentIndex)
                    {
                        Util.Log("成功发送了:" + count + " 字节的数据到" + this);
                        // The finished packet leaves the queue, and any next packet starts from
                        // offset 0 through SendDataFromTo, so it goes out in chunks of at most
                        // 1460 bytes.
                        this.tosentpacketQ.Dequeue();
                        //检查是否还有数据要发送
                        if (tosentpacketQ.Count != 0)
                        {
                            // A packet that was queued behind others is sent from here, never by
                            // the method that queued it.
                            currentpacket = tosentpacketQ.Peek();
                            //如果发送失败
                            if (!this.SendDataFromTo(currentpacket.content, 0,
                                new AsyncCallback(SendCallback)))
                            {
                                throw new Exception("发送数据错误");
                            }
                        }
                    }
                    else
                    {
                        if (count < 0)
                        {
                            Util.Log("异步发送了数据 错误，发送的字节数为:" + count);
                            this.Close();
                            return;
                        }

                        // Tracing a 4000-byte packet first sent whole: EndSend reports 1000, so
                        // sentIndex becomes 1000 and 1460 bytes follow; those bring it to 2460,
                        // the next 1460 to 3920, and the final 80 match the remainder, which
                        // dequeues the packet.
                        currentpacket.sentIndex += count;
                        Util.Log("成功发送了:" + count + " 字节的数据到" + this + " 总共发送了:" + currentpacket.sentIndex + "字节的数据");
                        //发送对应的数据
                        if (!this.SendDataFromTo(currentpacket.content, currentpacket.sentIndex,
                            new AsyncCallback(SendCallback)))
                        {
                            throw new Exception("发送数据错误");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures from EndSend or SendDataFromTo end up here; the socket is closed
                // without Close's own notice, and the disconnect callback is called directly
                // instead.
                Util.Log("excpetion ex=" + ex.Message);
                Util.Log(ex.StackTrace);
                //关闭socket
                this.Close(false);
                //回调通知
                if (authServerDisconnectCallBack != null)
                {
                    authServerDisconnectCallBack("连接断开");
                }
                else
                {
                    Util.Log("authServerDisconnectCallBack 为空");
                }
                return;
            }
        }

        /// <summary>
        /// 关闭连接
        /// </summary>
        /// <param name="bNeedMsgFeedBack"></param>
        private void Close(bool bNeedMsgFeedBack = true)
        {
            // Safe to call repeatedly: once socket is null, the return inside the try leaves the
            // method before the callback block, so no second disconnect notice is sent.
            try
            {
                if (this.socket == null)
                {
                    return;
                }
                Util.Log("断开同" + this + "的连接");
                isClosed = true;
                // Authentication is tied to the socket, so any close clears it.
                this.isAuthed = false;
                // Closing the socket makes pending BeginReceive and BeginSend calls complete;
                // their callbacks then see isClosed or a null socket.
                this.socket.Close();
                this.socket = null;
            }
            catch (Exception ex)
            {
                Util.Log("excpetion:" + ex.Message);
                Util.Log(ex.StackTrace);
            }
            // Callers that report the loss themselves, such as ReadCallback and SendCallback, pass
            // false so the disconnect callback fires only once.
            if (this.authServerDisconnectCallBack != null)
            {
                if (bNeedMsgFeedBack)
                {
                    this.authServerDisconnectCallBack("连接断开");
                }
            }
        }
        /// <summary>
        /// 退出 
        /// </summary>
        public void Logout()
        {
            // Passes true, so the disconnect callback is told even for a deliberate logout.
            Util.Log("退出");
            this.Close(true);
        }
        /// <summary>
        /// 获取远程主机名称
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // Used in nearly every log line, so it must not throw: a null socket or an unreadable
            // RemoteEndPoint both yield "[]".
            try
            {
                if (socket != null)
                {
                    // RemoteEndPoint throws once the socket is closed or not connected, which the
                    // catch turns into "[]".
                    return "[" + this.socket.RemoteEndPoint + "]";
                }
                else
                {
                    Util.Log("socket为空");
                }
            }
            catch (Exception ex)
            {
                Util.Log("exception:" + ex.Message);
                Util.Log(ex.StackTrace);
                return "[]";
            }
            return "[]";
        }

        /// <summary>
        /// Posts one read into buffer; ReadCallback calls this again after each successful read, so
        /// the receive loop lasts as long as reads keep returning data.
        /// </summary>
        public void BeginReceivePacket()
        {
            if (this.socket == null)
            {
                Util.Log("错误 socket为空");
                return;
            }
            try
            {
                Util.Log("开始异步接收数据 remote=" + this);
                Util.Log("目前不存在BeginReceive的计数，开始调用BeginReceive");
                // Reads up to BufferSize bytes into the shared buffer starting at 0; this is safe
                // to repeat only because the earlier read has already been decoded.
                this.socket.BeginReceive(this.buffer, 0, BufferSize, SocketFlags.None,
                       new AsyncCallback(ReadCallback), this);
            }
            catch (Exception ex)
            {
                Util.Log("remote=" + this + " exception" + ex.Message);
                Util.Log(ex.StackTrace);
                Util.Log("连接已经断开:" + this);
                // A failure to post the read counts as a disconnect: the socket is closed quietly,
                // then the disconnect callback is called directly.
                this.Close(false);
                //回调通知
                if (authServerDisconnectCallBack != null)
                {
                    authServerDisconnectCallBack("连接断开");
                }
                else
                {
                    Util.Log("authServerDisconnectCallBack 为空");
                }
                return;
            }
        }

        //读取回调
        public void ReadCallback(IAsyncResult ar)
        {
            // Completes one read: it decodes the bytes, appends them to sb, runs ParseData and
            // posts the next read, or treats zero bytes or an exception as a lost connection.
            Util.Log("异步接收到数据:" + this);
            // After Close, a pending read still completes; this check drops it without posting
            // another read or calling any callback.
            if (isClosed)
            {
                return;
            }
            try
            {
                AuthServerConnector current = ar.AsyncState as AuthServerConnector;
                // The state given to BeginReceive must be this instance; a mismatch closes with
                // disconnect feedback.
                if (!object.ReferenceEquals(current, this))
                {
                    Util.Log("异步接收数据 错误，AsyncState与当前对象不符合");
                    this.Close();
                    return;
                }

                // Uses the field; if Close has nulled it meanwhile, the resulting exception takes
                // the disconnect path below.
                int count = socket.EndReceive(ar);
                Util.Log(this + " 此次读取到了" + count + "字节");
                if (count > 0)
                {
                    // The decoder keeps an incomplete trailing character from this read, so the
                    // char array holds only whole characters and can be shorter than count.
                    char[] chars = new char[decoder.GetCharCount(this.buffer, 0, count)];
                    decoder.GetChars(this.buffer, 0, count, chars, 0);
                    string strTemp = new string(chars);
                    Util.Log("此次读取到的内容为:" + strTemp);
                    Util.Log("之前的SB的长度为:" + sb.ToString().Length);
                    // Appending before parsing lets a line split across two reads join up:
                    // "plugin" now and "info x\n" later parse as one line.
                    sb.Append(strTemp);
                    Util.Log(this + " 往SB中添加了" + count + "字节");
                    Util.Log("此时sb中总字符数为:" + sb.ToString().Length);
                    // ParseData gets a snapshot of sb but removes the lines it handles from sb
                    // itself, so only the unterminated tail stays for the next read.
                    ParseData(sb.ToString());
                    //schedule receive again
                    this.BeginReceivePacket();
                }
                else
                {
                    //0 bytes read
                    throw new Exception(this + " 收到字节数<0");
                }
            }
            catch (Exception ex)
            {
                Util.Log(this + " exception:" + ex.Message);
                Util.Log(ex.StackTrace);
                Util.Log(this + "连接已经断开");
                // Zero bytes read means the peer closed; that case and any other exception close
                // quietly and then notify once through the disconnect callback.
                this.Close(false);
                //回调通知
                if (authServerDisconnectCallBack != null)
                {
                    authServerDisconnectCallBack("连接断开");
                }
                else 
                {
                    Util.Log("authServerDisconnectCallBack 为空");
                }
                // Only a connection reset starts a reconnect; a clean close with zero bytes or any
                // other error leaves the connection down.
                if (ex is SocketException)
                {
                    SocketException socketex = ex as SocketException;
                    if (socketex.SocketErrorCode == SocketError.ConnectionReset)
                    {
                        // Runs after the disconnect notice, on its own thread, so this callback
                        // returns at once.
                        this.BeginReconnect();
                        

                    }
                }

                return;
            }  

        }

        /// <summary>
        /// Reconnecting involves sleeping, so it runs on a new thread instead of the socket
        /// callback thread.
        /// </summary>
        private void BeginReconnect()
        {
            Util.Log("开始重连");
            //进入重连线程
            Thread ReconnectThread = new Thread(ReconnectThreadProc);
            // A background thread does not keep the process alive if the application exits
            // mid-retry.
            ReconnectThread.IsBackground = true;
            ReconnectThread.Start();
        }

        /// <summary>
        /// Makes at most three attempts; each waits 5 seconds, stops if isClosed has turned false,
        /// and otherwise waits 5 more, so attempts start about 10 seconds apart.
        /// </summary>
        private void ReconnectThreadProc()
        {
            Util.Log("重连线程开始");
            //close
            this.Close();
            //sleep 5 sec
            for (int i = 0; i < 3; i++)
            {
                // Reuses the endpoint and callbacks from the last Connect; each call first closes
                // any socket left by a failed attempt, which fires the disconnect callback again.
                this.Connect(this.lastIPEndpoint, this.authServerLoginFeedbackCallBack,
                    this.authServerDisconnectCallBack, this.authServerKickoutCallBack);
                Thread.Sleep(5000);
                // isClosed turns false as soon as EndConnect succeeds, before the login reply, so
                // success here means connected, not yet authenticated.
                if (!isClosed) return;
                Thread.Sleep(5000);
            }
        }

        /// <summary>
        /// Splits msg at each '\n' and hands every complete line, without its '\n', to
        /// ProcessCommand; returns whether at least one line was handled.
        /// </summary>
        private bool ParseData(string msg)
        {
            bool bProcessedCommand = false;
            try
            {
                Util.Log("解析字符串 长度为:" + msg.Length);
                //检查是否有回车
                int index = msg.IndexOf("\n");
                bool bCrFlag = false;
                while (index != -1)
                {
                    bCrFlag = true;
                    Util.Log("发现回车 index=" + index);
                    // The cut includes the '\n', so exactly the same length is removed from the
                    // front of sb, keeping sb and msg in step.
                    string command = msg.Substring(0, index + 1);
                    Util.Log("截取后 长度为:" + command.Length + " command=" + command);
                    //去除主串
                    sb.Remove(0, index + 1);
                    Util.Log("截取后 SB长度为:" + sb.ToString().Length + " sb=" + sb.ToString());
                    // Only the local copy is shortened here; the next IndexOf searches what
                    // follows the line just handled.
                    msg = msg.Substring(index + 1);
                    //处理该命令
                    this.ProcessCommand(command.Replace("\n", ""));
                    bProcessedCommand = true;
                    //再进行下一轮的检查
                    index = msg.IndexOf("\n");
                }
                // Reached only when the whole buffer holds no '\n' at all; a tail left after at
                // least one complete line is never inspected here.
                if (!bCrFlag)
                {
                    Util.Log("Warning" + this + " 此次消息未能解析");
                    // A download reply still lacking its '\n' is handed over as it stands;
                    // ProcessPluginDownload hands over the content only when the received length
                    // matches the announced one, and the text stays in sb, so the next read
                    // appends to it and the prefix is checked again.
                    if (msg.StartsWith(PLUGINDOWNLOAD_TAG))
                    {
                        string pluginPartString = msg.Substring(PLUGINDOWNLOAD_TAG.Length);
                        ProcessPluginDownload(pluginPartString);
                    }
                }
            }
            catch(Exception ex)
            {
                Util.Log("exception ex=" + ex.StackTrace);
                Util.Log(ex.StackTrace);
            }
            Util.Log("消息处理完毕");
            return bProcessedCommand;
        }

        /// <summary>
        /// Expects "name:length:content"; for "abc:5:hello" the colons sit at 3 and 5, the
        /// announced length is 5, the detected length is 11 - 6 = 5, so "hello" is delivered.
        /// </summary>
        private void ProcessPluginDownload(string pluginPartString)
        {
            if (string.IsNullOrEmpty(pluginPartString))
            {
                Util.Log("字符串为空");
                return;
            }
            Util.Log("下载内容字符串长度为:" + pluginPartString.Length);
            //寻找冒号
            int colonIndex1 = pluginPartString.IndexOf(':');
            // When there is no first colon this searches from 0 and also finds none, so one check
            // below covers both missing colons.
            int colonIndex2 = pluginPartString.IndexOf(':', colonIndex1 + 1);
            //格式[name]:[contentlength]:[content]
            if (colonIndex1 == -1 || colonIndex2 == -1)
            {
                Util.Log("字符串格式错误");
                return;
            }

            string pluginName = pluginPartString.Substring(0, colonIndex1);
            string contentlengthString = pluginPartString.Substring(colonIndex1 + 1,
                colonIndex2 - colonIndex1 - 1);

            int contentLength = 0;
            // Counts decoded characters after the second colon, not bytes, so the announced length
            // matches only when it is given in the same units.
            int detectedLength = pluginPartString.Length - (colonIndex2 + 1);
            // A length that is not a number reports the plugin with null content and both lengths
            // 0.
            if (!int.TryParse(contentlengthString, out contentLength))
            {
                Util.Log("错误，下载插件长度为0，插件名字为:" + pluginName);
                if (pluginDownloadCallBack != null)
                {
                    pluginDownloadCallBack(pluginName, null ,0 , 0);
                }
            }
            else
            {
                string pluginContent = "" ;
                // On a length mismatch the content stays empty, but both lengths are still passed
                // on so the callback can see how much arrived.
                if (contentLength == detectedLength)
                {//解析出插件的内容
                    pluginContent = pluginPartString.Substring(colonIndex2 + 1);
                }
                //计算出实际的插件长度
                if (pluginDownloadCallBack != null)
                {
                    pluginDownloadCallBack(pluginName, pluginContent, contentLength, detectedLength);
                }
            }
        }

        /// <summary>
        /// Matches the line against each keyword prefix in turn; a line that matches none is
        /// ignored, and every path returns true.
        /// </summary>
        private bool ProcessCommand(string command)
        {
            try
            {
                Util.Log(this + "开始处理消息，长度为:" + command.Length);
                // The line keeps its keyword when passed to HandleLoginSuccessful; the host parser
                // finds "host=" anywhere within the first field.
                if (command.StartsWith("loginsuccessful "))
                {//认证成功
                    // Authentication is recorded even when no login feedback callback is set,
                    // though the login fields are then not parsed.
                    isAuthed = true;
                    if (this.authServerLoginFeedbackCallBack != null)
                    {
                        // Login fields are stored in NewHQManager before success is reported, so
                        // the callback can read the new host list, token and names.
                        HandleLoginSuccessful(command);
                        authServerLoginFeedbackCallBack(true, null, "用户验证成功!");
                    }
                }
                else if (command.StartsWith("logout "))
                {
                    // NewHQManager.Logout runs before the kickout callback, which receives the
                    // text after the keyword.
                    string reason = command.Substring("logout ".Length);
                    NewHQManager.Logout();
                    if (authServerKickoutCallBack != null)
                    {
                        authServerKickoutCallBack(reason);
                    }
                }
                else if (command.StartsWith("loginerror "))
                {//认证失败
                    //告诉主窗口登录失败
                    isAuthed = false;
                    // The connection is closed only when a login feedback callback exists;
                    // Close(false) avoids a second, disconnect notice.
                    string reason = command.Substring("loginerror ".Length);
                    if (this.authServerLoginFeedbackCallBack != null)
                    {
                        this.authServerLoginFeedbackCallBack(false, null, reason);
                        // Passing false means the caller hears only the login failure reason, not
                        // a disconnect as well.
                        this.Close(false);
                        return true;
                    }
                }
                else if (command.StartsWith("plugininfo "))
                {
                    // This branch and the five below strip their keyword and pass the rest to the
                    // same pluginfoCallBack.
                    string messagestr = command.Substring("plugininfo ".Length);
                    //进行消息回掉
                    if (this.pluginfoCallBack != null)
                    {
                        this.pluginfoCallBack(messagestr);
                    }
                }
                else if (command.StartsWith("pluginSearch "))
                {
                    string messagestr = command.Substring("pluginSearch ".Length);
                    if (this.pluginfoCallBack != null)
                    {
                        this.pluginfoCallBack(messagestr);
                    }
                }

                else if (command.StartsWith("pluginImage "))
                {
                    string messagestr = command.Substring("pluginImage ".Length);
                    if (this.pluginfoCallBack != null)
                    {
                        this.pluginfoCallBack(messagestr);
                    }
                }
                else if (command.StartsWith("pluginScore "))
                {
                    string messagestr = command.Substring("pluginScore ".Length);
                    if (this.pluginfoCallBack != null)
                    {
                        this.pluginfoCallBack(messagestr);
                    }
                }

                else if (command.StartsWith("pluginInsertComment "))
                {
                    string messagestr = command.Substring("pluginInsertComment ".Length);
                    if (this.pluginfoCallBack != null)
                    {
                        this.pluginfoCallBack(messagestr);
                    }
                }
                else if (command.StartsWith("pluginRank "))
                {
                    string messagestr = command.Substring("pluginRank ".Length);
                    if (this.pluginfoCallBack != null)
                    {
                        this.pluginfoCallBack(messagestr);
                    }
                }
                else if (command.StartsWith(PLUGINDOWNLOAD_TAG))
                {
                    // Handles the complete-line form of a download reply; the unterminated form is
                    // handled in ParseData.
                    string pluginPartString = command.Substring(PLUGINDOWNLOAD_TAG.Length);
                    ProcessPluginDownload(pluginPartString);
                }
                else if (command.StartsWith("pluginrights "))
                {
                    string messagestr = command.Substring("pluginrights ".Length);
                    if (this.pluginRightsCallBack != null)
                    {
                        this.pluginRightsCallBack(messagestr);
                    }
                }
                else if (command.StartsWith("plugindownloadrights "))
                {
                    // Expects exactly three '^'-separated fields: a result, the plugin name and a
                    // message; any other count is reported as a failed request with an empty name.
                    string strResult = command.Substring("plugindownloadrights ".Length);
                    Util.Log("用户插件下载权限请求结果:" + strResult);
                    string[] fields = strResult.Split(new char[] { '^' });
                    if (fields.Length != 3)
                    {//错误的长度
                        if (this.pluginDownloadRightsCallBack != null)
                        {
                            this.pluginDownloadRightsCallBack("", false, "服务器传输信息错误");
                        }
                    }
                    else
                    {
                        string result = fields[0];
                        string pluginName = fields[1];
                        string message = fields[2];
                        // The result is compared case-insensitively, so "True" and "TRUE" both
                        // grant the right.
                        if (result.ToLower().Equals("true"))
                        {
                            Util.Log("用户成功获得插件下载权限");
                            this.pluginDownloadRightsCallBack(pluginName, true, message);
                        }
                        else
                        {
                            this.pluginDownloadRightsCallBack(pluginName, false, message);
                        }
                    }

                }

                else if (command.StartsWith("kanzhangdie "))
                {
                    // "kanzhangdieinfo x" does not start with "kanzhangdie " because the character
                    // after the word is 'i', not a space, so the two branches never overlap.
                    string messagestr = command.Substring("kanzhangdie ".Length);
                    //进行消息回掉
                    if (this.akanzhangdieuserCallBack != null)
                    {
                        this.akanzhangdieuserCallBack(messagestr);
                    }
                }
                else if (command.StartsWith("kanzhangdieinfo "))
                {
                    // This branch and the four after it share akanzhangDieInfoCallBack, so the
                    // delegate given last by any of those queries receives all of them.
                    string messagestr = command.Substring("kanzhangdieinfo ".Length);
                    //进行消息回掉
                    if (this.akanzhangDieInfoCallBack != null)
                    {
                        this.akanzhangDieInfoCallBack(messagestr);
                    }
                }
                else if (command.StartsWith("yuceinfo "))
                {
                    string messagestr = command.Substring("yuceinfo ".Length);
                    //进行消息回掉
                    if (this.akanzhangDieInfoCallBack != null)
                    {
                        this.akanzhangDieInfoCallBack(messagestr);
                    }
                }

                else if (command.StartsWith("yingjia "))
                {
                    string messagestr = command.Substring("yingjia ".Length);
                    //进行消息回掉
                    if (this.akanzhangDieInfoCallBack != null)
                    {
                        this.akanzhangDieInfoCallBack(messagestr);
                    }
                }

                else if (command.StartsWith("isfriend "))
                {
                    string messagestr = command.Substring("isfriend ".Length);
                    //进行消息回掉
                    if (this.akanzhangDieInfoCallBack != null)
                    {
                        this.akanzhangDieInfoCallBack(messagestr);
                    }
                }

                else if (command.StartsWith("user "))
                {
                    string messagestr = command.Substring("user ".Length);
                    //进行消息回掉
                    if (this.akanzhangDieInfoCallBack != null)
                    {
                        this.akanzhangDieInfoCallBack(messagestr);
                    }
                }
                
            }
            catch (Exception ex)
            {
                Util.Log("excpetion:" + ex.Message);
                Util.Log(ex.StackTrace);
            }
            // Failures inside a branch are logged and swallowed, so one bad line never stops the
            // lines after it.
            return true;

        }

        /// <summary>
        /// 处理登陆成功的消息
        /// </summary>
        /// <param name="command"></param>
        private void HandleLoginSuccessful(string command)
        {
            // An empty line leaves all NewHQManager fields as they were.
            if (string.IsNullOrEmpty(command))
            {
                return;
            }
            Util.Log("cmd=:" + command);
            // Fields are positional: host, rights, token, username, nickname, mobile, separated by
            // '&'.
            string[] loginfields = command.Split(new char[] { '&' });

            try
            {
                //处理host
                ProcessHost(loginfields[0]);
                // With fewer than six fields the index that runs past the end throws; fields
                // already handled stay stored, and the rest keep their earlier values.
                ProcessRights(loginfields[1]);
                ProcessToken(loginfields[2]);
                ProcessUsername(loginfields[3]);
                ProcessNickName(loginfields[4]);
                ProcessMobile(loginfields[5]);

            }
            catch (Exception ex)
            {
                Util.Log("exception:" + ex.Message);
                Util.Log(ex.StackTrace);
            }
        }

        /// <summary>
        /// Takes everything after "nickname=", wherever it appears in the field; without the key
        /// the stored nickname is left unchanged.
        /// </summary>
        private void ProcessNickName(string nickname)
        {
            int index = nickname.IndexOf("nickname=");
            if (index == -1)
            {
                Util.Log("未发现昵称");
                return;
            }
            string nicknamestr = nickname.Substring(index + "nickname=".Length);
            NewHQManager.nickname = nicknamestr;
        }

        /// <summary>
        /// Takes everything after "username=" and overwrites NewHQManager.username; without the key
        /// the old value is kept.
        /// </summary>
        private void ProcessUsername(string username)
        {
            int index = username.IndexOf("username=");
            if (index == -1)
            {
                Util.Log("未发现用户名");
                return;
            }
            string usernamestr = username.Substring(index + "username=".Length);
            NewHQManager.username = usernamestr;
        }

        /// <summary>
        /// Takes everything after "token=" into NewHQManager.token; a field without the key leaves
        /// the earlier token in place.
        /// </summary>
        private void ProcessToken(string token)
        {

            int index = token.IndexOf("token=");
            if (index == -1)
            {
                Util.Log("未发现令牌");
                return;
            }
            string tokenstr = token.Substring(index + "token=".Length);
            NewHQManager.token = tokenstr;
        }

        /// <summary>
        /// Only checks for "rights=" and logs its absence; no value is stored.
        /// </summary>
        private void ProcessRights(string rights)
        {
            int index = rights.IndexOf("rights=");
            if (index == -1)
            {
                Util.Log("未发现权限信息");
            }
        }

        /// <summary>
        /// Reads "host=" followed by ';'-separated "address:port" entries, stops at the first
        /// space, and replaces NewHQManager.frontServerList with every entry that parses.
        /// </summary>
        private void ProcessHost(string hostCommand)
        {
            int index = hostCommand.IndexOf("host=");
            if (index == -1)
            {
                Util.Log("未发现主机列表的地址");
                return;
            }
            string hostString = hostCommand.Substring(index + "host=".Length);
            Util.Log("解析出行情服务器的地址:" + hostString);
            // Cutting at the first space drops any text that follows the host list within this
            // field.
            int spaceCharIndex = hostString.IndexOf(' ');
            //如果找到了
            if (spaceCharIndex != -1)
            {
                hostString = hostString.Substring(0, spaceCharIndex);
            }
            List<IPEndPoint> iplist = new List<IPEndPoint>();
            Util.Log("hostString=" + hostString);
            // An empty string yields one empty entry, which fails the field count and is skipped,
            // so the list can end up empty.
            foreach (string singleString in hostString.Split(new char[] { ';' }))
            {
                Util.Log("fields=" + singleString);
                // Exactly two parts are required, so an address containing colons of its own, such
                // as an IPv6 literal, is skipped.
                string[] fields = singleString.Split(new char[] { ':' });
                if (fields.Length != 2)
                {
                    Util.Log("无法解析的前置主机地址:" + singleString);
                    continue;
                }
                IPAddress ip = null;
                if (!IPAddress.TryParse(fields[0], out ip))
                {
                    Util.Log("无法解析的前置主机IP:" + fields[0]);
                    continue;
                }
                int port = 0;
                if (false == int.TryParse(fields[1], out port))
                {
                    Util.Log("无法解析的前置主机端口:" + fields[1]);
                    continue;
                }
                // Ports of zero or below are rejected here; the IPEndPoint constructor also
                // refuses ports above 65535.
                if (port <= 0)
                {
                    Util.Log("错误的前置主机端口:" + fields[1]);
                    continue;
                }
                iplist.Add(new IPEndPoint(ip, port));
            }
            // Replaced even when every entry failed, so a bad host field leaves an empty list
            // rather than the old one.
            NewHQManager.frontServerList = iplist;
        }

        /// <summary>
        /// Takes everything after "mobile=" into NewHQManager.mobile; without the key the stored
        /// value is kept.
        /// </summary>
        private void ProcessMobile(string mobileCommand)
        {
            int index = mobileCommand.IndexOf("mobile=");
            if (index == -1)
            {
                Util.Log("未发现手机号");
                return;
            }
            string mobilestr = mobileCommand.Substring(index + "mobile=".Length);
            Util.Log("开始处理手机号:" + mobilestr);
            NewHQManager.mobile = mobilestr;
        }

        /// <summary>
        /// 请求下载某一个插件
        /// </summary>
        /// <param name="pluginname"></param>
        /// <param name="aPluginDownloadRightsCallBack"></param>
        public void ReqDownloadPluginRights(string pluginname,
            NewHQManager.ReqPluginDownloadRightsCallBack aPluginDownloadRightsCallBack)
        {
            // The reply comes back as "plugindownloadrights result^name^message" and is split in
            // ProcessCommand.
            string msg = "plugindownloadrights " + pluginname;
            Util.Log("请求插件下载权限 msg=" + msg);
            this.pluginDownloadRightsCallBack = aPluginDownloadRightsCallBack;
            byte[] sendContent = Encoding.Default.GetBytes(msg + "\n");
            try
            {
                bool sendNow = this.EnqueueToSend(sendContent);
                if (sendNow)
                    this.socket.BeginSend(
                       sendContent, 0, sendContent.Length, SocketFlags.None,
                            new AsyncCallback(SendCallback), this
                                );
            }
            catch (Exception ex)
            {
                Util.Log(this + " exception:" + ex.Message);
                Util.Log(ex.StackTrace);
                Util.Log(this + "连接已经断开");
                this.Close();
            }
        }

        /// <summary>
        /// 请求获得插件权限
        /// </summary>
        /// <param name="username"></param>
        /// <param name="aPluginRightsCallBack"></param>
        public void GetPluginRights(string username, NewHQManager.PluginRightsCallBack aPluginRightsCallBack)
        {
            // The reply line "pluginrights ..." goes to the stored delegate with its keyword
            // removed.
            string msg = "pluginrights " + username;
            Util.Log("开始获取插件权限 msg=" + msg);
            byte[] sendContent = Encoding.Default.GetBytes(msg + "\n");
            this.pluginRightsCallBack = aPluginRightsCallBack;
            try
            {
                bool sendNow = this.EnqueueToSend(sendContent);
                if (sendNow)
                    this.socket.BeginSend(
                       sendContent, 0, sendContent.Length, SocketFlags.None,
                            new AsyncCallback(SendCallback), this
                                );
            }
            catch (Exception ex)
            {
                Util.Log(this + " exception:" + ex.Message);
                Util.Log(ex.StackTrace);
                Util.Log(this + "连接已经断开");
                this.Close();
                // On failure the caller gets an empty string as the rights answer in addition to
                // the disconnect notice from Close.
                if (aPluginRightsCallBack != null)
                {
                    aPluginRightsCallBack("");
                }
            }
        }


        //上传一条侃涨跌消息
        public void GetKanzhangdieUser(string username ,DateTime time, double newPrice, CodeInfo codeInfo, char kanzhangdie, API.KanzhangdieUserCallBack akanzhangdieuserCallBack)
        {
            string msg;
            // A null username together with a price of Double.MaxValue selects the short form,
            // which carries only the exchange code and the code.
            if (username == null && newPrice == Double.MaxValue)
            {
                msg = "kanzhangdie " + kanzhangdie + '^' + codeInfo.ExchangeCode + '|' + codeInfo.Code;
            }
            else
            {
                // The full form orders code before exchange code, the reverse of the short form;
                // time and price are formatted with the current culture's ToString.
                msg = "kanzhangdie " + kanzhangdie + '^' + username + '|' + time +
                  '|' + newPrice + '|' + codeInfo.Code + '|' + codeInfo.ExchangeCode;
            }

            byte[] sendContent = Encoding.Default.GetBytes(msg + "\n");

            this.akanzhangdieuserCallBack = akanzhangdieuserCallBack;

            try
            {
                bool sendNow = this.EnqueueToSend(sendContent);
                if (sendNow)
                    this.socket.BeginSend(
                       sendContent, 0, sendContent.Length, SocketFlags.None,
                            new AsyncCallback(SendCallback), this
                                );

            }
            catch (Exception ex)
            {
                Util.Log(this + " exception:" + ex.Message);
                Util.Log(ex.StackTrace);
                //断开连接
                this.Close();
            }
        }

        /// <summary>
        /// 查询当前股票下的侃涨跌详细信息
        /// </summary>
        /// <param name="count">上限</param>
        /// <param name="perNum">一页的数量</param>
        /// <param name="num">当前页面</param>
        /// <param name="codeInfo">股票的代码信息</param>
        public void GetKanZhangDieInfo(int count, int perNum, int num, bool tr, CodeInfo codeInfo, API.KanZhangDieInfoCallBack aKanZhangDieInfoCallBack)
        {
             
            // Converts a page number to a row offset: 20 per page on page 3 gives 60.
            int start = perNum * num;
            this.akanzhangDieInfoCallBack = aKanZhangDieInfoCallBack;

            // A null codeInfo is answered at once through the delegate just stored, and nothing is
            // sent.
            if (codeInfo == null)
            {
                Util.Log("codeInfo 为空，kangzhangDieInfo 查询条件为空");
                akanzhangDieInfoCallBack("查询出错");
                return;
            }


            // The boolean is written as "True" or "False", followed by exchange code, code, count,
            // page size and offset, all separated by '^'.
            string msg = "kangzhangDieInfo " + tr + "^" + codeInfo.ExchangeCode + '^' + codeInfo.Code
                + '^' + count + '^' + perNum + '^' + start;
            byte[] sendContent = Encoding.Default.GetBytes(msg + "\n");

            try
            {
                Util.Log("kangzhangDieInfo 发送内容为" + msg);
                bool sendNow = this.EnqueueToSend(sendContent);
                if (sendNow)
                    this.socket.BeginSend(
                       sendContent, 0, sendContent.Length, SocketFlags.None,
                            new AsyncCallback(SendCallback), this
                                );

            }
            catch (Exception ex)
            {
                Util.Log(this + " exception:" + ex.Message);
                Util.Log(ex.StackTrace);
                //断开连接
                this.Close();
                if (akanzhangDieInfoCallBack != null)
                {
                    akanzhangDieInfoCallBack("查询出错");
                }
            }
        }



        /// <summary>
        /// 查询用户的预测信息
        /// </summary>
        /// <param name="count">上限</param>
        /// <param name="perNum">一页的数量</param>
        /// <param name="num">当前页面</param>
        public void GetYuCeInfo(string count, int perNum, int num, string username, API.KanZhangDieInfoCallBack aKanZhangDieInfoCallBack)
        {

            // Same paging rule as GetKanZhangDieInfo: offset = perNum * num.
            int start = perNum * num;
            this.akanzhangDieInfoCallBack = aKanZhangDieInfoCallBack;

            // A null or empty username is answered at once through the stored delegate with the
            // error text, and nothing is sent.
            if (username == null || username == "")
            {
                Util.Log("username 为空，获取预测信息出错");
                akanzhangDieInfoCallBack("查询出错");
                return;
            }


            // The count argument is a string and is written as given, followed by page size,
            // offset and username, separated by '^'.
            string msg = "yuceinfo " + count + "^" + perNum
                + '^' + start + '^' + username;
            byte[] sendContent = Encoding.Default.GetBytes(msg + "\n");

            try
            {
                Util.Log("yuceinfo 发送内容为" + msg);
                bool sendNow = this.EnqueueToSend(sendContent);
                if (sendNow)
                    this.socket.BeginSend(
                       sendContent, 0, sendContent.Length, SocketFlags.None,
                            new AsyncCallback(SendCallback), this
                                );

            }
            catch (Exception ex)
            {
                Util.Log(this + " exception:" + ex.Message);
                Util.Log(ex.StackTrace);
                //断开连接
                this.Close();
                if (akanzhangDieInfoCallBack != null)
                {
                    akanzhangDieInfoCallBack("查询出错");
                }
            }
        }

        //赢家查询
        public void GetYingJiaInfo(int count, int perNum, int num, API.KanZhangDieInfoCallBack aKanZhangDieInfoCallBack)
        {

            // Sends count, page size and offset joined by '^'; for example count 50, 10 per page,
            // page 2 sends "yingjia 50^10^20".
            int start = perNum * num;
            this.akanzhangDieInfoCallBack = aKanZhangDieInfoCallBack;

            string msg = "yingjia " + count + "^" + perNum
                + '^' + start;
            byte[] sendContent = Encoding.Default.GetBytes(msg + "\n");

            try
            {
                Util.Log("yingjia 发送内容为" + msg);
                bool sendNow = this.EnqueueToSend(sendContent);
                if (sendNow)
                    this.socket.BeginSend(
                       sendContent, 0, sendContent.Length, SocketFlags.None,
                            new AsyncCallback(SendCallback), this
                                );

            }
            catch (Exception ex)
            {
                Util.Log(this + " exception:" + ex.Message);
                Util.Log(ex.StackTrace);
                //断开连接
                this.Close();
                if (akanzhangDieInfoCallBack != null)
                {
                    akanzhangDieInfoCallBack("查询出错");
                }
            }
        }

        //user查询
        public void GetUser(string name, API.KanZhangDieInfoCallBack aKanZhangDieInfoCallBack)
        {
            this.akanzhangDieInfoCallBack = aKanZhangDieInfoCallBack;

            // The name is written after a single space, and the reply comes back under the "user "
            // prefix.
            string msg = "user " + name;
            byte[] sendContent = Encoding.Default.GetBytes(msg + "\n");

            try
            {
                Util.Log("user 发送内容为" + msg);
                bool sendNow = this.EnqueueToSend(sendContent);
                if (sendNow)
                    this.socket.BeginSend(
                       sendContent, 0, sendContent.Length, SocketFlags.None,
                            new AsyncCallback(SendCallback), this
                                );

            }
            catch (Exception ex)
            {
                Util.Log(this + " exception:" + ex.Message);
                Util.Log(ex.StackTrace);
                //断开连接
                this.Close();
                if (akanzhangDieInfoCallBack != null)
                {
                    akanzhangDieInfoCallBack("查询出错");
                }
            }
        }


        /// <summary>
        /// 要发送的数据包
        /// </summary>
        public class ToSendPacket
        {
            /// <summary>
            /// The full encoded line, '\n' included; it is never modified after queuing.
            /// </summary>
            public byte[] content;
            /// <summary>
            /// Advanced only by SendCallback; content.Length - sentIndex is the remainder that the
            /// next EndSend count is compared against.
            /// </summary>
            public int sentIndex;//已经发送了多少

            /// <summary>
            /// Every packet starts with nothing sent, since only the head of the queue is ever
            /// transmitted.
            /// </summary>
            public ToSendPacket(byte[] aContent)
            {
                this.content = aContent;
                this.sentIndex = 0;
            }
        }
    }
}
