// The example host's start: `dotnet run --project host [-- --root DIR] [--plugins A,B] [--no-bundles]`, then one
// command a line on standard input.
using System;
using System.IO;
using Host;

string root = Path.Combine(AppContext.BaseDirectory, "game");
string[] plugins = GameHost.PluginAssemblies;
bool bundles = true;
for (int i = 0; i < args.Length; i++)
{
    if (args[i] == "--root") root = args[++i];
    else if (args[i] == "--plugins") plugins = args[++i].Split(',');
    else if (args[i] == "--no-bundles") bundles = false;
}
GameHost.Boot(root, plugins, bundles);
GameHost.NewWorld();
Console.Out.WriteLine("[Host] World ready. Commands: frames N, wait S, key A+B, hold/release KEY, time HOUR, wind KNOTS [DEGREES], swell METRES, storm METRES [DEGREES]|off, loading S, below, deck, go X Z, board [NAME], leave, stand NAME, place NAME X Z HEADING, way KNOTS, save, load, gold, look NAME, click, fit OPTION, open, take, read, quit");
string line;
while ((line = Console.In.ReadLine()) != null && GameHost.Command(line)) { }
