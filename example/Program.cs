// A short caller of the library, playing the terminal's part against the stand-in servers.
// Usage: dotnet run --project example -- <user> <password>
using System.Collections.Concurrent;
using NewHQData;
using plc;

// Exits with code 1 when either the user or the password is missing.
if (args.Length < 2)
{
    Console.WriteLine("usage: dotnet run --project example -- <user> <password>");
    return 1;
}
string user = args[0];
string password = args[1];

NewHQManager.Init();
// A result of 0 only prints the message and never replies, so this step ends with the 10-second
// timeout message. Only a nonzero result ends the step early, as "result message".
Step("TryUpdate", reply => NewHQManager.TryUpdate((result, o, msg) =>
{
    if (result == 0)
    {
        Console.WriteLine("  " + msg);
    }
    else
    {
        reply(result + " " + msg);
    }
}, "1.0.0"));
Step("InitCodeInfo", reply => NewHQManager.InitCodeInfo((ok, o, msg) => reply(ok + " " + msg)));
string login = Step("LoginAuthServer", reply => NewHQManager.LoginAuthServer((ok, o, msg) => reply(ok + " " + msg),
    msg => Console.WriteLine("auth server: " + msg), msg => Console.WriteLine("kicked out: " + msg), user, password));
// The reply starts with ok, so this check depends on a successful ok printing as "True", which is
// how a bool prints.
if (!login.StartsWith("True"))
{
    return 1;
}
Step("GetPluginInfo", reply => NewHQManager.GetPluginInfo(1, 0, 10, s => reply(s)));

PrintingCommObj commObj = new PrintingCommObj();
CodeInfo IF = API.GetCodeInfo2("IF2612", "CFFEX");
CodeInfo rb = API.GetCodeInfo2("rb2701", "SHFE");
Step("LoginHQFrontServer", reply => NewHQManager.LoginHQFrontServer((ok, o, msg) => reply(ok + " " + msg), NewHQManager.GetUsername()));
// Quotes and time-share data arrive later through commObj's overrides; nothing here waits for them
// except the sleep below.
NewHQManager.RequestSnapShotPlusUpdate(new List<CodeInfo> { IF, rb }, commObj);
NewHQManager.RequestFenshi(IF, commObj);

Step("LoginHistoryServer", reply => NewHQManager.LoginHistoryServer((ok, o, msg) => reply(ok + " " + msg), NewHQManager.GetUsername(), NewHQManager.Token));
NewHQManager.GetHistoryData(IF, "20261101", "20261130", commObj);

// Gives the pushed quotes, time-share and history 3 seconds to arrive and print before Logout.
Thread.Sleep(3000);
NewHQManager.Logout();
Console.WriteLine("Logout: done");
return 0;

// Runs one call and prints the first answer its callback gives.
static string Step(string name, Action<Action<string>> call)
{
    BlockingCollection<string> answers = new BlockingCollection<string>();
    // If call invokes the callback synchronously, the answer is already queued before TryTake
    // runs.
    call(answers.Add);
    string answer = answers.TryTake(out string a, 10000) ? a : "(no answer within 10 s)";
    Console.WriteLine(name + ": " + answer);
    return answer;
}

/// <summary>
/// Prints what the library hands it.
/// </summary>
class PrintingCommObj : CommObj
{
    public override void OnReceiveSnapShotOrUpdateCallBack(RealData d)
    {
        Console.WriteLine("quote: " + d.codeInfo + " " + d.Time.ToString("HH:mm:ss") + " latest " + d.NewPrice + " open " + d.Open
            + " high " + d.MaxPrice + " low " + d.MinPrice + " volume " + d.Total);
    }

    public override void OnReceiveFenshiDataCallBack(FenShiDataPacket p)
    {
        // All points go on one line, each as "HH:mm close xvolume".
        Console.WriteLine("time-share: " + p.codeInfo + " " + string.Join(", ", p.fenshiDataList.Select(k => k.Time.ToString("HH:mm") + " " + k.Close + " x" + k.Total)));
    }

    public override void OnReceiveKLineDataCallBack(KLineDataPacket p)
    {
        Console.WriteLine("history: " + p.CodeInfo + " " + p.klineDataList.Count + " bars, first " + p.klineDataList[0].Time.ToString("yyyy-MM-dd")
            + " close " + p.klineDataList[0].Close + ", last " + p.klineDataList.Last().Time.ToString("yyyy-MM-dd") + " close " + p.klineDataList.Last().Close);
    }
}
