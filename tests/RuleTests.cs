/*
 * Runs script snippets in RVII to pin down type promotion, Nothing comparisons, short-circuit
 * operators, negative For steps, case-insensitive names and held-button repeat timing.
 */
using Xunit;

/// <summary>The rules scripts rest on, run in RVII.</summary>
public class RuleTests
{
    [Fact]
    public void PromotionNothingShortCircuitNegativeStepAndCaseInsensitiveNames()
    {
        string boot = @"
Procedure Side(v)
    Trace(""side {v}"")
    Return v
End Procedure

Procedure Main()
    Trace(GetType(1 + 2), "" "", GetType(1 + 2L), "" "", GetType(1 + 2.5F), "" "", GetType(1L + 2.5F), "" "", GetType(2.5F + 1.5), "" "", GetType(1 + 2D), "" "", GetType(1.5 + 2D), "" "", GetType(1S + 1B))
    Trace(7 / 2, "" "", 7.0 / 2, "" "", 7L % 4, "" "", 1 + ""2"", "" "", ""a"" + 1.5, "" "", 2147483647 + 1, "" "", 0.1D + 0.2D)
    Trace(Nothing = Nothing, "" "", 1 = Nothing, "" "", Nothing = 1, "" "", """" = Nothing, "" "", Nothing <> 0, "" "", 1 < Nothing)
    Trace(False AndAlso Side(""a""), "" "", True OrElse Side(""b""))
    Trace(True AndAlso Side(True), "" "", False OrElse Side(True))
    Trace(False And Side(True))
    Dim Total = 0
    FOR k = 10 TO 1 STEP -3
        TOTAL += k
    NEXT
    Trace(total, "" "", [f_main].SIZE)
END PROCEDURE
";
        // Integer 7 / 2 gives 3, Int32 overflow wraps, decimal 0.1 + 0.2 is exactly 0.3; a
        // short-circuited AndAlso or OrElse prints 0 or -1 without calling Side, And still calls
        // it, and step -3 adds 10 + 7 + 4 + 1 = 22.
        Assert.Equal(new[] {
            "System.Int32 System.Int64 System.Single System.Single System.Double System.Decimal System.Double System.Int32",
            "3 3.5 3 12 a1.5 -2147483648 0.3",
            "True False False False True False",
            "0 -1",
            "side True", "side True", "True True",
            "side True", "False",
            "22 12" },
            RVIIRunner.Run(boot));
    }

    [Fact]
    public void AHeldButtonRepeatsAfterTheFirstIntervalThenEverySecondOne()
    {
        string boot = @"
Import
    Microsoft.Xna.Framework.Input
End Import

Procedure Edges(frames)
    Dim edges = """"
    For f = 1 To frames
        Sleep(16)
        Dim now = GetInputState() And 16
        Dim before = GetPreviousInputState() And 16
        If now <> 0 AndAlso before = 0 Then edges += "" {f}""
    Next
    Return edges
End Procedure

Procedure Main()
    SetInputInterval(5, 4, 3)
    Keyboard.HeldKeys = ""90""
    Trace(""repeat"" + Edges(10))
    SetInputInterval(5, 0, 0)
    Trace(""held"" + Edges(5))
    Keyboard.HeldKeys = """"
    Sleep(16)
    Keyboard.HeldKeys = ""90""
    Trace(""pressed"" + Edges(3))
    SetInputInterval(5, 70, 3)
    Trace(""long"" + Edges(72))
End Procedure
";
        // An edge needs bit 16 set now and clear before: intervals 4 and 3 give frames 1, 4, 6, 8
        // and 10; interval 0 on a key held from before gives none; with 70 the repeats start at
        // 67.
        Assert.Equal(new[] { "repeat 1 4 6 8 10", "held", "pressed 1", "long 67 69 71" }, RVIIRunner.Run(boot));
    }
}
