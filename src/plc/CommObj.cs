namespace plc
{
    /// <summary>
    /// What a caller hands in to receive data. The caller overrides the callbacks it needs; the
    /// others ignore what they are given.
    /// </summary>
    public class CommObj
    {
        public virtual void OnReceiveKLineDataCallBack(KLineDataPacket packet)
        {
        }

        public virtual void OnReceiveFenshiDataCallBack(FenShiDataPacket packet)
        {
        }

        public virtual void OnReceiveSnapShotOrUpdateCallBack(RealData data)
        {
        }
    }
}
