/*
 * These tests start WindowHost.exe under mono as a child process, passing a URL, a profile folder
 * and an engine process id, and then check its exit code and output. Run captures the output,
 * Window fills in default arguments, and Serve provides local HTTP servers for the window to load.
 * The longest test also relies on the strace and xdotool commands to watch file calls and click
 * links.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Xunit;

// Each test starts the built WindowHost.exe with mono, as the engine does.
public class WindowHostTests {
    /// <summary>
    /// Exe is found four folders above the test output folder. Pid is the test runner's own id, so
    /// the default engine is a process that stays alive.
    /// </summary>
    static readonly string Exe = Path.GetFullPath(AppContext.BaseDirectory + "../../../../src/bin/Debug/net48/WindowHost.exe"), Pid = Environment.ProcessId.ToString();
    const string Open = "/_alnovia_labels_open/0123456789abcdefghijABCDEFGHIJ-_0123456789a", Url = "http://127.0.0.1:8765" + Open;

    static (int Code, string Out, string Err) Run(params string[] args) {
        var info = new ProcessStartInfo(args[0], args[1..]) { RedirectStandardOutput = true, RedirectStandardError = true };
        using var p = Process.Start(info);
        // Both streams are read before waiting, so a child that writes a lot cannot stall on a
        // full pipe.
        Task<string> output = p.StandardOutput.ReadToEndAsync(), error = p.StandardError.ReadToEndAsync();
        if (!p.WaitForExit(90000)) p.Kill(true);
        // After a timeout kill, this second wait makes the exit code and both stream results
        // available.
        p.WaitForExit(); return (p.ExitCode, output.Result, error.Result);
    }
    static (int Code, string Out, string Err) Window(string url, string profile = "/tmp", string engine = null) => Run("mono", Exe, url, profile, engine ?? Pid);
    // The engine stand-in: answers with the status and page given, and records the paths asked for.
    static List<string> Serve(out int port, int status, string page = "") {
        var seen = new List<string>(); var listener = new HttpListener(); port = FreePort(); listener.Prefixes.Add($"http://127.0.0.1:{port}/"); listener.Start();
        Task.Run(() => { while (true) { var c = listener.GetContext(); lock (seen) seen.Add(c.Request.Url.AbsolutePath); c.Response.StatusCode = status; c.Response.Close(System.Text.Encoding.UTF8.GetBytes(page), false); } });
        return seen;
    }
    /// <summary>
    /// Port 0 lets the system pick a free port, which is released at once so a server can bind it.
    /// </summary>
    static int FreePort() { var t = new TcpListener(IPAddress.Loopback, 0); t.Start(); int port = ((IPEndPoint)t.LocalEndpoint).Port; t.Stop(); return port; }

    [Fact]
    public void BadStartupArgumentsExit2() {
        // For example, Url[4..] drops "http" so "https" plus the rest gives an https URL, and
        // Url[..^1] cuts the last character of the path. The other cases leave out the engine, add
        // user info or a fragment, give a non-numeric engine, or give a relative profile.
        foreach (var bad in new[] { $"{Url} /tmp", $"https{Url[4..]} /tmp {Pid}", $"http://u@127.0.0.1:8765{Open} /tmp {Pid}", $"{Url}#a /tmp {Pid}", $"{Url[..^1]} /tmp {Pid}", $"{Url} /tmp x", $"{Url} tmp {Pid}" }) {
            var r = Run(["mono", Exe, .. bad.Split(' ')]);
            Assert.Equal(2, r.Code); Assert.Matches(@"invalid (local startup arguments|engine or profile)\.\s*$", r.Err);
        }
    }

    [Fact]
    public void EngineAlreadyGoneExits4() {
        // true exits at once, so its id names a process that has already ended.
        using var engine = Process.Start("true"); engine.WaitForExit();
        var r = Window(Url, engine: engine.Id.ToString());
        Assert.Equal(4, r.Code); Assert.Matches(@"window: \w*Exception / [0-9A-F]{8}\s*$", r.Err);
    }

    // Jobs 3 to 6 in one run: open and identify, keep the window on the engine, close with the engine.
    [Fact]
    public async Task OpensIdentifiesKeepsToEngineAndClosesWithIt() {
        // A shell script stands in the root folder, above the symlinked app folder, and writes its
        // arguments to a .args file that is read back at the end.
        string root = Directory.CreateTempSubdirectory().FullName, identify = root + "/ALNOVIA-Labels.exe";
        Directory.CreateSymbolicLink(root + "/app", Path.GetDirectoryName(Exe));
        File.WriteAllText(identify, "#!/bin/sh\necho \"$@\" > \"$0.args\"\n"); File.SetUnixFileMode(identify, UnixFileMode.UserRead | UnixFileMode.UserExecute);
        var otherSeen = Serve(out int other, 200);
        // The four links are an outside https page, the other local server, a mailto link with
        // target _blank, and a relative /next.
        var seen = Serve(out int port, 200, $"<a href='https://example.com/x'>x</a> <a href='http://127.0.0.1:{other}/'>y</a> <a target=_blank href='mailto:a@example.com'>z</a> <a href='/next'>n</a>");
        using var engine = Process.Start("sleep", "600");
        var window = Task.Run(() => Run("strace", "-f", "-e", "trace=%file", "-o", root + "/trace", "mono", root + "/app/WindowHost.exe", $"http://127.0.0.1:{port}{Open}", "/tmp", engine.Id.ToString()));
        // Each link is searched for by window name up to 100 times, 200 ms apart, which is about
        // 20 seconds. An empty result means no window was found.
        string Link(string name) { for (int i = 0; i < 100; i++, Thread.Sleep(200)) { var w = Run("xdotool", "search", "--name", name).Out.Trim(); if (w != "") return w; } return ""; }
        foreach (var link in new[] { "^https:", $":{other}/", "^mailto:", "/next$" }) Run("xdotool", "mousemove", "--window", Link(link), "5", "5", "click", "1");
        for (int i = 0; i < 100 && !seen.Contains("/next"); i++) Thread.Sleep(200);
        // The link to the second local server must never reach that server, and the window must
        // still be running while the engine lives.
        Assert.Contains("/next", seen); Assert.Empty(otherSeen); Assert.False(window.IsCompleted);
        engine.Kill(); var r = await window; string calls = File.ReadAllText(root + "/trace");
        Assert.Equal(0, r.Code); Assert.EndsWith("WebView2 desktop window ready.", r.Out.Trim()); Assert.Contains(Open, seen);
        // The script must have been called once with --identify window and a number.
        Assert.Matches(@"^--identify window \d+$", File.ReadAllText(identify + ".args").Trim());
        Assert.Contains("https://example.com/x", calls); Assert.Contains("mailto:a@example.com", calls); Assert.DoesNotContain($"127.0.0.1:{other}", calls);
    }

    [Fact]
    public void FirstLoadFailureExits5() {
        // A port nobody listens on refuses the connection, and the other server answers 404.
        // Either case must end with exit 5.
        Serve(out int missing, 404);
        foreach (var port in new[] { FreePort(), missing }) {
            var r = Window($"http://127.0.0.1:{port}{Open}");
            Assert.Equal(5, r.Code); Assert.Contains("navigation failed: ", r.Err);
        }
    }

    [Fact]
    public void NoAnswerTimesOutWithExit6() {
        // This listener never accepts a connection, so the request gets no answer.
        var silent = new TcpListener(IPAddress.Loopback, 0); silent.Start();
        var r = Window($"http://127.0.0.1:{((IPEndPoint)silent.LocalEndpoint).Port}{Open}");
        Assert.Equal(6, r.Code); Assert.EndsWith("WebView2 startup timed out.", r.Err.Trim());
    }

    [Fact]
    public void ProfileThatCannotBeMadeExits4() {
        // GetTempFileName creates a file, so no folder can be made beneath it.
        var r = Window(Url, Path.GetTempFileName() + "/profile");
        Assert.Equal(4, r.Code); Assert.Contains("WebView2: ", r.Err);
    }
}
