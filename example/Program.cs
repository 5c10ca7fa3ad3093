// The example host: loads the plug-in into a stand-in PEAK and runs typed commands (see README).
using System;

string root = "game", name = "Scout";
for (int i = 0; i < args.Length; i++)
    if (args[i] == "--name" && i + 1 < args.Length) name = args[++i];
    else if (!args[i].StartsWith("--")) root = args[i];
World.Start(root, name);
string line;
while ((line = Console.ReadLine()) != null)
{
    line = line.Trim();
    if (line.Length == 0) continue;
    Console.WriteLine("> " + line);
    if (line == "exit") break;
    var output = World.Execute(line);
    if (output.Length > 0) Console.WriteLine(output);
}
