// The example host's start: `dotnet run --project host [-- --root DIR]`, then one command a line on standard input.
using System;
using System.IO;
using Host;

string root = args.Length == 2 && args[0] == "--root" ? args[1] : Path.Combine(AppContext.BaseDirectory, "game");
GameHost.Boot(root);
GameHost.NewWorld();
Console.Out.WriteLine("[Host] World ready. Commands: frames N, wait S, key A+B, hold/release KEY, time HOUR, wind KNOTS, go X Z, board, leave, save, load, gold, look NAME, click, quit");
string line;
while ((line = Console.In.ReadLine()) != null && GameHost.Command(line)) { }
