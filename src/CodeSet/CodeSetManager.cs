using System;
using System.Collections.Generic;
using System.IO;
using KiiikCommon;
using plc;

namespace CodeSet
{
    /// <summary>
    /// Holds the contract list. The local code-info file in the data folder has one contract a
    /// line: code|exchange.
    /// </summary>
    public static class CodeSetManager
    {
        internal static List<CodeInfo> codeInfoList = new List<CodeInfo>();

        public static string CodeInfoFile
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "codeinfo.txt"); }
        }

        /// <summary>
        /// Loads the contract list from the file, "" meaning the local code-info file, and puts it
        /// in place of the list held.
        /// </summary>
        public static void ParseCodeInfoFile(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path))
                {
                    path = CodeInfoFile;
                }
                if (!File.Exists(path))
                {
                    Util.Log("未发现合约文件:" + path);
                    return;
                }
                List<CodeInfo> list = new List<CodeInfo>();
                foreach (string line in File.ReadAllLines(path))
                {
                    string[] fields = line.Split('|');
                    if (fields.Length >= 2)
                    {
                        list.Add(new CodeInfo(fields[0], fields[1]));
                    }
                }
                codeInfoList = list;
                Util.Log("加载合约个数:" + list.Count);
            }
            catch (Exception ex)
            {
                Util.Log("exception:" + ex.Message);
                Util.Log(ex.StackTrace);
            }
        }
    }
}
