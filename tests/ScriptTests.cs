/*
 * Boots RVII on generated scripts through RVIIRunner and compares every traced line: the example
 * game, each language construct across two mutually referencing files, threads and child
 * processes, events and signals, the exception handler, and lists, dictionaries, conversions and
 * .NET objects.
 */
using System;
using System.Linq;
using Xunit;

/// <summary>Jobs 1 to 6: RVII boots and runs its scripts.</summary>
public class ScriptTests
{
    /// <summary>
    /// Lists are indexed from 1, so each loop runs 1 to Count and prints one prefixed line per
    /// message and per call-trace entry.
    /// </summary>
    const string OnError = @"
Procedure OnError(messages, trace)
    For i = 1 To messages.Count
        Trace(""message: "" + messages[i])
    Next
    For i = 1 To trace.Count
        Trace(""trace: "" + trace[i])
    Next
End Procedure
";

    [Fact]
    public void TheExampleBootsRunsItsScriptAndEnds()
    {
        // A null boot keeps the example's own Boot.txt.
        Assert.Equal(new[] { "Hello from RVII: 640 x 480", "Frame 1", "Frame 2", "Frame 3" }, RVIIRunner.Run(null));
    }

    [Fact]
    public void TheLanguageRunsEveryConstruct()
    {
        // The library names the boot file as Root while the boot names the library as M, so each
        // file reaches the other's procedures.
        string lib = @"
Reference
    Root = Script/Boot.txt
End Reference

Constant Sizes
    Big = 100
End Constant

Dim factor = 2

Procedure Twice(v)
    Return v * factor
End Procedure

Procedure Back(v)
    Return Root.Add(v, 1)
End Procedure
";
        string boot = @"
Reference
    M = Script/Lib.txt
End Reference

Import
    System
    SB = System.Text.StringBuilder
End Import

Constant Colors
    Red = 1
    Blue = 2
End Constant

Dim counter = 10
Dim start = M.Twice(3)

Procedure Add(a, b)
    Return a + b
End Procedure

Procedure Main()
    Trace(M.Twice(21), "" "", Twice(4), "" "", Sizes.Big)
    Trace(Colors.Red + Colors.Blue, "" "", Add(2, 3))
    Trace(start, "" "", M.Back(6))
    counter += 5
    counter -= 1
    counter *= 2
    Trace(counter)
    Dim x = 5
    If x > 3 Then
        Trace(""big"")
    ElseIf x > 1 Then
        Trace(""mid"")
    Else
        Trace(""small"")
    End If
    If x = 1 Then Trace(""one"") Else Trace(""not one"")
    If x = 5 Then Trace(""five"")
    If x = 5 Then counter = x + 1 Else counter = 0
    Trace(counter)
    Dim n = 0
    Do While n < 3
        n += 1
        If n = 2 Then Continue Do
        Trace(""while {n}"")
    Loop
    Do
        n -= 1
        If n = 1 Then Exit Do
    Loop While n > 0
    Trace(""do {n}"")
    For i = 1 To (x + 4) Step 4
        If i = 9 Then Exit For
        Trace(""for {i}"")
    Next
    GoTo skip
    Trace(""skipped"")
skip:
    Dim l = {1, {2, 3}, ""x""}
    l[1] = 20
    Trace(l[1], "" "", l[2][2], "" "", l.Count)
    Trace([F_MAIN].Size, "" "", GetElement(""RVII"").Title)
    Trace(1 << 4, "" "", 256 >> 2, "" "", 7 % 3, "" "", -x, "" "", 1.5F * 2, "" "", 7L / 2L, "" "", 0x10, "" "", 2.5D)
    Trace(Not True, "" "", True And False, "" "", False Or True, "" "", 6 Xor 3, "" "", x <> 5, "" "", x >= 5, "" "", x <= 4)
    Dim builder = CreateInstance(SB, ""ab"")
    builder.Append(""cd"")
    Trace(builder.ToString(), "" "", Math.Max(3, 9))
End Procedure
";
        // Twice(4) and Sizes.Big resolve to the library without the M prefix, giving 8 and 100;
        // start is M.Twice(3) = 6 at load; counter goes (10 + 5 - 1) * 2 = 28; the While loop
        // skips printing 2, the Do loop stops at 1, and For 1 to 9 step 4 exits at 9 after 1 and
        // 5.
        Assert.Equal(new[] { "42 8 100", "3 5", "6 7", "28", "big", "not one", "five", "6", "while 1", "while 3", "do 1", "for 1", "for 5",
            "20 3 3", "12 RVII Example", "16 64 1 -5 3 3 16 2.5", "False False True 5 False True False", "abcd 9" },
            RVIIRunner.Run(boot, "Script/Lib.txt", lib));
    }

