/*
 * Acts as the static entry point between the client and its remote services: login and account,
 * species (code table), real-time quotes, history data, plugins and auto-update. Init must run
 * first. It reads one endpoint list per service from setting/ServerInfo.xml and creates the shared
 * connector, receiver, register and timeout objects. The public methods then check their
 * arguments, take the first endpoint of the matching list and forward the call with the caller's
 * callback. Results come back through those delegates rather than the return value. The quote
 * client and history receiver are created lazily by their login methods, and Logout tears all
 * three sessions down.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Xml;
using System.Net;
using KiiikCommon;
using System.IO;
using CodeSet;
using plc;
using System.Threading;
using System.Net.Sockets;
using System.Reflection;

namespace NewHQData
{
    /// <summary>
    /// All state is static, so there is one session per process, and calls from different threads
    /// share the same fields.
    /// </summary>
    public class NewHQManager
    {
        /// <summary>
        /// Created on the first LoginHQFrontServer call and reused afterwards; until then the
        /// Request* and ClearUpdate methods send nothing.
        /// </summary>
        private static RealHQClientApp realHQClientApp;
        private static AuthServerConnector authServerConnector;
        /// <summary>
        /// Created on the first LoginHistoryServer call; GetHistoryData returns false while it is
        /// still null.
        /// </summary>
        private static HisDataReceiver hisDataReceiver;
        /// <summary>
        /// Filled by the Load* methods during Init; only element [0] of each list is ever used by
        /// the login and update methods here.
        /// </summary>
        internal static List<IPEndPoint> authServerList;
        internal static List<IPEndPoint> speciesServerList;
        internal static List<IPEndPoint> historyServerList;
        /// <summary>
        /// Unlike the other lists, this one is created at declaration and is not rebuilt or loaded
        /// by Init.
        /// </summary>
        internal static List<IPEndPoint> frontServerList=new List<IPEndPoint>();
        internal static List<IPEndPoint> autoUpdateServerList;
        internal static List<IPEndPoint> regServerList;
        /// <summary>
        /// Set by LoginAuthServer before the connection is attempted, and reset to an empty string
        /// by Logout after the plugins are notified.
        /// </summary>
        internal static string username;

        internal static string mobile;
        internal static string nickname;
        internal static string token;
        internal static string password;

        public static bool isDuringLoginProcess=false;
        /// <summary>
        /// Returns null before any login attempt and "" after Logout.
        /// </summary>
        public static string GetUsername()
        {
            return username;
        }

        public static string Mobile
        {
            get { return mobile; }
        }

        public static string GetNickName()
        {
            return nickname;
        }

        public static string Token
        {
            get { return token; }
        }

        /// <summary>
        /// Must run before any method that uses authServerConnector, the server lists or
        /// timeOutManager; those methods do not check for null and would throw.
        /// </summary>
        public static void Init()
        {
            Util.Log("");
            isDuringLoginProcess = false;

            // New lists are created on every call, so calling Init again does not add duplicate
            // endpoints on top of old ones.
            authServerList = new List<IPEndPoint>();
            speciesServerList = new List<IPEndPoint>();
            historyServerList = new List<IPEndPoint>();
            autoUpdateServerList = new List<IPEndPoint>();
            regServerList=new List<IPEndPoint>();
            // All five loaders read the same ServerInfo.xml on their own; a missing file leaves
            // the matching list empty and is reported later by the login or update call.
            LoadAuthServerList();
            LoadSpeciesServerList();
            LoadHistoryServers();
            LoadAutoUpdateServers();
            LoadRegServerList();
            // These objects are built after the lists are loaded and are replaced on every Init
            // call.
            authServerConnector = new AuthServerConnector();
            speciesReceiver = new SpeciesReceiver();
            autoUpdater = new AutoUpdateReceiever();
            registerClient=new RegisterClient();

            timeOutManager=new TimeOutManager();
        }

        /// <summary>
        /// Reads the config/AuthServers/AuthServer nodes into authServerList.
        /// </summary>
        private static void LoadAuthServerList()
        {
            Util.Log("");
            // The path is resolved against the application base directory, not the current working
            // directory.
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "setting", "ServerInfo.xml");
            if (!File.Exists(path))
            {
                return;
            }
            //从所给的配置文件中解析出认证服务器列表
            XmlDocument xml = new XmlDocument();
            // With no resolver, the document loads without resolving external resources such as
            // DTDs or external entities.
            xml.XmlResolver = null;
            // A malformed file makes Load throw, and nothing here catches it, so the exception
            // leaves Init.
            xml.Load(path);

            XmlNodeList nodes=xml.SelectNodes("config/AuthServers/AuthServer");
            if (nodes != null)
            {
                foreach (XmlNode node in nodes)
                {
                    IPAddress ip;
                    int port;
                    // A node is used only when both ip and port attributes exist and parse.
                    // IPAddress.TryParse takes only IPv4 or IPv6 literals, not host names, so such
                    // nodes are logged and skipped.
                    if (node.Attributes["ip"]!=null && node.Attributes["port"]!=null
                        && IPAddress.TryParse(node.Attributes["ip"].Value, out ip)
                        && int.TryParse(node.Attributes["port"].Value, out port))
                    {
                        // int.TryParse accepts values the IPEndPoint constructor rejects. For
                        // example, port="70000" passes the check, and the constructor then throws
                        // ArgumentOutOfRangeException, which is not caught here.
                        IPEndPoint endpoint=new IPEndPoint(ip,port);
                        authServerList.Add(endpoint);
                        Util.Log("增加登录服务器:" + endpoint);
                    }
                    else
                    {
                        Util.Log("无法解析登录服务器信息:" + node.OuterXml);
                    }
                }
            }

        }

       
        //请求插件信息
        public static void GetPluginInfo(int type,int start,int count, PluginInfoCallBack pluginfoCallback)
        {
            // The plugin methods forward directly to authServerConnector without a null check and
            // pass null as the last argument.
            authServerConnector.GetPluginInfo(type,start,count, pluginfoCallback, null);
        }

        public static void GetPluginRank(int start, int count, PluginInfoCallBack pluginfoCallback)
        {
            authServerConnector.GetPluginRank(start, count, pluginfoCallback, null);
        }

        public static void GetPluginScreenshot(string name,int Tag,string username, PluginInfoCallBack pluginfoCallback)
        {
            authServerConnector.GetPluginScreenshot(name, Tag, username, pluginfoCallback, null);
        }

        public static void GetPluginScore(string Pluginname,int start, int count, PluginInfoCallBack pluginfoCallback)
        {
            authServerConnector.GetPluginScore(Pluginname,start, count, pluginfoCallback, null);
        }

        public static void PluginInsertComment(string username,string Pluginname, string rate,string comment, string dateTime, PluginInfoCallBack pluginfoCallback)
        {
            authServerConnector.PluginInsertComment(username,Pluginname, rate, comment, dateTime, pluginfoCallback, null);
        }

        public static void GetPluginRights(string username, PluginRightsCallBack pluginRightsCallBack)
        {
            authServerConnector.GetPluginRights(username, pluginRightsCallBack);
        }

        public static void SearchPluginInfo(string text,PluginInfoCallBack pluginfoCallback)
        {
            authServerConnector.SearchPluginInfo(text, pluginfoCallback, null);
        }
        
        //获取历史数据
        public static bool GetHistoryData(CodeInfo codeInfo, string startdate,string enddate,CommObj reqCommObj)
        {
            // Returns false until LoginHistoryServer has created the receiver; after that the
            // receiver decides the result.
            if (hisDataReceiver != null)
            {
                return hisDataReceiver.GetHistoryData(codeInfo, startdate, enddate, reqCommObj);
            }
            return false;
        }
        //请求插件使用授权
        public static void ReqDownloadPluginRights(string pluginname, ReqPluginDownloadRightsCallBack aPluginDownloadRightsCallBack)
        {
            // Both plugin-download calls pass their callbacks straight through; progress and
            // results arrive only through those callbacks.
            authServerConnector.ReqDownloadPluginRights(pluginname, aPluginDownloadRightsCallBack);
        }
        //下载插件文件
        public static void DownloadPlugin(string name, PluginDownloadCallBack aPluginDownloadCallBack)
        {
            authServerConnector.DownloadPlugin(name, aPluginDownloadCallBack);
        }

	    //获取注册验证服务器地址列表
        private static void LoadRegServerList()
        {
            // Reads the config/RegAuthServers/RegAuthServer nodes into regServerList, using the
            // same parsing rules as LoadAuthServerList.
            Util.Log("");
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "setting", "ServerInfo.xml");
            if (!File.Exists(path))
            {
                return;
            }
            //从所给的配置文件中解析出注册服务器列表
            XmlDocument xml = new XmlDocument();
            xml.XmlResolver = null;
            xml.Load(path);

            XmlNodeList nodes = xml.SelectNodes("config/RegAuthServers/RegAuthServer");
            if (nodes != null)
            {
                foreach (XmlNode node in nodes)
                {
                    IPAddress ip;
                    int port;
                    if (node.Attributes["ip"] != null && node.Attributes["port"] != null
                        && IPAddress.TryParse(node.Attributes["ip"].Value, out ip)
                        && int.TryParse(node.Attributes["port"].Value, out port))
                    {
                        IPEndPoint endpoint = new IPEndPoint(ip, port);
                        regServerList.Add(endpoint);
                        Util.Log("增加注册服务器:" + endpoint);
                    }
                    else
                    {
                        Util.Log("无法解析注册服务器信息:" + node.OuterXml);
                    }
                }
            }


        }

        //获取品种服务器地址列表
        private static void LoadSpeciesServerList()
        {
            // Reads the config/SpeciesServers/SpeciesServer nodes, which InitCodeInfo uses as its
            // connect target.
            Util.Log("");
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "setting", "ServerInfo.xml");
            if (!File.Exists(path))
            {
                return;
            }
            //从所给的配置文件中解析出品种服务器列表
            XmlDocument xml = new XmlDocument();
            xml.XmlResolver = null;
            xml.Load(path);

            XmlNodeList nodes = xml.SelectNodes("config/SpeciesServers/SpeciesServer");
            if (nodes != null)
            {
                foreach (XmlNode node in nodes)
                {
                    IPAddress ip;
                    int port;
                    if (node.Attributes["ip"] != null && node.Attributes["port"] != null
                        && IPAddress.TryParse(node.Attributes["ip"].Value, out ip)
                        && int.TryParse(node.Attributes["port"].Value, out port))
                    {
                        IPEndPoint endpoint=new IPEndPoint(ip,port);
                        speciesServerList.Add(endpoint);
                        Util.Log("增加品种服务器:" + endpoint);
                    }
                    else
                    {
                        Util.Log("无法解析品种服务器信息:" + node.OuterXml);
                    }
                }
            }
        }

        //获取历史数据服务器地址列表
        private static void LoadHistoryServers()
        {
            // Reads the config/HistoryServers/HistoryServer nodes, used by LoginHistoryServer.
            Util.Log("");
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "setting", "ServerInfo.xml");
            if (!File.Exists(path))
            {
                return;
            }
            //从所给的配置文件中解析出历史数据服务器列表
            XmlDocument xml = new XmlDocument();
            xml.XmlResolver = null;
            xml.Load(path);

            XmlNodeList nodes = xml.SelectNodes("config/HistoryServers/HistoryServer");
            if (nodes != null)
            {
                foreach (XmlNode node in nodes)
                {
                    IPAddress ip;
                    int port;
                    if (node.Attributes["ip"] != null && node.Attributes["port"] != null
                        && IPAddress.TryParse(node.Attributes["ip"].Value, out ip)
                        && int.TryParse(node.Attributes["port"].Value, out port))
                    {
                        IPEndPoint endpoint = new IPEndPoint(ip, port);
                        historyServerList.Add(endpoint);
                        Util.Log("增加历史服务器:" + endpoint);
                    }
                    else
                    {
                        Util.Log("无法解析历史服务器信息:" + node.OuterXml);
                    }
                }
            }
        }

        /// <summary>
        /// Reads the config/AutoUpdateServers/AutoUpdateServer nodes, used by TryUpdate.
        /// </summary>
        private static void LoadAutoUpdateServers()
        {
            Util.Log("");
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "setting", "ServerInfo.xml");
            if (!File.Exists(path))
            {
                return;
            }
            //从所给的配置文件中解析出自动更新服务器列表
            XmlDocument xml = new XmlDocument();
            xml.XmlResolver = null;
            xml.Load(path);

            XmlNodeList nodes = xml.SelectNodes("config/AutoUpdateServers/AutoUpdateServer");
            if (nodes != null)
            {
                foreach (XmlNode node in nodes)
                {
                    IPAddress ip;
                    int port;
                    if (node.Attributes["ip"] != null && node.Attributes["port"] != null
                        && IPAddress.TryParse(node.Attributes["ip"].Value, out ip)
                        && int.TryParse(node.Attributes["port"].Value, out port))
                    {
                        IPEndPoint endpoint = new IPEndPoint(ip, port);
                        autoUpdateServerList.Add(endpoint);
                        Util.Log("增加自动更新服务器:" + endpoint);
                    }
                    else
                    {
                        Util.Log("无法解析自动更新服务器信息:" + node.OuterXml);
                    }
                }
            }
        }

        /// <summary>
        /// Returns false without calling the callback when the callback is missing or no update
        /// server is configured. Otherwise it returns whatever autoUpdater.TryUpdate returns for
        /// the first server.
        /// </summary>
        public static bool TryUpdate(TryUpdateFeedBack function,string version)
        {
            if (function == null)
            {
                Util.Log("获取更新信息错误 未发现回调函数");
                return false;
            }

            // Throws if Init has not run, because autoUpdateServerList is still null.
            if (autoUpdateServerList.Count == 0)
            {
                Util.Log("获取更新信息错误 未发现更新服务器地址");
                return false;
            }

            return  autoUpdater.TryUpdate(autoUpdateServerList[0],function,version);
         
        }

        /// <summary>
        /// A true return only means the connection attempt was started; the login outcome is
        /// reported later through the callback.
        /// </summary>
        public static bool LoginAuthServer(AuthServerLoginFeedbackCallBack function,AuthServerDisconnectedCallBack disconnectCallBack,AuthServerKickoutCallBack authServerKickOutFunction,string aUsername, string pwd)
        {
            // Without a callback there is nowhere to report, so this failure is only logged.
            if (function == null)
            {
                Util.Log("登录错误 未发现回调函数");
                return false;
            }
            if (string.IsNullOrEmpty(aUsername))
            {
                // Empty input is reported through the callback with false and a null object, as
                // well as through the return value.
                function(false, null, "登录错误：请输入用户名");
                return false;
            }
            if (string.IsNullOrEmpty(pwd))
            {
                function(false, null, "登录错误：请输入密码");
                return false;
            }
            // The credentials are stored before the server list is checked, so they stay set even
            // when no auth server exists.
            username = aUsername;
            password = pwd;
            if (authServerList.Count == 0)
            {
                Util.Log("认证服务器个数为0,无法登录");
                function(false, null,  "登录错误：无法找到登录服务器");
                return false;
            }

            Util.Log("开始登录认证服务器:" + authServerList[0] +" 用户名:" + username);
            // Only the first configured auth server is tried; later entries are not used as
            // fallbacks here.
            authServerConnector.Connect(authServerList[0], function, disconnectCallBack, authServerKickOutFunction);
            return true;
        }

        /// <summary>
        /// aUsername is not validated here; it goes as given to the quote client.
        /// </summary>
        public static bool LoginHQFrontServer(QuoteFrontLoginFeedbackCallBack function,  string aUsername)
        {
            if (function == null)
            {
                Util.Log("登录错误 未发现回调函数");
                return false;
            }
            if (realHQClientApp == null)
            {
                realHQClientApp = new RealHQClientApp();
            }

            // Clear runs on every call, including when the call then fails for lack of a front
            // server, so any earlier quote state is dropped either way.
            realHQClientApp.Clear();

            if (frontServerList.Count == 0)
            {
                function(false, null, "行情服务器登录错误：未发现行情服务器地址!");
                return false;
            }
            Util.Log("connect:" + frontServerList[0]);
            realHQClientApp.Connect(function,aUsername,frontServerList[0]);

            return true;
        }

        /// <summary>
        /// The token parameter hides the static token field, so the value passed by the caller is
        /// the one sent.
        /// </summary>
        public static bool LoginHistoryServer(HisQuoteLoginFeedbackCallBack function, string aUsername, string token)
        {
            if (function == null)
            {
                Util.Log("登录错误 未发现回调函数");
                return false;
            }
            // The receiver is created once and reused on later logins.
            if (hisDataReceiver == null)
            {
                hisDataReceiver = new HisDataReceiver();
            }

            if (historyServerList.Count == 0)
            {
                function(false, null, "历史行情服务器登录错误：未发现服务器地址!");
                return false;
            }
          
            hisDataReceiver.Connect(historyServerList[0], function, aUsername, token);

            return true;
        }

        /// <summary>
        /// When speciesReceiver.Connect returns false, the callback is not called here. The method
        /// still returns true, so the return value only says that a connection was attempted.
        /// </summary>
        public static bool InitCodeInfo(CodeInfoInitFinishCallBack function)
        {
            if (function == null)
            {
                Util.Log("登录错误 未发现回调函数");
                // Even on failure, CodeSetManager.ParseCodeInfoFile is called before returning.
                CodeSetManager.ParseCodeInfoFile("");
                return false;
            }
			
            if (speciesServerList.Count == 0)
            {
                CodeSetManager.ParseCodeInfoFile("");
                function(false, null, "品种服务器登录错误 未发现服务器地址!");
                return false;
            }
            // Throws if Init has not run, because speciesReceiver is null.
            bool ret = speciesReceiver.Connect(speciesServerList[0], function);

            if (ret)
            {
                function(ret, null, ret ? "合约初始化成功" : "合约初始化失败");
            }

            return true;
        }
           
        /// <summary>
        /// Like the three request methods below it, this returns true even when no quote client
        /// exists yet, in which case nothing is sent.
        /// </summary>
        public static bool RequestSnapShotPlusUpdate(List<CodeInfo> codeInfoList,CommObj reqCommObj)
        {
            if (realHQClientApp != null)
            {
                realHQClientApp.RequestSnapShotPlusUpdate(codeInfoList, reqCommObj);
            }
            return true;
        }

        public static bool RequestSnapShot(List<CodeInfo> codeInfoList, CommObj reqCommObj)
        {
            if (realHQClientApp != null)
            {
                realHQClientApp.RequestSnapShot(codeInfoList, reqCommObj);
            }
            return true;
        }

        public static bool RequestFenshi(CodeInfo codeInfo, CommObj reqCommObj)
        {
            if (realHQClientApp != null)
            {
                realHQClientApp.RequestFenshi(codeInfo,reqCommObj);
            }
            return true;
        }

        public static bool ClearUpdate(List<CodeInfo> codeInfoList, CommObj reqCommObj)
        {
            if (realHQClientApp != null)
            {
                realHQClientApp.ClearUpdate(codeInfoList,reqCommObj);
            }
            return true;
        }

        /// <summary>
        /// Each session is closed only if its object exists, so Logout can run before any login.
        /// </summary>
        public static void Logout()
        {
            if (authServerConnector != null)
            {
                authServerConnector.Logout();
            }
            if (realHQClientApp != null)
            {
                realHQClientApp.Disconnect();
            }
            if (hisDataReceiver != null)
            {
                hisDataReceiver.Logout();
            }
            // Plugins receive code 2 with the user name. This is built before username is reset,
            // so the plugins still see the name that is logging out.
            int code = 2;
            object[] param = { username };
            API.NotifyAllLoadedPlugin(code, param);
            username = "";
        }

        /// <summary>
        /// 发送注册验证信号
        /// </summary>
        public static void RegisterNewAccount(string mobile, string password, string verifyCode, string nickname, RegFeedbackCallBack regFeedBackFun)
        {
            // The mobile number is written to the log. If Init has not run, nothing happens and
            // regFeedBackFun is never called.
            Util.Log("开始注册新的账号 mobile=" + mobile);
            if (registerClient != null)
            {
                registerClient.RegisterNewAccount(mobile, password, verifyCode,nickname,regFeedBackFun);
            }
        }
        /// <summary>
        /// 请求手机验证码
        /// </summary>
        public static bool GetVerifyCode(string mobile,RegFeedbackCallBack callback)
        {
	        // Returns false without calling the callback when registerClient is null, that is,
	        // before Init.
	        Util.Log("开始获取手机验证码");
            if (registerClient != null)
            {
                return registerClient.GetVerifyCode(mobile, callback);
            }
            return false;
        }
        //查询账号是否存在
        public static bool GetVerifyAccount(string account,AccountbackCallBack callback)
        {
            // Same pattern: the result is false before Init, otherwise whatever registerClient
            // returns.
            Util.Log("开始确认账号是否存在");
            if (registerClient != null)
            {
                return registerClient.GetVerifyAccount(account, callback);
            }
            return false;
        }

        //校验短信验证码是否正确
        public static bool GetVerifySms(string account, PhoneMessCallBack callback)
        {
            // Forwards to registerClient with the same null guard as the methods above.
            Util.Log("开始确认短信验证码是否正确");
            if (registerClient != null)
            {
                return registerClient.GetVerifySms(account, callback);
            }
            return false;
        }
        //重置密码保存
        public static bool GetVerifyResPass(string account, ResetPassCallBack callback)
        {
	        // Forwards to registerClient with the same null guard as the methods above.
	        Util.Log("开始重置密码");
            if (registerClient != null)
            {
                return registerClient.GetVerifyResPass(account, callback);
            }
            return false;
        }

        public static void GetKanzhangdieUser(string username,DateTime time,double newPrice,CodeInfo codeInfo,char kanzhangdie,API.KanzhangdieUserCallBack akanzhangdieuserCallBack)
        {
            // This and the four prediction calls below do nothing, and never call their callbacks,
            // while authServerConnector is null.
            Util.Log("开始请求看涨跌人数");
            if (authServerConnector != null)
            {
                authServerConnector.GetKanzhangdieUser(username,time,newPrice,codeInfo,kanzhangdie,akanzhangdieuserCallBack);
            }
        }

        public static void GetKanZhangDieInfo(int count,int perNum,int num,bool tr,CodeInfo codeInfo, API.KanZhangDieInfoCallBack aKanZhangDieInfoCallBack)
        {
            Util.Log("开始请求当前合约所以的预测数据");
            if (authServerConnector != null)
            {
                authServerConnector.GetKanZhangDieInfo(count, perNum, num, tr,codeInfo, aKanZhangDieInfoCallBack);
            }
        }

        public static void GetYuCeInfo(string count, int perNum, int num, string username, API.KanZhangDieInfoCallBack aKanZhangDieInfoCallBack)
        {
            Util.Log("开始请求用户的预测信息");
            if (authServerConnector != null)
            {
                authServerConnector.GetYuCeInfo(count, perNum, num, username, aKanZhangDieInfoCallBack);
            }
        }

        public static void GetYingJiaInfo(int count, int perNum, int num, API.KanZhangDieInfoCallBack aKanZhangDieInfoCallBack)
        {
            Util.Log("开始请求用户的预测排名信息");
            if (authServerConnector != null)
            {
                authServerConnector.GetYingJiaInfo(count, perNum, num, aKanZhangDieInfoCallBack);
            }
        }

        public static void GetUser(string name, API.KanZhangDieInfoCallBack aKanZhangDieInfoCallBack)
        {
            Util.Log("开始请求用户的预测排名信息");
            if (authServerConnector != null)
            {
                authServerConnector.GetUser(name,  aKanZhangDieInfoCallBack);
            }
        }


        public static bool IsAuthed()
        {
            // False before Init; otherwise it reflects the connector's IsAuthed state.
            return authServerConnector!=null && authServerConnector.IsAuthed;
        }
        
        /// <summary>
        /// Returns mobile only when some frame on the current call stack runs a method from a
        /// module whose name text equals "KChat.dll"; otherwise it returns "".
        /// </summary>
        public static string GetMobile()
        {
            try
            {
                // Frames are scanned from this method outward. Frame 0 is GetMobile itself, so the
                // match must come from this module or from a caller up the stack.
                StackTrace st = new StackTrace(true);
                for (int i=0;i<st.FrameCount;i++)
                {
                    StackFrame sf=st.GetFrame(i);
                    Module md=sf.GetMethod().Module;
                    if (md.ToString().Equals("KChat.dll"))
                    {
                        return mobile;
                    }
                }

            }
            catch (Exception ex)
            {
                // Errors while walking the stack are logged and fall through to the final return.
                Util.Log("exception:" + ex.Message);
                Util.Log(ex.StackTrace);
            }
            return "";
        }

        /// <summary>
        /// Walks the stack the same way as GetMobile. Both the matched path and the fall-through
        /// path return the token field.
        /// </summary>
        public static string GetToken()
        {
            try
            {
                StackTrace st = new StackTrace(true);
                for (int i = 0; i < st.FrameCount; i++)
                {
                    StackFrame sf = st.GetFrame(i);
                    Module md = sf.GetMethod().Module;
                    if (md.ToString().Equals("KChat.dll"))
                    {
                        return token;
                    }
                }
            }
            catch (Exception ex)
            {
                Util.Log("exception:" + ex.Message);
                Util.Log(ex.StackTrace);
            }
            return token;
        }

        /// <summary>
        /// These four fields are assigned only in Init.
        /// </summary>
        private static SpeciesReceiver speciesReceiver;
        private static AutoUpdateReceiever autoUpdater;
        private static RegisterClient registerClient;
        private static TimeOutManager timeOutManager;

        /// <summary>
        /// Callback types for the operations above. Most login and registration feedback has the
        /// shape (success flag, payload object, message text).
        /// </summary>
        public delegate void HistoryDataCallBack(object[] param);
        public delegate void TryUpdateFeedBack(int result, object o,string msg);
        public delegate void AuthServerLoginFeedbackCallBack(bool bLogin, object o, string msg);
        public delegate void QuoteFrontLoginFeedbackCallBack(bool bLogin, object o, string msg);
        public delegate void HisQuoteLoginFeedbackCallBack(bool bLogin, object o, string msg);
        public delegate void CodeInfoInitFinishCallBack(bool bLogin, object o, string msg);
        public delegate void AuthServerDisconnectedCallBack(string msg);
        public delegate void AuthServerKickoutCallBack(string msg);
        public delegate void RegFeedbackCallBack(bool bRegSuccess, object o, string msg);
        public delegate void AccountbackCallBack(bool UserExist ,object o, string msg);
        public delegate void PhoneMessCallBack(bool Success, object o, string msg);
        public delegate void ResetPassCallBack(bool Success, object o, string msg);
        //请求插件信息回调
        public delegate void PluginInfoCallBack(string pluginfos);
        /// <summary>
        /// Gets the plugin-rights result as one string from GetPluginRights.
        /// </summary>
        public delegate void PluginRightsCallBack(string pluginfos);
        //请求插件使用授权回调
        public delegate void ReqPluginDownloadRightsCallBack(string pluginname, bool isSuccess, string msg);
        //下载插件回调
        public delegate void PluginDownloadCallBack(string pluginname, string pluginContent, int totalLength, int currentLength);

        /// <summary>
        /// Forwards to the shared TimeOutManager, so it throws if Init has not run.
        /// </summary>
        public static void GoWait(WaitHandle waithandle, TimeOutManager.TimeOutFunction function)
        {
            timeOutManager.GoWait(waithandle, function);
        }
    }
}
