using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

/// <summary>
/// Runs the built RVII.exe as its own process (the engine keeps static state) in a temporary
/// game folder copied from example/, with the boot script and data files a test gives.
/// </summary>
static class RVIIRunner
{
    public static readonly string Root = FindRoot();

    /// <summary>
    /// Walks up from the test binaries to the first folder holding example/RVII.ini.
    /// </summary>
    static string FindRoot()
    {
        var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "example", "RVII.ini")))
            dir = dir.Parent;
        return dir.FullName;
    }

    /// <summary>Makes a game folder; files are pairs of relative path and text.</summary>
    public static string MakeGame(string boot, params string[] files)
    {
        // Every run gets a fresh folder, so runs never share files.
        string game = Path.Combine(Path.GetTempPath(), "rvii" + Guid.NewGuid().ToString("N"));
        string example = Path.Combine(Root, "example");
        foreach (string file in Directory.GetFiles(example, "*", SearchOption.AllDirectories))
        {
            // The +1 drops the separator after "example", leaving a relative path.
            string target = Path.Combine(game, file.Substring(example.Length + 1));
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(file, target);
        }
        // A null boot keeps the example's own Boot.txt.
        if (boot != null)
            File.WriteAllText(Path.Combine(game, "Script", "Boot.txt"), boot);
        // Files come as path/text pairs; an odd count would index past the end.
        for (int i = 0; i < files.Length; i += 2)
        {
            string target = Path.Combine(game, files[i]);
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.WriteAllText(target, files[i + 1]);
        }
        return game;
    }

    /// <summary>Writes a one-colour bitmap of the given size into the game folder.</summary>
    public static void WriteImage(string game, string path, int width, int height)
    {
        using (var image = new System.Drawing.Bitmap(width, height))
            image.Save(Path.Combine(game, path), System.Drawing.Imaging.ImageFormat.Bmp);
    }

    /// <summary>Runs RVII on a boot script and returns the lines it traced.</summary>
    public static string[] Run(string boot, params string[] files)
    {
        return RunIn(MakeGame(boot, files));
    }

    public static string[] RunIn(string game)
    {
        var info = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RVII.exe") + "\"")
        {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = game
        };
        // Routes Trace output to stdout, which the caller reads back as lines.
        info.EnvironmentVariables["MONO_TRACE_LISTENER"] = "Console.Out";
        using (var process = Process.Start(info))
        {
            // Stderr is read asynchronously while stdout is read to the end, so neither pipe can
            // fill and stall the process.
            var error = process.StandardError.ReadToEndAsync();
            string output = process.StandardOutput.ReadToEnd();
            if (!process.WaitForExit(120000))
            {
                process.Kill();
                throw new TimeoutException("RVII did not end:\n" + output);
            }
            if (process.ExitCode != 0)
                throw new Exception("RVII failed (" + process.ExitCode + "):\n" + output + error.Result);
            // The folder is deleted only after a clean exit; on timeout or failure it is left in
            // place.
            Directory.Delete(game, true);
            // Trimming '\r' accepts both line endings; empty lines are dropped.
            return output.Split('\n').Select(line => line.TrimEnd('\r')).Where(line => line.Length > 0).ToArray();
        }
    }
}
