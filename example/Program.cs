// Starts the Gym with the mod, then reads one command a line from standard input; see README.md.
using System;
using System.IO;
using GymMaps.Example;
using UnityEngine;

Engine.RealTime = true;
var host = new Host(args.Length > 0 ? Path.GetFullPath(args[0]) : Directory.GetCurrentDirectory());
string line;
while ((line = Console.ReadLine()) != null)
{
    Console.WriteLine("> " + line);
    host.Run(line);
}
host.Stop();
