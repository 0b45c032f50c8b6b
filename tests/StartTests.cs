/*
 * These tests run the built sample as a separate dotnet process and check its exit code and
 * printed output. They also call CommonConfig and InputQueue in-process. The static folder is
 * shared by every test in the class, so Folder("in") returns the same existing directory to both
 * tests that ask for it, and Profile rewrites the same file each time.
 */
using System.Diagnostics;
using System.IO;
using ValdeVo.Sample;
using Xunit;

public class StartTests
{
    private static readonly string dir = Directory.CreateTempSubdirectory().FullName;

    private static string Folder(string name)
    {
        return Directory.CreateDirectory(Path.Combine(dir, name)).FullName;
    }

    private static string Profile()
    {
        string kfpx = Path.Combine(dir, "check.kfpx");
        File.WriteAllText(kfpx, "fixup Save\n");
        return kfpx;
    }

    private static (int code, string output) RunProgram(params string[] args)
    {
        // Under dotnet test, DOTNET_HOST_PATH names the running host. Otherwise "dotnet" is looked
        // up on PATH, and the sample's own assembly is passed to it as the first argument.
        var start = new ProcessStartInfo(System.Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet") { RedirectStandardOutput = true };
        start.ArgumentList.Add(typeof(CommonConfig).Assembly.Location);
        foreach (string arg in args)
            start.ArgumentList.Add(arg);
        using var process = Process.Start(start);
        // The output is read to its end before waiting, so a full pipe cannot block the child
        // process while the test waits for it to exit.
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output);
    }

    [Fact]
    public void StartPrintsVersionQueuesFilesAndStopsAtTheLicenceCheck()
    {
        string input = Folder("start-in"), output = Folder("start-out");
        File.WriteAllText(Path.Combine(input, "a.pdf"), "%PDF-1.4\n");
        File.WriteAllText(Path.Combine(input, "b.pdf"), "%PDF-1.4\n");

        var (code, printed) = RunProgram("KEY", Profile(), input, output, "--report");
        Assert.Equal(100, code);
        Assert.Matches(@"qualenor pdfEngine SDK \d+\.\d+\.\d+ \((x64 )?threadSafe\)", printed);
        Assert.Contains("enqueued " + Path.Combine(input, "a.pdf"), printed);
        Assert.Contains("enqueued " + Path.Combine(input, "b.pdf"), printed);
        Assert.Contains("Exception catched: PTB_EError: 0x", printed);
        Assert.Contains("( the licence keycode is refused)", printed);

        (code, printed) = RunProgram("KEY", Profile(), Path.Combine(dir, "missing"), output);
        Assert.Equal(100, code);
        Assert.Contains("the given inputfolder is not usable: " + Path.Combine(dir, "missing"), printed);
        Assert.Contains("USAGE:", printed);
    }

    [Fact]
    public void ConfigTakesTheSecondArgumentAsKeycode2WhenItRepeatsKeycode1OrHas24Characters()
    {
        string kfpx = Profile(), input = Folder("in"), output = Folder("out");
        // "KEY KEY" repeats the first keycode and the 24-character string has the length of a
        // second keycode, so both take the second argument as keycode2. With a single keycode,
        // keycode2 falls back to "KEY" and the second argument is the profile.
        var repeated = new CommonConfig(new[] { "KEY", "KEY", kfpx, input, output }, false);
        var long24 = new CommonConfig(new[] { "KEY", "ABCDEFGHIJKLMNOPQRSTUVWX", kfpx, input, output }, false);
        var single = new CommonConfig(new[] { "KEY", kfpx, input, output }, false);

        Assert.Null(repeated.error);
        Assert.Equal("KEY", repeated.keycode2);
        Assert.Equal("ABCDEFGHIJKLMNOPQRSTUVWX", long24.keycode2);
        Assert.Equal(kfpx, long24.kfpx);
        Assert.Null(single.error);
        Assert.Equal("KEY", single.keycode2);
        Assert.Equal(kfpx, single.kfpx);
        Assert.Equal(output, single.outputFolder);
        Assert.False(single.report_wanted);
    }

    [Fact]
    public void ConfigChecksTheArgumentCountAndTheOptions()
    {
        string kfpx = Profile(), input = Folder("in"), output = Folder("out");

        // The required count depends on whether a second keycode is present: one keycode needs 4
        // arguments and two need 5. The last case repeats "KEY", so it counts as two keycodes.
        Assert.Equal("not enough arguments (needs at least 3, but have 2)", new CommonConfig(new[] { "KEY", kfpx }, false).error);
        Assert.Equal("not enough arguments (needs at least 4, but have 3)", new CommonConfig(new[] { "KEY", kfpx, input }, false).error);
        Assert.Equal("not enough arguments (needs at least 5, but have 4)", new CommonConfig(new[] { "KEY", "KEY", kfpx, input }, false).error);
        Assert.True(new CommonConfig(new[] { "KEY", kfpx, input, output, "--report" }, false).report_wanted);
        // Options are matched case-sensitively.
        Assert.Equal("invalid option: --Report", new CommonConfig(new[] { "KEY", kfpx, input, output, "--Report" }, false).error);
    }

    [Fact]
    public void QueueHandsOutTheFolderFilesInOrderWithoutSubfoldersThenNull()
    {
        string input = Folder("queue");
        File.WriteAllText(Path.Combine(input, "b.pdf"), "");
        File.WriteAllText(Path.Combine(input, "a.pdf"), "");
        Directory.CreateDirectory(Path.Combine(input, "sub.pdf"));

        // InputQueue is static, so its contents carry over between calls. The folder named sub.pdf
        // is skipped, leaving 2 files in Directory.GetFiles order, and after those next gives
        // null.
        InputQueue.collect(input);

        Assert.Equal(2, InputQueue.size());
        Assert.Equal(Directory.GetFiles(input), new[] { InputQueue.next(), InputQueue.next() });
        Assert.Null(InputQueue.next());
    }
}
