// Stand-in for ydzs.exe, the program that AppStart updates and starts: it only says that it started.
using System;
using System.IO;

internal static class Program
{
    private static void Main()
    {
        string line = "ydzs.exe started " + DateTime.Now.ToString("s");
        Console.WriteLine(line);
        File.AppendAllText("ydzs.log", line + Environment.NewLine);
    }
}
