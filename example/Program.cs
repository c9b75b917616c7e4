// The example's start: one command a line from standard input, each echoed, then carried out.
using System;
using LocalRatingSystem.Example;

var host = new Host();
string? line;
while ((line = Console.ReadLine()) != null)
{
    if (line.Trim().Length == 0 || line.TrimStart().StartsWith('#')) continue;
    Console.WriteLine("> " + line.Trim());
    try { host.Execute(line); }
    catch (Exception e) { Console.WriteLine("error: " + e.Message); }
}
