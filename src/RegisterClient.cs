/*
 * Talks to the registration server over one TCP connection, sending newline-terminated text
 * commands and routing each reply line to the matching caller's callback. Each public request
 * builds a command, appends it to a shared queue under lockobject, and then either connects to the
 * first address in NewHQManager.regServerList or, if a socket exists, flushes the queue. Nothing
 * leaves the queue until OnConnectCallBack has marked the connection open; it then starts the
 * single receive loop and flushes. Received bytes are decoded into sb, split at each newline in
 * ParseData and dispatched by prefix in ProcessCommand. Close drops the socket, and ConnectFailed
 * empties the queue and reports every dropped command.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using KiiikCommon;
using System.Net.Sockets;
using plc;

namespace NewHQData
{
	/// <summary>
	/// Holds at most one socket at a time, and a new Connect closes the old one. Each request kind
	/// keeps a single callback field, so a second request of the same kind made before the reply
	/// arrives replaces the first caller's callback, and the reply goes to the newer caller.
	/// </summary>
	public class RegisterClient
	{
		/// <summary>
		/// Size of each receive read; a longer reply arrives over several reads and is joined in
		/// sb.
		/// </summary>
		public const int BufferSize = 2048;
		Socket socket;
		/// <summary>
		/// True from construction and after Close; while it is set, SendCachedListContent sends
		/// nothing and ReadCallback ignores completions.
		/// </summary>
		bool isClosed;
        byte[] buffer = new byte[BufferSize];
        /// <summary>
        /// Byte count of each send started and not yet completed, oldest first; SendCallback
        /// dequeues one per completion and compares it with what EndSend reports. Guarded by
        /// lockobject.
        /// </summary>
        Queue<int> tosentpacketlength = new Queue<int>();
        /// <summary>
        /// Received text not yet ending in a newline; ParseData removes each complete line from its
        /// front and leaves the partial tail for the next read.
        /// </summary>
        StringBuilder sb = new 	StringBuilder();
        //keeps the bytes of a character split between two reads until the rest arrives
        Decoder decoder = Encoding.Default.GetDecoder();
        /// <summary>
        /// Guards cachedSendList and tosentpacketlength, which request methods and socket callbacks
        /// reach from different threads.
        /// </summary>
        object lockobject = new object();
        /// <summary>
        /// Commands waiting to be sent, oldest first, kept without their trailing newline.
        /// </summary>
        List<string> cachedSendList = new List<string>();
		/// <summary>
		/// One callback per request kind, set by the request methods and called from
		/// ProcessCommand, ConnectFailed and ReadCallback.
		/// </summary>
		NewHQManager.RegFeedbackCallBack regResultFunc = null;
        NewHQManager.AccountbackCallBack UserExistFunc = null;
        NewHQManager.PhoneMessCallBack VerifySmsFunc = null;
        NewHQManager.ResetPassCallBack ResetPassFunc = null;
		public RegisterClient()
		{
			socket = null;
			isClosed = true;
		}

		public void Connect(IPEndPoint ipendpoint)
		{
            // Any earlier connection is closed first; this sets socket to null, so the block below
            // builds a fresh socket.
            Close();

            Util.Log("连接注册服务器:" + ipendpoint);
            if (socket == null)
            {
                socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.Debug, true);
                // Linger off with a zero timeout makes Close return at once without waiting for
                // unsent data.
                socket.LingerState = new LingerOption(false, 0);
            }

			// The socket itself is the async state, so OnConnectCallBack can tell whether the
			// completion belongs to the socket that is still current.
			IAsyncResult result = socket.BeginConnect(ipendpoint, OnConnectCallBack, socket);           
            // ConnectTimeOut is handed over with the connect's wait handle; it closes the socket
            // and fails every queued request.
            NewHQManager.GoWait(result.AsyncWaitHandle, ConnectTimeOut);
		}
		void ConnectTimeOut()
		{
			ConnectFailed("与注册服务器连接超时");
		}
        /// <summary>
        /// 连接失败: drops the requests that waited for the connection, with the socket, and
        /// tells the caller of each one why.
        /// </summary>
        void ConnectFailed(string msg)
        {
            List<string> failedList;
            lock (this.lockobject)
            {
                // The queue is taken as a whole under the lock; commands added after this point
                // are kept for a later connection.
                failedList = new List<string>(cachedSendList);
                cachedSendList.Clear();
            }
            Close();
            foreach (string command in failedList)
            {
                // The callback is chosen by command prefix: verifyaccount, verifysmscode and
                // resetpwd have their own, and everything else, the register and verifycode
                // commands, goes to regResultFunc. Each queued command gets one call, so two
                // waiting verifyaccount commands give UserExistFunc two failures.
                if (command.StartsWith("verifyaccount "))
                    UserExistFunc?.Invoke(false, null, msg);
                else if (command.StartsWith("verifysmscode "))
                    VerifySmsFunc?.Invoke(false, null, msg);
                else if (command.StartsWith("resetpwd "))
                    ResetPassFunc?.Invoke(false, null, msg);
                else
                    regResultFunc?.Invoke(false, null, msg);
            }
        }
		void OnConnectCallBack(IAsyncResult iar)
		{
			Socket socket = (Socket)iar.AsyncState;
			try
			{
				socket.EndConnect(iar);
                Util.Log("与注册服务器连接成功");
				// The connection counts as open only from here. sb and the decoder are cleared so
				// leftover text from an earlier connection is not joined to this one's data.
				isClosed = false;
                sb.Clear();
                decoder.Reset();
                //one receive loop for the connection, started here
                BeginReceivePacket();
                // Sends everything queued while the connect was in progress, in order.
                SendCachedListContent();
			}
			catch(Exception ex)
			{
				Util.Log("exception:" + ex.Message);
				Util.Log(ex.StackTrace);
				//a connect that timed out was closed and reported already
				if (socket == this.socket)
					ConnectFailed("注册失败:" + ex.Message);
			}
                
		}
        void SendData(string msg, AsyncCallback sendcallbackfunction = null)
        {
            // Only the command word before the first space is logged, not its arguments.
            Util.Log(this + " msg=" + msg.Split(' ')[0]);

            // Each command is one line: the Encoding.Default bytes of the text plus a newline, the
            // same framing ParseData expects from the server.
            byte[] senddata = System.Text.Encoding.Default.GetBytes(msg + "\n");
			try
			{
				// The length is queued before BeginSend so the completion finds its entry.
				// SendData is called only from SendCachedListContent, which already holds
				// lockobject.
				tosentpacketlength.Enqueue(senddata.Length);
				// The instance is the async state, and SendCallback checks it against itself.
				socket.BeginSend(senddata, 0, senddata.Length, SocketFlags.None, sendcallbackfunction == null?SendCallback:sendcallbackfunction, this);
			}
			catch(Exception ex)
			{
				Util.Log(this + " exception:" + ex.Message);
				Util.Log(ex.StackTrace);

				// The socket is closed only when the failure left it disconnected; otherwise the
				// connection stays open.
				if (socket.Connected == false)
				{
					Util.Log(this + "连接已经断开");
					Close();
				}
			}
        }
		public void SendCallback(IAsyncResult ar)
		{
			Util.Log("异步发送了数据:" + this);
			try
			{
                RegisterClient client = ar.AsyncState as RegisterClient;
                if (client != this)
                {
                    Util.Log("异步发送了数据 错误，AsyncState与当前对象不符合");
                    Close();
                    return;
                }
                int datasentsize = client.socket.EndSend(ar);
                if (datasentsize < 0)
                {
                    Util.Log("异步发送了数据 错误，已经发送的字节数小于0");
                    Close();
                    return;
                }
                int totalsendsize;
                lock (this.lockobject)
                {
                    // Takes the oldest length, so completions are paired with sends in the order
                    // the sends were started.
                    totalsendsize = tosentpacketlength.Dequeue();
                }
                // A partial send closes the connection instead of sending the rest: a 40-byte
                // command reported as 25 bytes sent ends here.
                if (datasentsize != totalsendsize)
                {
                    Util.Log("异步发送了数据 错误，发送的字节数为:" + datasentsize + " 不等于应该发送到字节数:" + totalsendsize); 
                    Close();
                    return;
                }
                Util.Log("成功发送了:" + totalsendsize + " 字节的数据到" + this);
			}
			catch(Exception ex)
			{
				Util.Log("excpetion ex=" + ex.Message);
				Util.Log(ex.StackTrace);
				// socket may already be null if Close ran on another path, hence the null check.
				if (socket != null && socket.Connected == false)
				{
					Util.Log(this + "连接已经断开");                 
					Close();
				}
			}
		}
		/// <summary>
		/// A second call does nothing, since socket is then null. cachedSendList is left as it is,
		/// so commands still queued go out after the next successful connect.
		/// </summary>
		void Close()
		{
			try
			{
				if (socket != null)
				{
					Util.Log("断开同" + this + "的连接");
					isClosed = true;
					socket.Close();
					socket = null;
				}

			}
			catch (Exception ex)
			{
				Util.Log("excpetion:" + ex.Message);
				Util.Log(ex.StackTrace);
			}
		}
        public void BeginReceivePacket()
        {
            // Called after a connect and after each processed read, so only one receive is
            // outstanding per connection.
            if (socket == null)
            {
                Util.Log("错误 socket为空");
                return;
            }
            try
            {
                Util.Log("开始异步接收数据 remote=" + this);
                // When the socket reports it is not connected, no read is posted and the receive
                // loop ends without logging a failure.
                if(socket.Connected == true)
                    this.socket.BeginReceive(buffer, 0, BufferSize, SocketFlags.None, ReadCallback, this);
            }
            catch (Exception ex)
            {
                Util.Log("remote=" + this + " exception" + ex.Message);
                Util.Log(ex.StackTrace);

                if (socket.Connected == false)
                {
                    Util.Log("连接已经断开:" + this);
                    Close();
                }
            }
        }
		public void ReadCallback(IAsyncResult ar)
		{
			Util.Log("异步接收到数据:" + this);
			// A read that completes after Close is dropped without touching socket, which Close
			// has set to null.
			if (isClosed == true)
			{
				return;
			}
			try
			{
				RegisterClient client = ar.AsyncState as RegisterClient;
				if (client != this)
				{
					Util.Log("异步接收数据 错误，AsyncState与当前对象不符合");
					Close();
					return;
				}
                // Read data from client socket.   
                int readBytesCount = socket.EndReceive(ar);  
                Util.Log(this + " 此次读取到了" + readBytesCount + "字节");
                if (readBytesCount > 0)
                {
					char[] chars = new char[decoder.GetCharCount(buffer, 0, readBytesCount)];
					decoder.GetChars(buffer, 0, readBytesCount, chars, 0);
					sb.Append(chars);//加入缓冲区 
                    Util.Log(this + " 往SB中添加了" + readBytesCount + "字节");
                    // ParseData sees the whole pending text, the earlier partial line included,
                    // and always returns true, so the next read is posted after every chunk.
                    if(this.ParseData(sb.ToString()))
                        this.BeginReceivePacket();
                    
                }
                else
                {
                    // A read of zero bytes means the server ended the connection; throwing a plain
                    // Exception sends it to the catch below, where not being a SocketException
                    // leads to Close.
                    throw new Exception(this + " 收到字节数<0");  
                }
			}
			catch (Exception ex)
			{
				Util.Log(this + " exception:" + ex.Message);
				Util.Log(ex.StackTrace);
				// Connected still says true after the server closes the connection (a read of
				// 0 bytes), so that case closes too.
				if (socket != null && (socket.Connected == false || !(ex is SocketException)))
				{
					Util.Log(this + "连接已经断开");
                   // Only regResultFunc hears of the lost connection, whatever kind of request was
                   // waiting.
                   regResultFunc?.Invoke(false, 1, "注册失败:与注册服务器连接断开");
					Close();
				}
			}
		}

        /// <summary>
        /// sb and msg start out holding the same text and lose the same prefix on each pass, so sb
        /// ends holding only the unterminated tail. Example: for a, newline, b, newline, c, the
        /// loop handles a and then b, and leaves c in sb for the next read.
        /// </summary>
        bool ParseData(String msg)
       {
            try
            {
                Util.Log(this + " MSG=" + msg);

                bool parsed = false;
                while (msg.IndexOf("\n") != -1)
                {
                    parsed = true;
                    String cmd = msg.Substring(0, msg.IndexOf("\n")+1);
                    sb.Remove(0, msg.IndexOf("\n") + 1);
                    msg = msg.Substring(msg.IndexOf("\n") + 1);
                    this.ProcessCommand(cmd.Replace("\n", ""));
                }
                // Reached when the chunk held no newline yet; the text stays in sb and is parsed
                // again once more data is appended.
                if (!parsed)
                {
                    Util.Log("Warning" + this + " MSG=" + msg + " 此次消息未能解析");
                }
            }
            catch (Exception ex)
            {
                Util.Log("exception ex=" + ex.StackTrace);
                Util.Log(ex.StackTrace);
            }

            Util.Log("消息处理完毕");
            return true;
       }

        /// <summary>
        /// Lines are matched by prefix, and unknown lines are ignored. A malformed line, such as
        /// one with too few | fields, throws inside the try and is only logged, so no callback runs
        /// for it.
        /// </summary>
        bool ProcessCommand(String command)
        {
            try
            {
                Util.Log("接收到注册服务器发来的数据:" + this + " command=" + command);
               if(command.StartsWith("registeresult "))
               {
                   String ret = command.Substring("registeresult ".Length);
                   String[] items = ret.Split('|');
                   // Only a reply of exactly two fields is handled, and the flag is compared
                   // case-insensitively. For example, registeresult false|x calls
                   // regResultFunc(false, null, "注册失败 x"), while a reply with three fields calls
                   // nothing.
                   if(items.Length == 2)
                   {
                       if(items[0].ToLower() == "true")
                       {
                           if (regResultFunc != null)
                           {
                               regResultFunc(true, null, "注册成功");
                           }
                       }
                       else if(items[0].ToLower() == "false")
                       {
                           if (regResultFunc != null)
                           {
                               regResultFunc(false, null, "注册失败 " + items[1]);
                           }
                       }
                   }
               }
               else if(command.StartsWith("verifymobileresult"))
               {
                   // Here the match on True and False is case-sensitive, and field 0, the account,
                   // is passed back as the message.
                   String ret = command.Substring("verifymobileresult ".Length);
                   String[] items = ret.Split('|');
                   if(items[1] == "True")
                   {
                       if (UserExistFunc != null)
                       {
                           UserExistFunc(true, null, items[0]);
                       }
                   }
                   else if(items[1] == "False")
                   {
                       if (UserExistFunc != null)
                       {
                           UserExistFunc(false, null, items[0] + ":用户不存在");
                       }
                   }
               }
                else if(command.StartsWith("verifysmscoderesult"))
               {
                    string[] items = command.Split('|');
                    // The success test looks for true anywhere in the whole line,
                    // case-sensitively. On failure the message is items[3], counting the prefix as
                    // part of the first |-separated field.
                    if (command.Contains("true"))
                    {
                        if (VerifySmsFunc != null)
                        {
                            VerifySmsFunc(true, null, "验证通过");
                        }
                    }
                    else if (command.Contains("false"))
                    {
                        if (VerifySmsFunc != null)
                        {
                            VerifySmsFunc(false, null, items[3]);
                        }
                    }
               }
                else if(command.StartsWith("resetpwdresult"))
               {
                    string[] items = command.Split('|');
                    // This check lower-cases the line first, so True or TRUE also count.
                    if (command.ToLower().Contains("true"))
                    {
                        if (ResetPassFunc != null)
                        {
                            ResetPassFunc(true, null, "验证通过");
                        }
                    }
                    else if (command.ToLower().Contains("false"))
                    {
                        if (ResetPassFunc != null)
                        {
                            ResetPassFunc(false, null, items[3]);
                        }
                    }
               } 
            }
            catch(Exception ex)
            {
                Util.Log("excpetion:" + ex.Message);
                Util.Log(ex.StackTrace);
            }
            return true;
        }
        /// <summary>
        /// Returns true once the command is queued and either a connect has begun or a flush has
        /// run; the server's answer reaches the caller later, if at all. With no server address it
        /// returns false, and the command stays queued for a later connection.
        /// </summary>
        public bool GetVerifyCode(string mobile,NewHQManager.RegFeedbackCallBack callback)
        {
            string msg = "verifycode " + mobile + "|" + API.GetToken();
            lock (this.lockobject)
            {
                cachedSendList.Add(msg);
            }
            if (socket == null)
            {
                this.regResultFunc = callback;

                //socket==null 那么就是长连接断开了并没有重新建立
                Util.Log("和注册服务器还未连接上，开始连接");
                if (NewHQManager.regServerList.Count == 0)
                {
                    return false;
                }
                else
                {
                    this.Connect(NewHQManager.regServerList[0]);//使用获取到的地址
                }
            }
            else
            {
                this.regResultFunc = callback;
                SendCachedListContent();
            }
            return true;
        }
        public bool GetVerifyAccount(string account,NewHQManager.AccountbackCallBack callback)
        {
            string msg = "verifyaccount " + account + "|" + API.GetToken();
            lock (this.lockobject)
            {
                cachedSendList.Add(msg);
            }
            if (socket == null)
            {
                this.UserExistFunc = callback;

                //socket==null 那么就是长连接断开了并没有重新建立
                Util.Log("和注册服务器还未连接上，开始连接");
                if (NewHQManager.regServerList.Count == 0)
                {
                    return false;
                }
                else
                {
                    this.Connect(NewHQManager.regServerList[0]);//使用获取到的地址
                }
            }
            else
            {
                this.UserExistFunc = callback;
                SendCachedListContent();
            }
            return true;
        }
        public bool GetVerifySms(string account, NewHQManager.PhoneMessCallBack callback)
        {
            // account carries two colon-separated parts: "m:c" becomes verifysmscode m|c. With
            // fewer than two parts, indexing the Split result throws to the caller before anything
            // is queued.
            string msg = "verifysmscode " + account.Split(':')[0] + "|" + account.Split(':')[1];
            lock (this.lockobject)
            {
                cachedSendList.Add(msg);
            }
            if (socket == null)
            {
                this.VerifySmsFunc = callback;

                //socket==null 那么就是长连接断开了并没有重新建立
                Util.Log("和注册服务器还未连接上，开始连接");
                if (NewHQManager.regServerList.Count == 0)
                {
                    return false;
                }
                else
                {
                    this.Connect(NewHQManager.regServerList[0]);//使用获取到的地址
                }
            }
            else
            {
                this.VerifySmsFunc = callback;
                SendCachedListContent();
            }
            return true;
        }
        public bool GetVerifyResPass(string account, NewHQManager.ResetPassCallBack callback)
        {
            // account needs three colon-separated parts: "a:b:c" becomes resetpwd a|b|c. Fewer
            // parts throw before anything is queued.
            string msg = "resetpwd " + account.Split(':')[0] + "|" + account.Split(':')[1] + "|" + account.Split(':')[2];
            lock (this.lockobject)
            {
                cachedSendList.Add(msg);
            }
            if (socket == null)
            {
                this.ResetPassFunc = callback;

                //socket==null 那么就是长连接断开了并没有重新建立
                Util.Log("和注册服务器还未连接上，开始连接");
                if (NewHQManager.regServerList.Count == 0)
                {
                    return false;
                }
                else
                {
                    this.Connect(NewHQManager.regServerList[0]);//使用获取到的地址
                }
            }
            else
            {
                this.ResetPassFunc = callback;
                SendCachedListContent();
            }
            return true;
        }
        public void RegisterNewAccount(string mobile,string password,string verifyCode,string nickname,NewHQManager.RegFeedbackCallBack aRegResultFunc)
        {

            // A missing argument returns without calling aRegResultFunc, so the caller is never
            // told.
            if (String.IsNullOrEmpty(mobile) || String.IsNullOrEmpty(password) || String.IsNullOrEmpty(verifyCode) || String.IsNullOrEmpty(nickname))
            {
                Util.Log("参数错误,无法注册");
                return;
            }
            this.regResultFunc = aRegResultFunc;
            //注册命令="register A(Base64)" A="手机号@密码@验证码@昵称@事件戳(用于判断Action是否过期)"

            string registerData = mobile + "@" + password.Replace("@", "@@") + "@" + verifyCode + "@" + nickname.Replace("@","@@") + "@" +API.GetToken();
            // Each @ inside the password and nickname was doubled above so the server can tell it
            // from the field separator: password a@b is sent as a@@b. The mobile and verify code
            // are not escaped.
            String dataout = Convert.ToBase64String(Encoding.Default.GetBytes(registerData));
            String command = "register " + dataout;
            
            lock (this.lockobject)
            {
                cachedSendList.Add(command);
            }
            if (socket == null)
            {
                //socket==null 那么就是长连接断开了并没有重新建立
                Util.Log("和注册服务器还未连接上，开始连接");
                if (NewHQManager.regServerList.Count == 0)
                {
                    // The failure is reported at once, but the command stays in cachedSendList and
                    // is sent with the next connection any request makes.
                    this.regResultFunc(false, null, "未发现注册服务器地址");
                    return;
                }
                else
                {
                    this.Connect(NewHQManager.regServerList[0]);//使用获取到的地址
                }
            }
            else
            {
                SendCachedListContent();
            }
        }
        /// <summary>
        /// If a failed send closes the socket, isClosed ends the loop and the remaining commands
        /// stay queued.
        /// </summary>
        private void SendCachedListContent()
        {
            string command = "";
            lock (this.lockobject)
            {
                //before the connect completes nothing is sent; OnConnectCallBack sends what waits.
                //Sending under the lock keeps the commands in the order they came.
                while (cachedSendList.Count != 0 && !isClosed)
                {
                    command = cachedSendList[0];
                    cachedSendList.RemoveAt(0);
                    Util.Log("开始发送数据 " + command.Split(' ')[0]);
                    this.SendData(command);
                }
            }
        }
	}
}
