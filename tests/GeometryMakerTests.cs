/*
 * Runs GeometryMaker.exe under mono in a fresh temp folder holding a colour map and two bitmap
 * layers, feeds its prompts on standard input, and checks both the errors it prints and the
 * Block.ini and per-block files it writes.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Xunit;

public class GeometryMakerTests
{
    [Fact]
    public void TwoLayersBecomeBlockFilesAndBadLinesAndColoursAreReported()
    {
        string root = Path.Combine(Path.GetTempPath(), "gm" + Guid.NewGuid().ToString("N"));
        string tag = Path.Combine(root, "Field");
        Directory.CreateDirectory(tag);
        // Black maps to 1 and white to 2; the malformed third line must be reported, not thrown.
        File.WriteAllText(Path.Combine(tag, "ColorMap.ini"), "0,0,0,1\n255,255,255,2\nnot a colour\n");
        using (var layer1 = new Bitmap(3, 2))
        using (var layer2 = new Bitmap(3, 2))
        {
            for (int x = 0; x < 3; x++)
                for (int y = 0; y < 2; y++)
                {
                    layer1.SetPixel(x, y, Color.FromArgb(255, 0, 0, 0));
                    layer2.SetPixel(x, y, Color.FromArgb(255, 255, 255, 255));
                }
            // This pixel matches no colour; its cell is still written, with 0, as the last line of
            // 1.ini shows.
            layer2.SetPixel(2, 1, Color.FromArgb(255, 9, 9, 9));
            layer1.Save(Path.Combine(tag, "GeometryMap1.bmp"), ImageFormat.Bmp);
            layer2.Save(Path.Combine(tag, "GeometryMap2.bmp"), ImageFormat.Bmp);
        }

        var info = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GeometryMaker.exe") + "\"")
        {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, WorkingDirectory = root
        };
        string output;
        using (var process = Process.Start(info))
        {
            process.StandardInput.Write("Field\n2\n5\n");
            process.StandardInput.Close();
            // Output is read to its end before WaitForExit so a full pipe cannot block the child.
            output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
        }

        Assert.Contains("ERROR: The flollowing line is invalid." + Environment.NewLine + "not a colour", output);
        Assert.Contains("ERROR: Invalid color is detected at (2,1).", output);
        Assert.DoesNotContain("EXCEPTION", output);
        // The three-column map splits into blocks two columns wide, the last only one; the second
        // layer's cells sit at z 5.
        Assert.Equal(new[] { "0,0,1,1,0", "2,0,2,1,1" }, File.ReadAllLines(Path.Combine(tag, "Block.ini")));
        Assert.Equal(new[] { "0,0,0,1", "1,0,0,1", "0,1,0,1", "1,1,0,1", "0,0,5,2", "1,0,5,2", "0,1,5,2", "1,1,5,2" },
            File.ReadAllLines(Path.Combine(tag, "Block", "0.ini")));
        Assert.Equal(new[] { "2,0,0,1", "2,1,0,1", "2,0,5,2", "2,1,5,0" }, File.ReadAllLines(Path.Combine(tag, "Block", "1.ini")));
        Directory.Delete(root, true);
    }
}
