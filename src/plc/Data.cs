using System;
using System.Collections.Generic;

namespace plc
{
    /// <summary>
    /// One bar of history.
    /// </summary>
    public class KLineData
    {
        public DateTime Time;
        public double Open;
        public double MaxPrice;
        public double MinPrice;
        public double Close;
        public long Total;
        public double TotalMoney;
        public double Settlement;
        public long PostionCnt;
    }

    /// <summary>
    /// One contract's bars over the range Starttime to Endtime (yyyyMMdd).
    /// </summary>
    public class KLineDataPacket
    {
        public CodeInfo codeInfo;
        public List<KLineData> klineDataList = new List<KLineData>();
        public string Starttime;
        public string Endtime;

        public CodeInfo CodeInfo
        {
            get { return codeInfo; }
        }
    }

    /// <summary>
    /// One contract's real-time quote.
    /// </summary>
    public class RealData
    {
        public CodeInfo codeInfo;
        public DateTime Time;
        public double NewPrice;
        public double Open;
        public double MaxPrice;
        public double MinPrice;
        public long Total;
    }

    /// <summary>
    /// One contract's time-share points of the day: each point's Time, Close (the price) and
    /// Total (the volume).
    /// </summary>
    public class FenShiDataPacket
    {
        public CodeInfo codeInfo;
        public List<KLineData> fenshiDataList = new List<KLineData>();
    }

    public enum PACKETYPE
    {
        Y,
        SNAPSHOT,
        UPDATE,
        FENSHI
    }

    /// <summary>
    /// A quote or time-share packet on its way from the quote client to the requesters.
    /// </summary>
    public class Packet
    {
        public PACKETYPE packetType;
        public string code;
        public string exchange;
        public object data;
    }
}
