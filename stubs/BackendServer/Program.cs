// Runs the stand-in back end until it is stopped:
// dotnet run --project stubs/BackendServer -- <prefix> [login password level]
using BackendServer;

var backend = args.Length >= 4
    ? new Backend(args[0], args[1], args[2], int.Parse(args[3]))
    : new Backend(args[0]);
backend.Start();
Console.WriteLine($"Listening on {args[0]}");
await Task.Delay(Timeout.Infinite);
