// The stand-in program: runs every stand-in server on 127.0.0.1 until it is stopped.
// Usage: dotnet run --project stubs [tick interval in ms, default 1000]
using StandIns;

int interval = args.Length > 0 ? int.Parse(args[0]) : 1000;
StandInServers servers = new StandInServers(interval);
servers.Start();
Console.WriteLine("stand-in servers running; Ctrl+C stops them");
Thread.Sleep(Timeout.Infinite);
