using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace KiiikCommon
{
    /// <summary>
    /// Logging and hashing shared by every connector.
    /// </summary>
    public static class Util
    {
        private static object logLock = new object();

        /// <summary>
        /// Appends a time-stamped line, with the calling method's name, to the day's file in the
        /// log folder beside the program. An empty message marks that the method was entered.
        /// </summary>
        public static void Log(string msg)
        {
            try
            {
                var method = new StackFrame(1).GetMethod();
                string caller = method == null ? "" : method.DeclaringType?.Name + "." + method.Name;
                string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log");
                string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + caller + "] " + msg + Environment.NewLine;
                lock (logLock)
                {
                    Directory.CreateDirectory(dir);
                    File.AppendAllText(Path.Combine(dir, DateTime.Now.ToString("yyyyMMdd") + ".log"), line);
                }
            }
            catch (Exception)
            {
                // Nothing is left to report a failure of the log itself to.
            }
        }

        /// <summary>
        /// The MD5 of the text, as lower-case hex.
        /// </summary>
        public static string GetMD5(string text)
        {
            byte[] hash = MD5.HashData(Encoding.Default.GetBytes(text ?? ""));
            StringBuilder sb = new StringBuilder();
            foreach (byte b in hash)
            {
                sb.Append(b.ToString("x2"));
            }
            return sb.ToString();
        }
    }
}
