/*
 * Integration tests that start a private Xvfb display with one or two screens, then launch the
 * built companion executable under mono with DISPLAY pointed at that display, collecting its
 * stdout and stderr into one shared buffer. Each test waits for a known console line before
 * sending HTTP requests to the local listener, then checks the JSON status, severity, monitor
 * count and CORS headers. Using declarations dispose in reverse order, so the app is killed before
 * its X server. Other cases cover a running process with a forbidden name and a second instance
 * finding the port taken.
 */
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;
using Xunit;

// All tests share port 18890, so they live in one class and xunit runs them one after another.
public class CompanionTests
{
    const string Url = "http://localhost:18890/";
    /// <summary>
    /// One shared client with a 10-second timeout, so a listener that hangs fails the test instead
    /// of blocking it.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    [Fact]
    public async Task StartAnswersOnDemandCheck()
    {
        using var display = new Display(twoScreens: false);
        using var app = new Companion(display);
        // Takes the first console line containing "Session Key:" and keeps the trimmed text after
        // the colon, e.g. "Session Key: abc123" gives "abc123".
        string sessionKey = app.Output.Split('\n').First(l => l.Contains("Session Key:")).Split(':')[1].Trim();

        var fromPwa = new HttpRequestMessage(HttpMethod.Get, Url);
        fromPwa.Headers.Add("Origin", Companion.PwaOrigin);
        using var response = await Http.SendAsync(fromPwa);
        var check = JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;

        Assert.Equal("PASSED", check.GetProperty("status").GetString());
        Assert.Equal("INFO", check.GetProperty("severity").GetString());
        Assert.Equal(1, check.GetProperty("monitors").GetInt32());
        Assert.Equal(sessionKey, check.GetProperty("session_id").GetString());
        Assert.Equal(Companion.PwaOrigin, response.Headers.GetValues("Access-Control-Allow-Origin").Single());

        // Any other origin must get 403, and the body must not carry the session key.
        var fromOtherPage = new HttpRequestMessage(HttpMethod.Get, Url);
        fromOtherPage.Headers.Add("Origin", "http://some-other-page.example");
        using var refused = await Http.SendAsync(fromOtherPage);
        Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
        Assert.DoesNotContain(sessionKey, await refused.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task PreflightAnswers200WithNoBody()
    {
        using var display = new Display(twoScreens: false);
        using var app = new Companion(display);

        // The preflight is sent with no Origin header; Join rebuilds the header in case GetValues
        // returns the methods as separate values.
        using var response = await Http.SendAsync(new HttpRequestMessage(HttpMethod.Options, Url));

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal("", await response.Content.ReadAsStringAsync());
        Assert.Equal("GET, POST, OPTIONS", string.Join(", ", response.Headers.GetValues("Access-Control-Allow-Methods")));
    }

    [Fact]
    public async Task ForbiddenAppOutranksSeveralDisplays()
    {
        // A copy of sleep under the forbidden name gives a process with that name; the argument 60
        // keeps it alive for the whole test.
        string dir = Directory.CreateTempSubdirectory().FullName;
        string copy = Path.Combine(dir, "anydesk");
        File.Copy("/bin/sleep", copy);
        using var forbidden = Process.Start(copy, "60");
        try
        {
            // Two screens are used so the test shows that the forbidden-app result is reported
            // instead of the multiple-display warning.
            using var display = new Display(twoScreens: true);
            using var app = new Companion(display);

            var check = JsonDocument.Parse(await Http.GetStringAsync(Url)).RootElement;

            Assert.Equal("VIOLATION", check.GetProperty("status").GetString());
            Assert.Equal("HIGH", check.GetProperty("severity").GetString());
            Assert.Equal("anydesk", check.GetProperty("forbidden_app").GetString());
            // Console lines arrive asynchronously on reader threads, so this polls for up to 20
            // seconds rather than reading Output once.
            app.WaitFor("[HIGH] Forbidden screen recording/sharing app detected: 'anydesk'.");
        }
        finally
        {
            // Runs even when an assertion fails, so the renamed process cannot linger into tests
            // that expect no violation.
            forbidden.Kill();
            forbidden.WaitForExit(5000);
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public async Task SeveralDisplaysWarn()
    {
        using var display = new Display(twoScreens: true);
        using var app = new Companion(display);

        var check = JsonDocument.Parse(await Http.GetStringAsync(Url)).RootElement;

        Assert.Equal("WARNING", check.GetProperty("status").GetString());
        Assert.Equal("MEDIUM", check.GetProperty("severity").GetString());
        Assert.Equal(2, check.GetProperty("monitors").GetInt32());
        app.WaitFor("[MEDIUM] Multiple displays connected (2 monitors).");
    }

    [Fact]
    public void PortAlreadyTakenReportsAndExitsOnEnter()
    {
        using var display = new Display(twoScreens: false);
        using var first = new Companion(display);
        // The second instance cannot bind, so it waits for the exit prompt instead of the default
        // listening line.
        using var second = new Companion(display, waitFor: "Press Enter to exit...");

        Assert.Contains("[ERROR] Cannot start TorvoTro Support listener on port 18890", second.Output);
        // Closing stdin ends the input the prompt reads, which serves as Enter.
        second.Process.StandardInput.Close();
        Assert.True(second.Process.WaitForExit(10000), "the second instance did not end when its input closed");
    }

    // An Xvfb server of the test's own, on a free display number that it reports through -displayfd.
    sealed class Display : IDisposable
    {
        readonly Process xvfb;
        public string Name { get; }

        public Display(bool twoScreens)
        {
            // Xinerama joins the two 800x600 screens into one display, so the app counts two
            // monitors.
            string screens = twoScreens ? " +xinerama -screen 0 800x600x24 -screen 1 800x600x24" : "";
            // -displayfd 1 makes Xvfb pick a free display number and write it to redirected
            // stdout.
            xvfb = Process.Start(new ProcessStartInfo("Xvfb", "-displayfd 1" + screens) { RedirectStandardOutput = true })!;
            var line = xvfb.StandardOutput.ReadLineAsync();
            // A null line means stdout closed before a number arrived. Dispose runs first because
            // a throwing constructor is never disposed by the caller's using.
            if (!line.Wait(TimeSpan.FromSeconds(20)) || line.Result == null)
            {
                Dispose();
                throw new TimeoutException("Xvfb reported no display number");
            }
            // e.g. "5" becomes ":5", the form DISPLAY expects.
            Name = ":" + line.Result.Trim();
        }

        public void Dispose()
        {
            xvfb.Kill();
            xvfb.WaitForExit(5000);
            xvfb.Dispose();
        }
    }

    // The built ZendeDex.exe under mono, started as its users start it, with its console collected.
    sealed class Companion : IDisposable
    {
        /// <summary>
        /// Starting from, e.g., tests/bin/Debug/net8.0/, four levels up reach the repository root,
        /// and the parent folder name carries the build configuration over, giving
        /// src/bin/Debug/net48/.
        /// </summary>
        static readonly string Exe = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory,
            "../../../../src/bin", new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name, "net48/ZendeDex.exe"));
        /// <summary>
        /// Single throws on a missing or duplicated PwaOrigin key, so a config mismatch fails at
        /// once.
        /// </summary>
        public static readonly string PwaOrigin = XDocument.Load(Exe + ".config").Descendants("add")
            .Single(a => (string?)a.Attribute("key") == "PwaOrigin").Attribute("value")!.Value;
        readonly StringBuilder output = new();
        public Process Process { get; }
        /// <summary>
        /// Locked because the output handlers append on reader threads while tests read.
        /// </summary>
        public string Output { get { lock (output) return output.ToString(); } }

        public Companion(Display display, string waitFor = "[ACTIVE] Listening")
        {
            var start = new ProcessStartInfo("mono", Exe) { RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true };
            start.Environment["DISPLAY"] = display.Name;
            Process = Process.Start(start)!;
            // At end of stream e.Data is null, and AppendLine then adds only a newline.
            DataReceivedEventHandler collect = (_, e) => { lock (output) output.AppendLine(e.Data); };
            Process.OutputDataReceived += collect;
            Process.ErrorDataReceived += collect;
            Process.BeginOutputReadLine();
            Process.BeginErrorReadLine();
            // Blocking until the listening line appears keeps requests from racing the listener's
            // startup.
            WaitFor(waitFor);
        }

        public void WaitFor(string text)
        {
            var deadline = DateTime.UtcNow.AddSeconds(20);
            while (!Output.Contains(text))
            {
                if (DateTime.UtcNow > deadline)
                {
                    // Kills the process before throwing, since the caller's using never sees a
                    // failed constructor.
                    Dispose();
                    throw new TimeoutException($"no '{text}' on the console:\n{Output}");
                }
                Thread.Sleep(100);
            }
        }

        public void Dispose()
        {
            // An instance may already have exited on its own, so it is killed only while still
            // running.
            if (!Process.HasExited) Process.Kill();
            Process.WaitForExit(5000);
        }
    }
}
