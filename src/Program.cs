using System;
using System.Runtime.InteropServices;
using RalriTor.Data;

namespace RalriTor;

/// <summary>The desktop start.</summary>
public static class Program
{
    /// <summary>
    /// <c>--data &lt;folder&gt;</c> keeps this instance's data in that folder instead of the
    /// per-user default.
    /// </summary>
    [STAThread]
    public static void Main(string[] args)
    {
        MemoryDiagnostics.Install();
        for (int i = 0; i < args.Length - 1; i++)
        {
            if (args[i] == "--data") AppDataRoot.Use(args[i + 1]);
        }
        using var game = new RalriTorGame();
        // Ctrl+C or a TERM signal closes the window the way its close box does.
        using var onTerm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; game.Exit(); });
        using var onInt = PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; game.Exit(); });
        game.Run();
        Console.WriteLine("[game] closed");
    }
}