    [Fact]
    public void ThreadsAndProcessesRunAndReturn()
    {
        string child = @"
Procedure Main(a, b)
    Sleep(50)
    Return a * b
End Procedure
";
        string boot = @"
Dim ticks = 0

Procedure Worker(n)
    For i = 1 To n
        ticks += 1
        Sleep(16)
    Next
    Return n * 10
End Procedure

Procedure Show(x, y)
    Dim args = GetArguments()
    Dim count = args.Count
    Trace(""show {x} {y} {count}"")
End Procedure

Procedure Main()
    Dim result = 0
    Dim worker = RunThread(GetProcedure(""Worker""), 3)
    Trace(WaitForCompletion(worker, result))
    Do While Not WaitForCompletion(worker, result)
        Sleep(16)
    Loop
    Trace(""worker {result} {ticks}"")
    worker = RunThread(GetProcedure(""Worker""), 100)
    Sleep(50)
    SuspendThread(worker)
    Dim before = ticks
    Sleep(100)
    Trace(""suspended "", before = ticks)
    ResumeThread(worker)
    Sleep(50)
    Trace(""resumed "", before < ticks)
    Dim process = BeginProcess(""Script/Child.txt"", 6, 7)
    Do While Not WaitForCompletion(process, result)
        Sleep(16)
    Loop
    Trace(""process {result}"")
    Call(GetProcedure(""Show""), 1, 2)
    Trace(PreloadScript(""Script/Child.txt"") = Nothing)
    Dim errors = PreloadScript(""Script/Bad.txt"")
    Trace(errors[1])
    ClearScriptCache()
    Dim call = Async.Format(""{1}-{2}"", ""x"", ""y"")
    Do While Not WaitForCompletion(call, result)
        Sleep(1)
    Loop
    Trace(""async {result}"")
End Procedure
";
        string[] lines = RVIIRunner.Run(boot, "Script/Child.txt", child, "Script/Bad.txt", "Procedure Main(\n");
        // WaitForCompletion returns False at once while the worker runs and fills result only when
        // it ends, so 3 loops give 30 and 3 ticks; ticks stay equal while suspended and grow after
        // ResumeThread; the child's Main(6, 7) returns 42, Show sees two arguments, and a clean
        // preload returns Nothing.
        Assert.Equal(new[] { "False", "worker 30 3", "suspended True", "resumed True", "process 42", "show 1 2 2", "True" }, lines.Take(7));
        Assert.Contains("ファイル:Script/Bad.txt", lines);
        // The first error of the bad preload prints as several lines, one naming the file and the
        // last the fixed parse-failure text, just before the async Format result.
        Assert.Equal(new[] { "スクリプトを解析中にエラーが発生しました。", "async x-y" }, lines.Skip(lines.Length - 2));
    }

    [Fact]
    public void EventsIdleQuitSignalsAndSleep()
    {
        string boot = @"
Procedure OnPing(v)
    Trace(""ping {v}"")
End Procedure

Procedure OnStop()
    Trace(""stop"")
    Quit()
End Procedure

Procedure Main()
    RegisterEventHandler(""Ping"", GetProcedure(""OnPing""))
    RegisterEventHandler(""Stop"", GetProcedure(""OnStop""))
    Trace(""raised "", RaiseEvent(""Ping"", 5), "" "", RaiseEvent(""Nobody""))
    RaiseEvent(""Stop"")
    Idle()
    Trace(""idle ended"")
    UnregisterEventHandler(""Ping"", GetProcedure(""OnPing""))
    RaiseEvent(""Ping"", 6)
    RaiseEvent(""Stop"")
    Idle()
    SendSignal(""go"")
    Trace(""signal "", WaitForSignal(""go""))
    ResetSignal(""go"")
    Trace(""time-out "", WaitForSignal(""go"", 100))
    Dim started = GetClock()
    Trace(""slept "", Sleep(100), "" "", GetClock() > started)
End Procedure
";
        // RaiseEvent returns whether a handler exists, and the ping line follows the raised line,
        // so the handler runs after that Trace; OnStop's Quit ends each Idle, and after
        // unregistering only the second stop appears. WaitForSignal sees the sent signal, but
        // after ResetSignal it waits 100 ms and returns False.
        Assert.Equal(new[] { "raised True False", "ping 5", "stop", "idle ended", "stop", "signal True", "time-out False", "slept True True" },
            RVIIRunner.Run(boot));
    }

