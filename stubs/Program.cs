// Starts a stand-in on 127.0.0.1 until Ctrl+C:
//   relay PORT [--token TOKEN] [--dashboard URL]   (writes its certificate to tunnel.pfx)
//   dashboard PORT UPDATES_FOLDER
using Stubs;

string? Option(string name) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;

if (args.Length >= 2 && args[0] == "relay")
{
    var relay = new Relay(int.Parse(args[1]), Option("--token"), Option("--dashboard"));
    File.WriteAllBytes("tunnel.pfx", relay.PublicCertificate);
    relay.Start();
}
else if (args.Length >= 3 && args[0] == "dashboard")
{
    new Dashboard(int.Parse(args[1]), args[2]).Start();
}
else
{
    Console.Error.WriteLine("usage: relay PORT [--token TOKEN] [--dashboard URL] | dashboard PORT UPDATES_FOLDER");
    return 2;
}
Console.WriteLine($"{args[0]} listening on 127.0.0.1:{args[1]}");
await Task.Delay(Timeout.Infinite);
return 0;
