// The local server run as a process: dotnet run --project stubs/Servers -- --folder <folder> --port <port>
// [--page-size <entries>] [--chunk-delay <ms>] [--user <name> --password <password>]
using Freda_Maui.Stubs.Servers;

string Arg(string name, string dflt) => Array.IndexOf(args, name) is int i and >= 0 && i + 1 < args.Length ? args[i + 1] : dflt;

var server = LocalServer.Start(Arg("--folder", "."), int.Parse(Arg("--port", "8080")));
CloudRoutes.AddTo(server);
server.PageSize = int.Parse(Arg("--page-size", server.PageSize.ToString()));
server.ChunkDelayMs = int.Parse(Arg("--chunk-delay", "0"));
server.User = Arg("--user", server.User);
server.Password = Arg("--password", server.Password);
Console.WriteLine("serving " + server.Folder + " at " + server.BaseUrl);
Thread.Sleep(Timeout.Infinite);