    [Fact]
    public void TheExceptionHandlerReceivesTheMessagesAndTheCallTrace()
    {
        string lib = @"
Procedure Fail(v)
    Dim z = v
    Return z.NoSuchMember
End Procedure
";
        string boot = @"
Reference
    M = Script/Lib.txt
End Reference
" + OnError + @"
Procedure Main()
    SetExceptionHandler(GetProcedure(""OnError""))
    M.Fail(1)
    Trace(""not reached"")
End Procedure
";
        Assert.Equal(new[] { "エラーが発生しました。", "message: Method 'System.Int32.NoSuchMember' not found.",
            "trace: GetMember", "trace: Fail(4) in Script/Lib.txt", "trace: Main(17) in Script/Boot.txt" },
            RVIIRunner.Run(boot, "Script/Lib.txt", lib));
    }

    [Fact]
    public void ValuesListsDictionariesConversionsAndDotNetObjects()
    {
        string boot = @"
Import
    System.Text
    Calc = System.Math
    Uri = System.Uri
End Import

Procedure Main()
    Dim list = CreateList(1, ""a"")
    list.Add(3)
    Dim empty = CreateArrayList(2)
    Dim both = CombineList(list, empty, {9})
    Trace(both.Count, "" "", both[3], "" "", both[4] = Nothing, "" "", both.IndexOf(9))
    Dim map = CreateDictionary(True)
    map.Add(""Key"", 1)
    Dim copy = DuplicateDictionary(map)
    copy.Add(""other"", 2)
    Trace(map[""KEY""], "" "", map.Count, "" "", copy.Count, "" "", copy.Contains(""Key""), "" "", copy.Contains(""key""), "" "", DuplicateDictionary(map, True).Contains(""key""))
    Trace(Format(""{2}/{1}"", ""a"", ""b""))
    Trace(CDbl(""1.5"") + 1, "" "", CInt(2.7), "" "", CLng(3), "" "", CSng(""0.5""), "" "", CDec(""1.25""), "" "", CShort(7), "" "", CByte(255), "" "", CBool(0), "" "", CStr(12) + ""3"")
    Trace(GetType(1), "" "", GetType(1L), "" "", GetType(1.5), "" "", GetType(""s""), "" "", GetType([F_MAIN]), "" "", GetType(Nothing) = Nothing)
    Dim builder = CreateInstance(StringBuilder, ""x"")
    builder.Append(""y"")
    builder.Capacity = 40
    Trace(builder.ToString(), "" "", builder.Capacity, "" "", GetMember(builder, ""Length""), "" "", Calc.Pow(2, 10))
    SetMember(builder, ""Length"", 1)
    Trace(builder.ToString(), "" "", System.String.Concat(""p"", ""q""))
    Dim u = CreateInstance(Uri, ""http://example.org/a/b?x=1"")
    Trace(u.Host)
End Procedure
";
        // Lists count from 1: both joins 3 + 2 + 1 items, both[4] is an empty slot of
        // CreateArrayList(2), and 9 sits at 6. CreateDictionary(True) ignores case, a plain
        // duplicate does not, and DuplicateDictionary(map, True) does. Format counts from 1,
        // CInt(2.7) rounds to 3, and setting Length cuts "xy" to "x".
        Assert.Equal(new[] { "6 3 True 6", "1 1 2 True False True", "b/a", "2.5 3 3 0.5 1.25 7 255 False 123",
            "System.Int32 System.Int64 System.Double System.String RVII True", "xy 40 2 1024", "x pq", "example.org" },
            RVIIRunner.Run(boot));
    }
}
