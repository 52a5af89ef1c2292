// Stand-in for the game that ENTER OMICRON starts: it records in its working folder when it was
// started, then exits. Built to Omicron.exe by stubs/update-server/serve.sh (plain C# for mcs).
using System;
using System.IO;

internal static class Game
{
    private static void Main() => File.AppendAllText("game-started.txt", "Omicron started at " + DateTime.Now.ToString("u") + Environment.NewLine);
}
