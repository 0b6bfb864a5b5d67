// Stand-in for the app that the installer unpacks: the real app is an outside program that
// can't be had here. It only says that it started, and in which folder.
using System;
using System.IO;

internal static class Program
{
    private static void Main()
    {
        Console.WriteLine("Stand-in app started in " + Directory.GetCurrentDirectory());
    }
}
