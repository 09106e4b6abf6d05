using System.Diagnostics;
using Xunit;

// Each test starts the built WindowHost.exe with mono, as the engine does.
public class WindowHostTests {
    static readonly string Exe = Path.GetFullPath(AppContext.BaseDirectory + "../../../../src/bin/Debug/net48/WindowHost.exe"), Pid = Environment.ProcessId.ToString();
    const string Open = "/_alnovia_labels_open/0123456789abcdefghijABCDEFGHIJ-_0123456789a", Url = "http://127.0.0.1:8765" + Open;

    static (int Code, string Out, string Err) Run(params string[] args) {
        var info = new ProcessStartInfo(args[0], args[1..]) { RedirectStandardOutput = true, RedirectStandardError = true };
        using var p = Process.Start(info);
        Task<string> output = p.StandardOutput.ReadToEndAsync(), error = p.StandardError.ReadToEndAsync();
        if (!p.WaitForExit(90000)) p.Kill(true);
        p.WaitForExit(); return (p.ExitCode, output.Result, error.Result);
    }
    static (int Code, string Out, string Err) Window(string url, string profile = "/tmp", string engine = null) => Run("mono", Exe, url, profile, engine ?? Pid);

    [Fact]
    public void BadStartupArgumentsExit2() {
        foreach (var bad in new[] { $"{Url} /tmp", $"https{Url[4..]} /tmp {Pid}", $"http://u@127.0.0.1:8765{Open} /tmp {Pid}", $"{Url}#a /tmp {Pid}", $"{Url[..^1]} /tmp {Pid}", $"{Url} /tmp x", $"{Url} tmp {Pid}" }) {
            var r = Run(["mono", Exe, .. bad.Split(' ')]);
            Assert.Equal(2, r.Code); Assert.Matches(@"invalid (local startup arguments|engine or profile)\.\s*$", r.Err);
        }
    }

    [Fact]
    public void EngineAlreadyGoneExits4() {
        using var engine = Process.Start("true"); engine.WaitForExit();
        var r = Window(Url, engine: engine.Id.ToString());
        Assert.Equal(4, r.Code); Assert.Matches(@"window: \w*Exception / [0-9A-F]{8}\s*$", r.Err);
    }
}
