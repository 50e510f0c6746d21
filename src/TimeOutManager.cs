using System;
using System.Threading;
using KiiikCommon;

namespace NewHQData
{
    /// <summary>
    /// Watches a wait handle and calls a function when it is not signalled in time.
    /// </summary>
    public class TimeOutManager
    {
        public const int TimeOutSeconds = 10;

        public delegate void TimeOutFunction();

        /// <summary>
        /// Returns at once; calls the function once if the handle is not signalled within
        /// TimeOutSeconds.
        /// </summary>
        public void GoWait(WaitHandle waithandle, TimeOutFunction function)
        {
            try
            {
                ThreadPool.RegisterWaitForSingleObject(waithandle, (state, timedOut) =>
                {
                    try
                    {
                        if (timedOut)
                        {
                            Util.Log("等待超时");
                            function();
                        }
                    }
                    catch (Exception ex)
                    {
                        Util.Log("exception:" + ex.Message);
                        Util.Log(ex.StackTrace);
                    }
                }, null, TimeOutSeconds * 1000, true);
            }
            catch (Exception ex)
            {
                Util.Log("exception:" + ex.Message);
                Util.Log(ex.StackTrace);
            }
        }
    }
}
