/*
 * Downloads an update package from an update server over TCP and writes its files under the
 * application's data directory. TryUpdate closes any earlier connection, starts an asynchronous
 * connect and hands its wait handle and ConnectTimeOut to NewHQManager.GoWait. Once connected, the
 * client sends one line "localver <version>", and SendCallback then starts the receive loop of
 * BeginReceivePacket and ReadCallback. ReadCallback feeds each chunk to ParseData, which reads a
 * decimal length prefix and accumulates the package, and ProcessUpdateFiles splits the finished
 * package into files for SaveFile. Results reach the caller only through feedBackFunction: -1 for
 * failure or disconnect, 0 for progress, 1 when an update was received, 2 when none was needed.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net.Sockets;
using System.Net;
using System.IO;
using KiiikCommon;


namespace NewHQData
{
    class AutoUpdateReceiever 
    {
        /// <summary>
        /// Size of the single receive buffer and also of the socket's kernel receive buffer set in
        /// TryUpdate, so one read returns at most this many bytes.
        /// </summary>
        public const int BufferSize = 14600;
        Socket socket;
        /// <summary>
        /// True whenever no connection is usable; Close sets it before closing the socket so that a
        /// ReadCallback already in flight returns at once, and OnConnectCallBack clears it.
        /// </summary>
        bool isClosed;
        /// <summary>
        /// Callback from the latest TryUpdate; Close does not clear it, which is why ConnectTimeOut
        /// and ParseData can still report after closing.
        /// </summary>
        NewHQManager.TryUpdateFeedBack feedBackFunction;
        public AutoUpdateReceiever()
        {
            socket = null;
            isClosed = true;
            feedBackFunction = null;
        }

        /// <summary>
        /// 关闭连接; bNeedMsgFeedBack false when the caller has had its result already.
        /// </summary>
        void Close(bool bNeedMsgFeedBack = true)
        {
            try
            {
                // Returns without any callback when nothing is open, so a second Close reports
                // nothing.
                if (socket == null) return;
                Util.Log("断开同" + this + "的连接");
                // isClosed is set before socket.Close so that a receive completing during the
                // close is ignored by ReadCallback.
                isClosed = true;
                socket.Close();
                socket = null;
                // Callers that have already reported a result (timeout, finished download, bad
                // package) pass false so the caller doesn't also get a -1 "连接断开".
                if (feedBackFunction != null && bNeedMsgFeedBack)
                {
                    feedBackFunction(-1, null, "连接断开");
                }
            }catch(Exception e){
                Util.Log("excpetion:" + e.Message);
                Util.Log(e.StackTrace);
            }
        }

        /// <summary>
        /// Shared by every receive; ReadCallback runs ParseData, which copies out of it, before the
        /// next BeginReceive can overwrite it.
        /// </summary>
        byte[] buffer = new byte[BufferSize];
        /// <summary>
        /// Local version sent to the server in the "localver" request line.
        /// </summary>
        string versionString = "";
        public bool TryUpdate(IPEndPoint remote, NewHQManager.TryUpdateFeedBack function,string version)
        {
            // Close runs before the new callback is stored, so a still-open earlier connection
            // reports its -1 to the earlier caller.
            Close();
            versionString = version;
            this.feedBackFunction = function;
            Util.Log("连接自动更新服务器:" + remote);
            // A new socket is built whenever Close left none.
            if (socket == null)
            {
                socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.Debug, true);
                socket.LingerState = new LingerOption(false, 0);
                // Kernel receive buffer matches BufferSize; linger off makes socket.Close return
                // immediately.
                socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveBuffer, BufferSize);

            }
            
            // The socket itself is the async state, so OnConnectCallBack can tell whether it still
            // belongs to the current attempt.
            IAsyncResult iar = socket.BeginConnect(remote, new AsyncCallback(OnConnectCallBack), socket);
            // GoWait receives the connect's wait handle together with ConnectTimeOut; TryUpdate
            // returns true regardless of the outcome, which arrives only through feedBackFunction.
            NewHQManager.GoWait(iar.AsyncWaitHandle, ConnectTimeOut);
            return true;
        }

        void ConnectTimeOut()
        {
            //the connect still pending is stopped with the socket
            Close(false);
            // Reported here rather than through Close, so the caller sees "连接超时" instead of a
            // generic disconnect.
            this.feedBackFunction(-1, null, "连接超时");
        }
        void OnConnectCallBack(IAsyncResult iar)
        {
            Socket tmpsocket = (Socket)iar.AsyncState;
            try
            {
                // EndConnect throws if the connect failed or the socket was closed by a timeout.
                tmpsocket.EndConnect(iar);
                this.isClosed = false;
                // Parsing state is reset for each new connection, so every update starts reading a
                // fresh length prefix at index 0.
                this.isNewData = true;
                this.totalCount = 0;
                this.index = 0;
                // Sends the single request line; its SendCallback then starts receiving the reply.
                this.SendData("localver " + this.versionString);

            }catch(Exception e){
                Util.Log("exception:" + e.Message);
                Util.Log(e.StackTrace);
                //a connect that timed out was closed and reported already
                if (tmpsocket == socket)
                    this.feedBackFunction(-1, null, e.Message);
            }
        }

        /// <summary>
        /// Lengths of sends in flight, in send order; SendCallback dequeues one per completion and
        /// compares it with the bytes actually sent.
        /// </summary>
        Queue<int> tosentpacketlength = new Queue<int>();
        void SendData(string msg, AsyncCallback sendcallbackfunction = null)
        {
            Util.Log(this + " msg=" + msg);
            // Encoded with the platform default code page and ended with a newline, e.g. "localver
            // X" becomes 11 bytes.
            byte[] sendbuff = Encoding.Default.GetBytes(msg + "\n");
            try
            {
                // The length is queued before BeginSend so it is already there when the callback
                // runs, even if the send completes at once.
                tosentpacketlength.Enqueue(sendbuff.Length);
                socket.BeginSend(sendbuff, 0, sendbuff.Length, SocketFlags.None, sendcallbackfunction == null ? new AsyncCallback(SendCallback) : sendcallbackfunction, this);
            }
            catch (Exception e)
            {
                Util.Log(this.ToString() + " exception:" + e.Message);
                Util.Log(e.StackTrace);
                // Only a lost connection closes; other send failures are just logged.
                if (!this.socket.Connected)
                {
                    Util.Log(this.ToString() + "连接已经断开");
                    this.Close();
                }
            }
        }


        public void SendCallback(IAsyncResult ar)
        {
            Util.Log("异步发送了数据:" + this);
            try
            {
                AutoUpdateReceiever current = ar.AsyncState as AutoUpdateReceiever;
                // The state is always this when set by SendData; a mismatch closes with a -1
                // report.
                if (current != this)
                {
                    Util.Log("异步发送了数据 错误，AsyncState与当前对象不符合");
                    Close();
                    return;
                }
                int alreadysendbytecount = socket.EndSend(ar);
                if (alreadysendbytecount < 0)
                {
                    Util.Log("异步发送了数据 错误，已经发送的字节数小于0");
                    Close();
                    return;
                }
                int shouldsendbytecount = tosentpacketlength.Dequeue();
                // A partial send counts as failure: Close reports -1 and no reply is awaited.
                if (alreadysendbytecount != shouldsendbytecount)
                {
                    Util.Log("异步发送了数据 错误，发送的字节数为:" + alreadysendbytecount + " 不等于应该发送到字节数:" + shouldsendbytecount);
                    Close();
                    return;
                }
                Util.Log("成功发送了:" + shouldsendbytecount + " 字节的数据到" + this);
                // The request is complete, so the reply is read now; nothing is read before the
                // first send finishes.
                BeginReceivePacket();
            }
            catch (Exception e)
            {
                Util.Log("excpetion ex=" + e.Message);
                Util.Log(e.StackTrace);
                if (!this.socket.Connected)
                {
                    Util.Log(this.ToString() + "连接已经断开");
                    this.Close();
                }

            }
        }

        public void BeginReceivePacket()
        {
            // After a Close the socket is null, so the receive loop stops here.
            if (this.socket == null)
            {
                Util.Log("错误 socket为空");
                return;
            }
            try
            {
                Util.Log("开始异步接收数据 remote=" + this);

                // If the socket is no longer connected, no receive is started and nothing is
                // reported.
                if(this.socket.Connected)
                    socket.BeginReceive(buffer, 0, BufferSize, SocketFlags.None, new AsyncCallback(ReadCallback), this);


            }
            catch (Exception e)
            {
                Util.Log("remote=" + this + " exception" + e.Message);
                Util.Log(e.StackTrace);
                if (!this.socket.Connected)
                {
                    Util.Log("连接已经断开:" + this);
                    this.Close();
                }
            }
        }

        /// <summary>
        /// Package length from the decimal prefix; it grows digit by digit even when the prefix
        /// spans reads, and 0 means no update.
        /// </summary>
        int totalCount = 0;
        /// <summary>
        /// True until the space after the length prefix has been found.
        /// </summary>
        bool isNewData = true;
        /// <summary>
        /// Holds the whole package; allocated once totalCount is known.
        /// </summary>
        byte[] updateContent;
        /// <summary>
        /// Bytes of the package stored in updateContent so far.
        /// </summary>
        int index = 0;
        public void ReadCallback(IAsyncResult ar)
        {
            Util.Log("异步接收到数据:" + this);
            // Drops completions that arrive after Close, when socket may already be null.
            if (isClosed == true)
                return;

            try
            {
                AutoUpdateReceiever current = ar.AsyncState as AutoUpdateReceiever;
                if (current != this)
                {
                    Util.Log("异步接收数据 错误，AsyncState与当前对象不符合");
                    Close();
                    return;
                }

                int bytesRead = socket.EndReceive(ar);
                Util.Log(this + " 此次读取到了" + bytesRead + "字节");
                if (bytesRead > 0)
                {
                    // False means more bytes are expected, or ParseData has already reported a bad
                    // package and closed, in which case BeginReceivePacket finds no socket and
                    // stops.
                    if (ParseData(buffer, bytesRead) == false)
                    {
                        BeginReceivePacket();
                    }
                    else
                    {
                        // totalCount 0 means the server sent a zero length prefix, so nothing is
                        // to be updated.
                        if (this.totalCount == 0)
                        {
                            this.feedBackFunction(2, null, "无需更新");
                        }
                        else
                        {
                            this.feedBackFunction(1, null, "发现更新包，需要更新");
                        }
                        // The result was just reported, so the close sends no extra -1.
                        Close(false);
                    }
                }
                else
                {
                    // A read of 0 bytes means the server closed; throwing lets the catch below
                    // close with a -1 report.
                    throw new Exception(this + " 收到字节数<0");
                }
                
            }
            catch (Exception e)
            {
                Util.Log(this.ToString() + " exception:" + e.Message);
                Util.Log(e.StackTrace);
                // Connected still says true after the server closes the connection (a read of 0
                // bytes), so that case closes too.
                if (!this.socket.Connected || !(e is SocketException))
                {
                    Util.Log(this.ToString() + "连接已经断开");
                    this.Close();
                }
            }


        }


        /// <summary>
        /// Consumes one received chunk; returns true once the prefix was 0 or the whole package has
        /// been received and written, and false while more is expected or after a failure it has
        /// already reported.
        /// </summary>
        bool ParseData(byte[] content, int count)
        {
            
            try
            {
                if (this.isNewData == true)//新数据
                {
                    this.isNewData = false;
                    int i = 0;
                    // Reads decimal digits up to the first space, e.g. chunk "12 abc..." gives 1,
                    // then 1*10+2 = 12, with i stopping at 2.
                    for (i = 0; i < count; i++)
                    {
                        if (content[i] == ' ')
                        {
                            break;//空格，表示一个单词
                        }
                        this.totalCount *= 10;
                        this.totalCount += (content[i] - '0');
                    }
                    if (i == count)
                    {
                        //长度还没收完，下次接着解析
                        this.isNewData = true;
                        return false;
                    }


                    if (this.totalCount == 0)
                    {
                        return true;
                    }
                    else
                    {
                        this.updateContent = new byte[this.totalCount];
                        // Package bytes in the first chunk start right after the space: with count
                        // 15 and i 2, 12 bytes go to updateContent[0..11]. More bytes than
                        // totalCount make Array.Copy throw, which the catch reports as a bad
                        // package.
                        Array.Copy(content, i + 1, this.updateContent, this.index, count - (i + 1));
                        this.index += (count - (i + 1));
                        // Multiplied as long so index*100 cannot overflow int; e.g. index 7300 of
                        // 14600 gives 50%.
                        string msg = "下载更新包 (" + (this.index * 100L) / (this.totalCount) + "%)";
                        this.feedBackFunction(0, null, msg);
                        if (this.index == this.totalCount)
                        {
                            Util.Log("成功接收了全部的数据:" + this.totalCount + " 字节");
                            ProcessUpdateFiles(this.updateContent);
                            return true;
                        }
                    }
                    
                }
                else
                {
                    // Later chunks are appended whole at index.
                    Array.Copy(content, 0, this.updateContent, this.index, count);
                    this.index += count;
                    string msg = "下载更新包 (" + (this.index * 100L) / (this.totalCount) + "%)";
                    this.feedBackFunction(0, null, msg);
                    Util.Log("index=" + this.index + " count=" + count + " total=" + this.totalCount);
                    if (this.index == this.totalCount)
                    {
                        Util.Log("成功接收了全部的数据:" + this.totalCount + " 字节");
                        ProcessUpdateFiles(this.updateContent);
                        return true;
                    }
                }
                
            }
            catch (Exception e)
            {
                Util.Log("exception ex=" + e.StackTrace);
                Util.Log(e.StackTrace);
                //更新包无法处理：告诉调用者，不再等待
                this.feedBackFunction(-1, null, "更新包错误:" + e.Message);
                // Close(false) because the error has just been reported; ParseData then returns
                // false and the next BeginReceivePacket finds no socket.
                Close(false);
            }
            Util.Log("消息处理完毕");
            return false;
        }

        /// <summary>
        /// Splits the package into records "&lt;size&gt; &lt;name&gt; &lt;bytes&gt;" placed back to
        /// back, e.g. "3 a.txt xyz2 b.dat pq" saves a.txt holding xyz and b.dat holding pq. The
        /// second space ends the name, so names hold no spaces.
        /// </summary>
        void ProcessUpdateFiles(byte[] content)
        {
            int indextmp = 0;
            int filesize = -1;
            int nameindex = 0;
            string fileName = "";
            byte[] filecontent = null;
            int recordstart = 0;
            while( indextmp < content.Length)
            {
                //once the name is read the content follows, even when it starts with a space
                if (content[indextmp] == ' ' && fileName == "")
                {
                    if (filesize == -1)
                    {
                        // int.Parse throws on a malformed size, and Array.Copy throws when a
                        // record claims more bytes than remain; either one propagates to
                        // ParseData, which reports the package as bad.
                        filesize = int.Parse(Encoding.Default.GetString(content, recordstart, indextmp - recordstart));
                        nameindex = indextmp + 1;

                        filecontent = new byte[filesize];
                    }
                    else
                    {
                        fileName = Encoding.Default.GetString(content, nameindex, indextmp - nameindex);
                    }
                }
                else if ( filesize != -1 && fileName != "")
                {
                    Array.Copy(content, indextmp, filecontent, 0, filesize);
                    indextmp += filesize;
                    SaveFile(filecontent, fileName);
                    filesize = -1;
                    fileName = "";
                    // The next record's size starts right after this file's bytes.
                    recordstart = indextmp;
                    continue;
                }
                indextmp++;
            }
        }

        /// <summary>
        /// Writes one file under the "data" folder in the base directory, creating that folder if
        /// needed and overwriting any file of the same name.
        /// </summary>
        void SaveFile(byte[] content,string fileName)
        {
            string dataDir = AppDomain.CurrentDomain.BaseDirectory + "data";

            if (!Directory.Exists(dataDir))
            {
                Directory.CreateDirectory(dataDir);
            }
            // The base path ends in a separator so the prefix test below rejects a sibling such as
            // "data2"; a name like "../x" resolves outside it and is skipped.
            string baseDir = Path.GetFullPath(dataDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // An absolute fileName replaces dataDir in Path.Combine and so fails the same check.
            string filePath = Path.GetFullPath(Path.Combine(dataDir, fileName));
            if (!filePath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
            {
                Util.Log("文件名不在数据目录内，忽略:" + fileName);
                return;
            }
            // A name with a subfolder that doesn't exist makes FileStream throw, and the exception
            // reaches ParseData's catch.
            using var fs = new FileStream(filePath, FileMode.Create, FileAccess.Write);
            fs.Write(content, 0, content.Length);
            fs.Close();
        }

        
        /// <summary>
        /// Logs the command and returns true in every case.
        /// </summary>
        bool ProcessCommand(string command)
        {
            try
            {

                Util.Log(this + " command=" + command);
                

            }catch(Exception e){
                Util.Log("excpetion:" + e.Message);
                Util.Log(e.StackTrace);
            }
            return true;
        }


    }
}
