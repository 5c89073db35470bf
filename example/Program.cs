// Starts the NorvaDex app the way its platform would and lets a person use it by typed commands.
using NorvaDex.Example;

var stateDir = Environment.GetEnvironmentVariable("NORVADEX_HOST_STATE") ?? Path.Combine(Path.GetTempPath(), "norvadex-host");
var version = typeof(NorvaDex.App.MauiProgram).Assembly.GetName().Version!.ToString(3);
var host = AppHost.Start(typeof(NorvaDex.App.MauiProgram).Assembly, stateDir, version);
Console.Write(host.Screen() + "> ");
string? line;
while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
    Console.Write(host.Execute(line) + "> ");
