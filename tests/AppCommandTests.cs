/*
 * Runs short RVII scripts and compares the lines they Trace, with one expected string for each
 * Trace call. Each test covers one group of built-in commands: finding, changing and duplicating
 * elements, SaveData and LoadData round trips between slots, screen, texture and shader commands,
 * wave banks and cues, and mapping keys to buttons. RVIIRunner.Run builds a game from a boot
 * script plus path and content pairs and runs it at once. MakeGame and RunIn split those two steps
 * so that a test can add folders or images in between.
 */
using System.IO;
using Xunit;

/// <summary>Jobs 7 to 10: RVII's own commands for elements, data slots, screen, content, audio and input.</summary>
public class AppCommandTests
{
    /// <summary>
    /// Two elements: I_SWORD has two tags and I_SHIELD an empty list; the expected count of 2 shows
    /// that the ';' line adds no element.
    /// </summary>
    const string Items = @"
; the shop's items
[I_SWORD]
Name=""Sword""
Price=120
Tags={""edge"", ""iron""}

[I_SHIELD]
Name=""Shield""
Price=80
Tags={}
";

    [Fact]
    public void ElementsAreFoundReadWrittenAndDuplicated()
    {
        string boot = @"
Procedure Main()
    Dim loaded = LoadData(1, ""Item"", ""Items.ini"")
    Trace(loaded.Length, "" "", GetElements(""Item"").Count, "" "", GetElement(""I_SWORD"").Name, "" "", GetType([I_SHIELD]))
    [I_SWORD].Price = 150
    [I_SWORD].Price += 5
    Trace([I_SWORD].Price, "" "", [I_SWORD].Tags[2], "" "", [I_SWORD].Tag)
    Dim copy = DuplicateElement([I_SWORD], ""I_SWORD2"")
    copy.Price = 1
    Trace(copy.Tag, "" "", copy.Name, "" "", copy.Price, "" "", [I_SWORD].Price, "" "", GetType(copy))
End Procedure
";
        // Price goes 120, then 150, then 155 after +=; Tags[2] is "iron", so lists are indexed
        // from 1. Setting copy.Price to 1 leaves [I_SWORD] at 155, and GetType gives the category
        // name passed to LoadData.
        Assert.Equal(new[] { "2 2 Sword Item", "155 iron I_SWORD", "I_SWORD2 Sword 1 155 Item" },
            RVIIRunner.Run(boot, "Data/Slot01/Items.ini", Items));
    }

