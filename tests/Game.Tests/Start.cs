using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;

/// <summary>Runs the start (the Player) in a process of its own, in a new working folder, feeding it commands as a
/// user types them; gives what it printed.</summary>
public static class Start
{
    public static string Run(params string[] commands)
    {
        string dir = Path.Combine(Repo(), "tests", "Game.Tests", "bin", "runs", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        ProcessStartInfo psi = new ProcessStartInfo("dotnet", "exec \"" + Path.Combine(AppContext.BaseDirectory, "Player.dll") + "\"")
        {
            WorkingDirectory = dir,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            UseShellExecute = false,
        };
        using (Process p = Process.Start(psi))
        {
            var output = p.StandardOutput.ReadToEndAsync();
            foreach (string c in commands)
                p.StandardInput.WriteLine(c);
            p.StandardInput.WriteLine("quit");
            if (!p.WaitForExit(180000)) p.Kill();
            Directory.Delete(dir, true);
            return output.Result;
        }
    }

    /// <summary>The guest's way from the title to the home screen.</summary>
    public static readonly string[] ToHome = { "call KPageTitle TouchToStart", "call KPageTitle Create", "click pfButton1(Clone)", "wait 10" };

    public static string[] Then(this string[] first, params string[] more)
    {
        string[] all = new string[first.Length + more.Length];
        first.CopyTo(all, 0);
        more.CopyTo(all, first.Length);
        return all;
    }

    static string Repo([CallerFilePath] string file = "")
    {
        return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(file), "..", ".."));
    }
}
