/*
 * Parses broken scripts with ModuleInfo.Parse and checks that each error message names the file,
 * the line and a fixed detail text.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

public class ScriptCompilerTests
{
    static ModuleInfo Parse(string script)
    {
        // Every requested name gets the same script text, so only the given path
        // "Script/Broken.txt" appears in errors.
        return ModuleInfo.Parse(name => new StreamReader(new MemoryStream(Encoding.UTF8.GetBytes(script))), "Script/Broken.txt");
    }

    [Fact]
    public void AnUnclosedBlockFailsNamingTheFileAndTheLine()
    {
        var ex = Assert.Throws<Exception>(() => Parse("Procedure Main()\n    If 1 = 1 Then\n        Trace(1)\nEnd Procedure\n"));
        Assert.Contains("ファイル:Script/Broken.txt", ex.Message);
        Assert.Contains("行:4", ex.Message);
    }

    [Theory]
    [InlineData("    Do While True\nEnd Procedure", "Do-While が閉じていません。", 3)]
    [InlineData("    Do\nEnd Procedure", "Do が閉じていません。", 3)]
    [InlineData("    For i = 1 To 3\nEnd Procedure", "For が閉じていません。", 3)]
    [InlineData("    Loop\nEnd Procedure", "構文エラー", 2)]
    [InlineData("    Dim x = 1.2.3\nEnd Procedure", "不正な形式の小数です。", 2)]
    [InlineData("    Dim x = 12Q\nEnd Procedure", "不正な形式の整数です。", 2)]
    [InlineData("    Dim x = 0xZ1\nEnd Procedure", "不正な形式の 16 進数です。", 2)]
    [InlineData("    Trace(\"abc)\nEnd Procedure", "文字列が閉じていません。", 2)]
    [InlineData("    Trace((1)\nEnd Procedure", "括弧が一致しません。", 2)]
    [InlineData("    Trace(1))\nEnd Procedure", "'( )' が一致しません。", 2)]
    [InlineData("    Trace({1])\nEnd Procedure", "'[ ]' が一致しません。", 2)]
    [InlineData("    Trace([1})\nEnd Procedure", "'{ }' が一致しません。", 2)]
    public void BadBlocksLiteralsAndBracketsAreReported(string body, string message, int line)
    {
        var ex = Assert.Throws<Exception>(() => Parse("Procedure Main()\n" + body + "\n"));
        Assert.Contains("詳細:" + message, ex.Message);
        Assert.Contains("行:" + line, ex.Message);
    }
}
