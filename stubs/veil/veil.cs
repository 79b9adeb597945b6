/*
 * Stand-in for the client's own veil.exe, the game launcher that VeilSetup starts after an install.
 * It only writes launched.txt, holding the folder it was started in, into that working folder.
 */
using System;
using System.IO;

public static class VeilLauncher
{
    public static void Main()
    {
        File.WriteAllText("launched.txt", Environment.CurrentDirectory);
    }
}
