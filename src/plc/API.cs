using System;
using System.Collections.Generic;
using CodeSet;
using KiiikCommon;
using NewHQData;

namespace plc
{
    /// <summary>
    /// What the terminal's plugins share: the user, the code set and the loaded plugins.
    /// </summary>
    public static class API
    {
        public delegate void KanzhangdieUserCallBack(string msg);
        public delegate void KanZhangDieInfoCallBack(string msg);
        /// <summary>
        /// A loaded plugin, as the calling program hands it in: it is told a code and its
        /// parameters.
        /// </summary>
        public delegate void PluginCallBack(int code, object[] param);

        private static List<PluginCallBack> loadedPlugins = new List<PluginCallBack>();

        public static string GetUsername()
        {
            return NewHQManager.GetUsername();
        }

        public static string GetToken()
        {
            return NewHQManager.GetToken();
        }

        /// <summary>
        /// The code set's own instance for the contract, or null when the code set lacks it.
        /// </summary>
        public static CodeInfo GetCodeInfo2(string code, string exchange)
        {
            foreach (CodeInfo codeInfo in CodeSetManager.codeInfoList)
            {
                if (codeInfo.Code == code && codeInfo.ExchangeCode == exchange)
                {
                    return codeInfo;
                }
            }
            return null;
        }

        public static void LoadPlugin(PluginCallBack plugin)
        {
            lock (loadedPlugins)
            {
                loadedPlugins.Add(plugin);
            }
        }

        public static void NotifyAllLoadedPlugin(int code, object[] param)
        {
            List<PluginCallBack> plugins;
            lock (loadedPlugins)
            {
                plugins = new List<PluginCallBack>(loadedPlugins);
            }
            foreach (PluginCallBack plugin in plugins)
            {
                try
                {
                    plugin(code, param);
                }
                catch (Exception ex)
                {
                    Util.Log("exception:" + ex.Message);
                    Util.Log(ex.StackTrace);
                }
            }
        }
    }
}
