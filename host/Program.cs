// The example host's start: `dotnet run --project host [-- --root DIR] [--plugins A,B]`, then one command a
// line on standard input.
using System;
using System.IO;
using Host;

string root = Path.Combine(AppContext.BaseDirectory, "game");
string[] plugins = GameHost.PluginAssemblies;
for (int i = 0; i + 1 < args.Length; i += 2)
{
    if (args[i] == "--root") root = args[i + 1];
    if (args[i] == "--plugins") plugins = args[i + 1].Split(',');
}
GameHost.Boot(root, plugins);
GameHost.NewWorld();
Console.Out.WriteLine("[Host] World ready. Commands: frames N, wait S, key A+B, hold/release KEY, time HOUR, wind KNOTS, go X Z, board [NAME], leave, stand NAME, place NAME X Z HEADING, way KNOTS, save, load, gold, look NAME, click, quit");
string line;
while ((line = Console.In.ReadLine()) != null && GameHost.Command(line)) { }
