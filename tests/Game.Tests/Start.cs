using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using LitJson;

/// <summary>Runs the start (the Player) in a process of its own, in a new working folder, feeding it commands as a
/// user types them; gives what it printed.</summary>
public static class Start
{
    public static string Run(params string[] commands)
    {
        return Runs(null, commands)[0];
    }

    /// <summary>The start with SCENE as its argument: the scene it starts with.</summary>
    public static string RunScene(string scene, params string[] commands)
    {
        return Runs(scene, commands)[0];
    }

    /// <summary>The start run once for each list of commands, one after another in the same working folder, as the
    /// program started again on the same device; gives what each run printed.</summary>
    public static string[] Runs(string scene, params string[][] runs)
    {
        string dir = Path.Combine(Repo(), "tests", "Game.Tests", "bin", "runs", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        string[] outputs = Array.ConvertAll(runs, commands => Once(dir, scene, commands));
        Directory.Delete(dir, true);
        return outputs;
    }

    static string Once(string dir, string scene, string[] commands)
    {
        ProcessStartInfo psi = new ProcessStartInfo("dotnet", "exec \"" + Path.Combine(AppContext.BaseDirectory, "Player.dll") + "\" " + scene)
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
            return output.Result;
        }
    }

    /// <summary>The guest's way from the title to the home screen.</summary>
    public static readonly string[] ToHome = { "call KPageTitle TouchToStart", "wait 5", "call KPageTitle Create", "click pfButton1(Clone)", "wait 10" };

    /// <summary>The base reply of logic.playerHandler.getPlayer at that level, with EDIT's changes.</summary>
    public static string PlayerAt(int level, Action<JsonData> edit = null)
    {
        JsonData replies = JsonMapper.ToObject(File.ReadAllText(Path.Combine(Repo(), "stubs", "Server", "replies", "0-base.json")));
        JsonData player = replies["logic.playerHandler.getPlayer"];
        player["playerInfo"]["level"] = level;
        if (edit != null) edit(player);
        return "reply logic.playerHandler.getPlayer " + player.ToJson();
    }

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
