namespace plc
{
    /// <summary>
    /// One contract: its code and the exchange it trades on.
    /// </summary>
    public class CodeInfo
    {
        public string Code;
        public string ExchangeCode;

        public CodeInfo(string code, string exchangeCode)
        {
            Code = code;
            ExchangeCode = exchangeCode;
        }

        public override string ToString()
        {
            return "[" + Code + "][" + ExchangeCode + "]";
        }
    }
}
