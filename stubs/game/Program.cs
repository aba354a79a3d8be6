/*
 * Stand-in for the game client, which is not part of this project. It only prints the release.txt
 * and the folder it was started from, so a run shows which folder the launcher chose.
 */
using System;
using System.IO;

internal static class RunegardTestServer
{
    static void Main()
    {
        string folder = AppDomain.CurrentDomain.BaseDirectory;
        string release = Path.Combine(folder, "release.txt");
        Console.WriteLine("Runegard Test Server: release " +
            (File.Exists(release) ? File.ReadAllText(release) : "-") + " em " + folder);
    }
}
