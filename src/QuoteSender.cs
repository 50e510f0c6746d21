/*
 * Routes quote packets to the CommObj objects that asked for them and tracks which contracts have
 * already been requested from the server. A background thread takes packets from packetQueue and
 * delivers snapshot/update data and fenshi data to the requesters stored in reqCodeInfoDict, keyed
 * by code, exchange and packet type. FilterAndRecord records new requesters and trims a request
 * list to the contracts not yet requested, PreClearUpdate drops a requester and returns the
 * contracts nobody wants any more, and Clear forgets everything. Every access to reqCodeInfoDict
 * holds lockobject, while callbacks run after the lock is released, on the sender thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using plc;
using System.Threading;
using KiiikCommon;

namespace NewHQData
{
    class QuoteSender
    {
        /// <summary>
        /// Dictionary key for one request: contract code, exchange code and packet type.
        /// </summary>
        class CodeKey
        {
            public string code;
            public string exchangeCode;
            public PACKETYPE packetType;
            public CodeKey(string aCode, string aExchangeCode, PACKETYPE aPacketType)
            {
                this.code = aCode;
                this.packetType = aPacketType;
                this.exchangeCode = aExchangeCode;
            }
            public CodeKey()
            {
                this.code = "";
                this.exchangeCode = "";
                this.packetType = PACKETYPE.Y;

            }
            public override int GetHashCode()
            {
                // Hashes the fields' concatenated text, e.g. code "A", exchange "B" and SNAPSHOT
                // hash the string "ABSNAPSHOT".
                return (code + exchangeCode + packetType).GetHashCode();
            }
            public override bool Equals(object obj)
            {
                CodeKey tmp = obj as CodeKey;
                return this.code.Equals(tmp.code) && this.exchangeCode.Equals(tmp.exchangeCode);
            }

            public override string ToString()
            {
                return "[" + code + "][" + exchangeCode + "][" + packetType + "]";
            }
        }
        /// <summary>
        /// A request entry: the CodeInfo first recorded for the contract and every CommObj waiting
        /// for its data.
        /// </summary>
        class ReqCodeValue
        {
            public CodeInfo codeInfo;
            public List<CommObj> commObjList;
            public ReqCodeValue(CodeInfo aCodeInfo, List<CommObj> commobjlist)
            {
                this.codeInfo = aCodeInfo;
                // Copies the given list, so later changes to the caller's list don't touch the
                // entry.
                this.commObjList = new List<CommObj>();
                this.commObjList.AddRange(commobjlist);
            }
        }

        Thread quoteSenderThread;
        /// <summary>
        /// Filled by Enqueue from any thread and drained only by quoteSenderThread.
        /// </summary>
        SynQueue<Packet> packetQueue;

        object lockobject = new object();
        /// <summary>
        /// Requests by key; every read and write holds lockobject.
        /// </summary>
        Dictionary<CodeKey, ReqCodeValue> reqCodeInfoDict = new Dictionary<CodeKey, ReqCodeValue>();
        public QuoteSender()
        {
            packetQueue = new SynQueue<Packet>();


            quoteSenderThread = new Thread(QuoteSendThreadProc);
            // A background thread, so it doesn't keep the process alive.
            quoteSenderThread.IsBackground = true;
            quoteSenderThread.Start();
        }

        void QuoteSendThreadProc()
        {
            // Runs for the life of the process; packets are handled one at a time in arrival
            // order.
            while (true)
            {
                Packet p = packetQueue.Dequeue();

                ProcessPacket(p);
            }
        }

        public void Enqueue(Packet p)
        {
            if (p != null)
            {
                // Null packets are dropped here and again in ProcessPacket.
                packetQueue.Enqueue(p, false);
            }
        }

        void ProcessPacket(Packet p)
        {
            if (p == null)
                return;
            // Packet types other than SNAPSHOT and FENSHI are ignored; UPDATE requesters are
            // served only when a SNAPSHOT packet arrives.
            switch (p.packetType)
            {
                case PACKETYPE.SNAPSHOT:
                    ProcessSnapShotPlusUpdate(p);
                    break;
                case PACKETYPE.FENSHI:
                    ProcessFenshi(p);
                    break;
            }
        }

        /// <summary>
        /// Delivers a fenshi packet once: the entry's requesters are copied and the entry removed,
        /// so each fenshi request gets one reply at most.
        /// </summary>
        void ProcessFenshi(Packet p)
        {
            CodeKey fenshiKey = new CodeKey(p.code, p.exchange, PACKETYPE.FENSHI);
            FenShiDataPacket fenshiPacket = p.data as FenShiDataPacket;
            if(fenshiPacket == null) return;
            // Filled under the lock and used after it, so callbacks run without holding
            // lockobject.
            List<CommObj> commobjlist = new List<CommObj>();
            try
            {
                Monitor.Enter(this.lockobject);
                if (this.reqCodeInfoDict.ContainsKey(fenshiKey))
                {
                    ReqCodeValue reqvalue = reqCodeInfoDict[fenshiKey];
                    if (reqvalue != null)
                    {
                        commobjlist.AddRange(reqvalue.commObjList);
                        reqCodeInfoDict.Remove(fenshiKey);
                    }
                }
                else
                {
                    // A packet with no matching entry, because it was already answered or cleared,
                    // is only logged.
                    Util.Log("错误，未知的合约请求:" + fenshiKey);
                }
            }
            catch (Exception ex)
            {
                Util.Log("exception:" + ex.Message);
                Util.Log(ex.StackTrace);
            }
            finally
            {
                Monitor.Exit(this.lockobject);
            }

            //发送CallBack
            {
                if (commobjlist != null)
                {
                    foreach (CommObj c in commobjlist)
                    {
                        c.OnReceiveFenshiDataCallBack(fenshiPacket);
                    }
                }
            }
        }

        /// <summary>
        /// Sends one RealData to both kinds of requester: SNAPSHOT entries stay in the dictionary
        /// and receive every such packet, while UPDATE entries are removed after their first
        /// delivery.
        /// </summary>
        void ProcessSnapShotPlusUpdate(Packet p)
        {
            if (p == null)
                return;

            RealData d = p.data as RealData;
             if(d == null)
                return;
             CodeKey snapshotKey = new CodeKey(p.code, p.exchange, PACKETYPE.SNAPSHOT);
             CodeKey updateKey = new CodeKey(p.code, p.exchange, PACKETYPE.UPDATE);
             List<CommObj> commobjlist = new List<CommObj>();
             try
             {
                 Monitor.Enter(this.lockobject);
                 if (this.reqCodeInfoDict.ContainsKey(snapshotKey))
                 {
                     ReqCodeValue reqvalue = reqCodeInfoDict[snapshotKey];
                     if (reqvalue != null)
                     {
                         // The stored CodeInfo is attached to the data before delivery; when an
                         // UPDATE entry also exists, its CodeInfo is set last and wins.
                         d.codeInfo = reqvalue.codeInfo;
                         commobjlist.AddRange(reqvalue.commObjList);
                     }
                 }
                 //一次性快照的请求者也要收到，即使该合约正在主推
                 if(reqCodeInfoDict.ContainsKey(updateKey))
                 {
                     ReqCodeValue reqvalue = reqCodeInfoDict[updateKey];
                     d.codeInfo = reqvalue.codeInfo;
                     commobjlist.AddRange(reqvalue.commObjList);
                     // Removed so the one-off requesters of this contract get this packet only.
                     reqCodeInfoDict.Remove(updateKey);
                 }
                 else if (commobjlist.Count == 0)
                 {
                     // Logged only when neither entry matched.
                     Util.Log("错误，未知的合约请求:" + snapshotKey);
                 }
             }catch(Exception ex)
             {
                 Util.Log("exception:" + ex.Message);
                 Util.Log(ex.StackTrace);
             }finally
             {
                 Monitor.Exit(this.lockobject);
             }

            //发送CallBack
             {
                 if (commobjlist != null)
                 {
                     foreach (CommObj c in commobjlist)
                     {
                         c.OnReceiveSnapShotOrUpdateCallBack(d);
                     }
                 }
             }



            
        }

        /// <summary>
        /// Forgets every request; packets arriving later find no entry and are only logged.
        /// </summary>
        internal void Clear()
        {
            try
            {
                lock (lockobject)
                {
                    reqCodeInfoDict.Clear();
                }
            }
            catch (Exception ex)
            {
                Util.Log("exception:" + ex.Message);
                Util.Log(ex.StackTrace);
            }
            finally
            {

            }
        }

        /// <summary>
        /// Removes reqCommObj from the SNAPSHOT entry of each listed contract and returns the
        /// contracts whose entry became empty and was deleted, so the caller can ask the server to
        /// stop pushing them. E.g. contract A wanted by c1 and c2: clearing for c1 returns nothing,
        /// then clearing for c2 returns [A]. The input list is left unchanged.
        /// </summary>
        internal List<CodeInfo> PreClearUpdate(List<CodeInfo> codeInfoList, CommObj reqCommObj)
        {

            // Null input gives null, as does any exception inside.
            if (codeInfoList == null || reqCommObj == null)
                return null;
            Util.Log("codeInfoList个数为:" + codeInfoList.Count);
            List<CodeInfo> retvalue = new List<CodeInfo>();
            Util.Log("lock");
            try
            {
                lock (lockobject)
                {

                    for (int i = codeInfoList.Count - 1; i >= 0; i--)
                    {
                        CodeKey reqkey = new CodeKey(codeInfoList[i].Code, codeInfoList[i].ExchangeCode, PACKETYPE.SNAPSHOT);
                        if (this.reqCodeInfoDict.ContainsKey(reqkey))//已经请求
                        {
                            Util.Log("该合约确实被请求过了:" + codeInfoList[i]);
                            ReqCodeValue refv = reqCodeInfoDict[reqkey];
                            // A requester that is not in the entry leaves it untouched.
                            if (refv.commObjList.Contains(reqCommObj))
                            {
                                Util.Log("该合约已经被该Commobj请求过了:" + codeInfoList[i]);
                                refv.commObjList.Remove(reqCommObj);
                                if(refv.commObjList.Count == 0)
                                {
                                    Util.Log("最后一个Commobj了，需要向服务器发送清空主推");
                                    retvalue.Add(codeInfoList[i]);
                                    this.reqCodeInfoDict.Remove(reqkey);
                                }
                                else
                                {
                                    Util.Log("还有其他Commobj在请求该品种，不向服务器发送清空主推");
                                }
                            }
                            else
                            {
                                //未请求，不用做任何处理
                                Util.Log("该合约未被请求过:" + codeInfoList[i]);
                            }
                        }
                        else//未请求，不用做任何处理
                        {

                            Util.Log("该合约还未被请求过，无法清空主推:" + codeInfoList[i]);
                        }
                    }

                    Util.Log("过滤后，需要请求的codeInfoList个数为:" + codeInfoList.Count);
                }
            }
            catch (Exception ex)
            {
                Util.Log("exception:" + ex.Message);
                Util.Log(ex.StackTrace);
                retvalue = null;
            }
            finally
            {
            }

            Util.Log("lock release");
            return retvalue;
        }

        /// <summary>
        /// Registers reqCommObj for each listed contract under packetType and removes from
        /// codeInfoList, in place, every contract that already had an entry, so only first-time
        /// contracts remain to be sent to the server. E.g. [A,B] with A already held by c2: c1
        /// joins A's entry, A is removed, B gets a new entry, and the result is true with [B].
        /// </summary>
        internal bool FilterAndRecord(List<CodeInfo> codeInfoList, CommObj reqCommObj, PACKETYPE packetType)
        {
            if (codeInfoList == null || reqCommObj == null)
                return false;
            Util.Log("codeInfoList个数为:" + codeInfoList.Count);
            bool retvalue = false;
            Util.Log("lock");
            try
            {
                lock (lockobject)
                {
                    // Walks backwards so RemoveAt(i) doesn't shift the items still to visit; a
                    // contract listed twice gets its entry from the later copy, and the earlier
                    // copy is removed.
                    for (int i = codeInfoList.Count - 1; i >= 0; i--)
                    {
                        CodeKey reqkey = new CodeKey(codeInfoList[i].Code, codeInfoList[i].ExchangeCode, packetType);
                        if (this.reqCodeInfoDict.ContainsKey(reqkey))//已经请求
                        {
                            Util.Log("该合约已经被请求过了:" + codeInfoList[i]);
                            ReqCodeValue refv = reqCodeInfoDict[reqkey];
                            // A requester is added to an entry at most once.
                            if (refv.commObjList.Contains(reqCommObj))
                            {
                                Util.Log("该合约已经被该Commobj请求过了:" + codeInfoList[i]);
                            }
                            else
                            {
                                
                                refv.commObjList.Add(reqCommObj);
                            }
                            //已经向服务器请求过，不再请求
                            codeInfoList.RemoveAt(i);
                        }
                        else
                        {
                            Util.Log("该合约还未被请求过:" + codeInfoList[i]);
                            List<CommObj> tmplist = new List<CommObj>();
                            tmplist.Add(reqCommObj);
                            // The new entry keeps this CodeInfo, which ProcessSnapShotPlusUpdate
                            // later attaches to the data.
                            this.reqCodeInfoDict.Add(reqkey, new ReqCodeValue(codeInfoList[i],tmplist));
                        }
                    }

                    Util.Log("过滤后，需要请求的codeInfoList个数为:" + codeInfoList.Count);
                    
                    //true when some contract is still to be requested
                    retvalue = codeInfoList.Count > 0;
                }


            }
            catch (Exception ex)
            {
                Util.Log("exception:" + ex.Message);
                Util.Log(ex.StackTrace); 
                // On an exception the result is false, and codeInfoList and the dictionary may
                // already be partly changed.
                retvalue = false;
            }
            finally
            {
            }

            Util.Log("lock release");
            return retvalue;
        }



      
    }
}
