/*
 * Fetches the contract list in one short blocking exchange: connect with a timeout, send one
 * request line, then read until the first newline. The rows after the "codeinfo " prefix are
 * written one per line to CodeSetManager.CodeInfoFile and loaded with ParseCodeInfoFile. If any
 * step throws, ParseCodeInfoFile is still called, then the callback gets the reason and false is
 * returned.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using CodeSet;
using KiiikCommon;

namespace NewHQData
{
    /// <summary>
    /// Client for the species server, which serves the contract list. It asks "codeinfo" and is
    /// answered "codeinfo code|exchange;code|exchange;...", one line ended by \n.
    /// </summary>
    class SpeciesReceiver
    {
        public const int BufferSize = 14600;

        /// <summary>
        /// Synchronous: downloads the list into the local code-info file and loads it. On failure
        /// the local file is loaded, the callback is told why, and false is returned.
        /// </summary>
        public bool Connect(IPEndPoint ipendpoint, NewHQManager.CodeInfoInitFinishCallBack function)
        {
            Util.Log("连接品种服务器:" + ipendpoint);
            string reason;
            try
            {
                using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
                {
                    IAsyncResult result = socket.BeginConnect(ipendpoint, null, null);
                    // If the connect does not finish within TimeOutManager.TimeOutSeconds, this
                    // goes to the failure path; the using block disposes the socket either way.
                    if (!result.AsyncWaitHandle.WaitOne(TimeOutManager.TimeOutSeconds * 1000))
                    {
                        throw new Exception("连接超时");
                    }
                    socket.EndConnect(result);
                    // A server that stays silent makes Receive throw after the same timeout,
                    // instead of blocking forever.
                    socket.ReceiveTimeout = TimeOutManager.TimeOutSeconds * 1000;
                    socket.Send(Encoding.Default.GetBytes("codeinfo\n"));

                    byte[] buffer = new byte[BufferSize];
                    StringBuilder sb = new StringBuilder();
                    string received = "";
                    // Reads until the first newline; any bytes after it are ignored. Zero bytes
                    // means the server closed before sending a full line.
                    while (received.IndexOf('\n') == -1)
                    {
                        int count = socket.Receive(buffer);
                        if (count <= 0)
                        {
                            throw new Exception("品种服务器断开连接");
                        }
                        sb.Append(Encoding.Default.GetString(buffer, 0, count));
                        received = sb.ToString();
                    }
                    string command = received.Substring(0, received.IndexOf('\n'));
                    if (!command.StartsWith("codeinfo "))
                    {
                        throw new Exception("无法解析的合约列表:" + command);
                    }
                    // Empty rows are dropped, so "a|b;c|d;" gives two rows. A bare "codeinfo "
                    // writes an empty file, while a line without that prefix is rejected.
                    string[] rows = command.Substring("codeinfo ".Length).Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                    // Creates the folder so that the first write does not fail when it is missing.
                    Directory.CreateDirectory(Path.GetDirectoryName(CodeSetManager.CodeInfoFile));
                    File.WriteAllLines(CodeSetManager.CodeInfoFile, rows);
                    CodeSetManager.ParseCodeInfoFile("");
                    return true;
                }
            }
            catch (Exception ex)
            {
                Util.Log("exception:" + ex.Message);
                Util.Log(ex.StackTrace);
                reason = ex.Message;
            }
            // Reached only through the catch block, so reason is always set here.
            CodeSetManager.ParseCodeInfoFile("");
            function(false, null, "合约初始化失败:" + reason);
            return false;
        }
    }
}