    [Fact]
    public void SaveDataThenLoadDataBringsBackEveryKindOfValue()
    {
        // One value of each literal kind: the L, S, B, F and D suffixes, Nothing, empty <>
        // dictionaries, nested dictionaries and lists, and a reference to another element; Text
        // holds the ini's separators and doubled quotes.
        string data = @"
[S_ONE]
Text=""a=b, <c> {d} """"e""""""
Whole=1
Long=2L
Short=3S
Byte=4B
Single=1.5F
Double=2.5
Decimal=3.25D
Flag=True
None=Nothing
Empty=<>
Nested=<""outer"":<""inner"":{1, {}}>, ""n"":Nothing>
List={1, {2, <>}, ""x""}
Ref=[I_SWORD]
";
        string boot = @"
Procedure Show(e)
    Trace(e.Text, ""|"", e.Whole, ""|"", GetType(e.Long), ""|"", GetType(e.Short), ""|"", GetType(e.Byte), ""|"", GetType(e.Single), ""|"", e.Double, ""|"", GetType(e.Decimal), ""|"", e.Flag, ""|"", e.None = Nothing)
    Trace(e.Empty.Count, ""|"", e.Nested[""outer""][""inner""][1], ""|"", e.Nested[""outer""][""inner""][2].Count, ""|"", e.Nested[""n""] = Nothing, ""|"", e.List[2][2].Count, ""|"", e.List[3], ""|"", e.Ref.Name)
End Procedure

Procedure Main()
    LoadData(1, ""Item"", ""Items.ini"")
    LoadData(1, ""Save"", ""Save.ini"")
    Show([S_ONE])
    SaveData(2, ""Save"", ""Save.ini"")
    [S_ONE].Whole = 99
    [S_ONE].Text = ""changed""
    [S_ONE].Empty = CreateDictionary()
    Dim again = LoadData(2, ""Save"", ""Save.ini"")
    Trace(again.Length, "" "", GetElements(""Save"")[1] = [S_ONE])
    Show([S_ONE])
End Procedure
";
        string game = RVIIRunner.MakeGame(boot, "Data/Slot01/Items.ini", Items, "Data/Slot01/Save.ini", data);
        // Slot 2 is written by SaveData, so its folder is created before the run.
        Directory.CreateDirectory(Path.Combine(game, "Data", "Slot02"));
        // Text loses one level of quote doubling on load, and the suffixed literals come back as
        // Int64, Int16, Byte, Single and Decimal.
        string first = "a=b, <c> {d} \"e\"|1|System.Int64|System.Int16|System.Byte|System.Single|2.5|System.Decimal|True|True";
        string second = "0|1|0|True|0|x|Sword";
        // The second Show matches the first although Whole, Text and Empty were changed after
        // saving. LoadData therefore overwrites [S_ONE] from slot 2, and "1 True" shows that it is
        // still the first Save element.
        Assert.Equal(new[] { first, second, "1 True", first, second }, RVIIRunner.RunIn(game));
    }

    [Fact]
    public void ScreenTexturesAndShaders()
    {
        string boot = @"
Procedure Main()
    Dim size = GetScreenSize()
    Trace(size.X, ""x"", size.Y)
    Dim full = ToggleFullScreen()
    Trace(full, "" "", ToggleFullScreen())
    LoadData(1, ""Texture"", ""Texture.ini"")
    Dim loaded = LoadTexture([T_PIC])
    Trace(loaded, "" "", LoadTexture([T_PIC]))
    Dim image = Window.CreateImage([T_PIC], 0, 0)
    Trace(image.Width, ""x"", image.Height)
    Dim unloaded = UnloadTexture([T_PIC])
    Trace(unloaded, "" "", UnloadTexture([T_PIC]))
    LoadData(1, ""Shader"", ""Shader.ini"")
    Trace(GetShaderParam([S_FX], ""Enabled""), "" "", GetShaderParam([S_FX], ""Count""), "" "", GetShaderParam([S_FX], ""Scale""), "" "", GetShaderParam([S_FX], ""Label""))
    SetShaderParam([S_FX], ""Enabled"", False)
    SetShaderParam([S_FX], ""Count"", 5)
    SetShaderParam([S_FX], ""Scale"", 0.25)
    SetShaderParam([S_FX], ""Label"", ""xyz"")
    Trace(GetShaderParam([S_FX], ""Enabled""), "" "", GetShaderParam([S_FX], ""Count""), "" "", GetShaderParam([S_FX], ""Scale""), "" "", GetShaderParam([S_FX], ""Label""))
End Procedure
";
        // Four top-level parameters with defaults, one without a default, and one declared inside
        // a pass; the script reads and writes only the four.
        string fx = "bool Enabled = true;\nint Count = 3;\nfloat Scale = 1.5;\nstring Label = \"abc\";\nfloat4 Tint;\n"
            + "technique Main\n{\n    pass P0\n    {\n        int Inner = 9;\n    }\n}\n";
        string game = RVIIRunner.MakeGame(boot, "Data/Slot01/Texture.ini", "[T_PIC]\nPath=\"Content/Pic.bmp\"\n",
            "Data/Slot01/Shader.ini", "[S_FX]\nPath=\"Content/Test.fx\"\n", "Content/Test.fx", fx);
        // A 48x20 image, so that CreateImage's reported size can be checked.
        RVIIRunner.WriteImage(game, "Content/Pic.bmp", 48, 20);
        // The full-screen toggle alternates True, then False; a second LoadTexture or
        // UnloadTexture of the same element returns False; the shader parameters read back the
        // defaults from fx, then the values set.
        Assert.Equal(new[] { "640x480", "True False", "True False", "48x20", "True False", "True 3 1.5 abc", "False 5 0.25 xyz" },
            RVIIRunner.RunIn(game));
    }

    [Fact]
    public void WaveBanksCuesAndVolume()
    {
        string boot = @"
Procedure Main()
    LoadData(1, ""WaveBank"", ""WaveBank.ini"")
    Dim loaded = LoadWaveBank([W_SE])
    Trace(loaded, "" "", LoadWaveBank([W_SE]), "" "", LoadWaveBank([W_BGM]))
    Dim unloaded = UnloadWaveBank([W_SE])
    Trace(unloaded, "" "", UnloadWaveBank([W_SE]), "" "", UnloadWaveBank([W_BGM]))
    Dim cue = PlayAudio(""Jingle"")
    Trace(cue.Name, "" "", cue.IsPlaying, "" "", cue.IsPaused)
    cue.Pause()
    Trace(cue.IsPlaying, "" "", cue.IsPaused)
    cue.Resume()
    cue.SetVariable(""Pitch"", 2.5)
    Trace(cue.IsPaused, "" "", cue.GetVariable(""Pitch""))
    cue.Stop(1)
    Trace(cue.IsStopped, "" "", cue.IsPlaying)
    Dim result = SetVolume(""Music"", 50)
    Trace(result, "" "", Johan_Sebastian_Bach.Global.AudioEngine.GetCategory(""Music"").Volume)
End Procedure
";
        // W_SE is loaded in memory and W_BGM is streamed, with an offset and a packet size.
        string banks = "[W_SE]\nPath=\"Content/Se.xwb\"\nIsStreaming=False\n\n[W_BGM]\nPath=\"Content/Bgm.xwb\"\nIsStreaming=True\nOffset=0\nPacket=16S\n";
        // Unloading W_BGM returns True although it was loaded as a stream; Stop(1) leaves the cue
        // stopped and not playing; after SetVolume("Music", 50) the category volume reads 0.5.
        Assert.Equal(new[] { "True False True", "True False True", "Jingle True False", "True True", "False 2.5", "True False", "0 0.5" },
            RVIIRunner.Run(boot, "Data/Slot01/WaveBank.ini", banks));
    }

    [Fact]
    public void KeysMapToButtonsAndInputState()
    {
        // Sleep(16) lets one frame pass so that the held keys reach the input state.
        string boot = @"
Import
    Microsoft.Xna.Framework.Input
End Import

Procedure Main()
    Keyboard.HeldKeys = ""37,90""
    Sleep(16)
    Trace(GetInputState(), "" "", GetPreviousInputState())
    Sleep(16)
    Trace(GetInputState(), "" "", GetPreviousInputState())
    MapKeyToButton(88, 2)
    MapButtonToInput(2, 1)
    Keyboard.HeldKeys = ""88""
    Sleep(16)
    Trace(GetInputState(), "" "", GetPreviousInputState())
    Keyboard.HeldKeys = """"
    Sleep(16)
    Trace(GetInputState(), "" "", GetPreviousInputState())
End Procedure
";
        // The previous state always trails the current one by one frame: 0 then 24, 24 then 33,
        // and 33 then 0. Once key 88 is mapped to button 2 and button 2 to input 1, holding key 88
        // gives 33.
        Assert.Equal(new[] { "24 0", "24 24", "33 24", "0 33" }, RVIIRunner.Run(boot));
    }
}
