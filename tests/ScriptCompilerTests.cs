using System;
using System.IO;
using System.Text;
using Xunit;

public class ScriptCompilerTests
{
    static ModuleInfo Parse(string script)
    {
        return ModuleInfo.Parse(name => new StreamReader(new MemoryStream(Encoding.UTF8.GetBytes(script))), "Script/Broken.txt");
    }

    [Fact]
    public void AnUnclosedBlockFailsNamingTheFileAndTheLine()
    {
        var ex = Assert.Throws<Exception>(() => Parse("Procedure Main()\n    If 1 = 1 Then\n        Trace(1)\nEnd Procedure\n"));
        Assert.Contains("ファイル:Script/Broken.txt", ex.Message);
        Assert.Contains("行:4", ex.Message);
    }
}
