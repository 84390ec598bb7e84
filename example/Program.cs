// The example host doing the game's part: reads the player's input lines from standard input and plays them.
using System;
using ArenaCombat.Example;

var host = new ArenaHost(Environment.CurrentDirectory, Console.Out);
host.Boot();
string line;
while ((line = Console.ReadLine()) != null) host.Run(line);
host.Shutdown();
