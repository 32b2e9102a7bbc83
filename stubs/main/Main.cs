// Stand-in for the game client main.exe, which is not part of this project: it records that it
// was started, a line with its working folder and arguments in main.log there, and exits.
using System;
using System.IO;

static class GameClientStub
{
    static void Main(string[] args)
    {
        File.AppendAllText("main.log", Environment.CurrentDirectory + " " + string.Join(" ", args) + Environment.NewLine);
    }
}
