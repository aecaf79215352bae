/*
 * Runs Program's install, retry and handover flows end to end against the scripts in stubs/. Each
 * test gets its own temporary folder whose home subfolder becomes APP_HOME. Dispose stops the
 * page, clears the three variables and deletes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

/// The start as Main joins it, with the stand-ins in stubs/ as installer and engine.
[Collection("Bootstrap")]
public class ProgramTests : IDisposable {
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets a fresh folder.
    /// </summary>
    private readonly string dir = Directory.CreateTempSubdirectory().FullName;
    private readonly string home;
    private readonly string root = AppContext.BaseDirectory;

    public ProgramTests() {
        home = Path.Combine(dir, "home");
        while (!Directory.Exists(Path.Combine(root, "stubs"))) root = Path.GetDirectoryName(root);
        Environment.SetEnvironmentVariable("APP_INSTALLER", Path.Combine(root, "stubs", "install"));
        Environment.SetEnvironmentVariable("APP_HOME", home);
    }

    public void Dispose() {
        Bootstrap.Stop();
        Environment.SetEnvironmentVariable("APP_INSTALLER", null);
        Environment.SetEnvironmentVariable("APP_HOME", null);
        Environment.SetEnvironmentVariable("APP_SERVICE_PORT", null);
        Directory.Delete(dir, true);
    }

    /// <summary>
    /// Polls up to 200 times at 100 ms, about 20 seconds, then returns one last check.
    /// </summary>
    private static bool Until(Func<bool> done) {
        for (int i = 0; i < 200 && !done(); i++) Thread.Sleep(100);
        return done();
    }

    [Fact]
    public void AnInstallThatSucceedsShowsBothVersionsAndItsLastStep() {
        Program.Install();
        Bootstrap.Status s = Bootstrap.Current;
        Assert.Equal("done", s.Phase);
        Assert.Equal("Step 6 of 6", s.Step);
        Assert.Equal("Making the engine command available", s.Detail);
        // Step 6 of 6 gives (6 - 1) * 100 / 6 = 500 / 6, which is 83 in integer division.
        Assert.Equal(83, s.Percent);
        Assert.Equal(new[] { "Core", File.ReadAllText(Path.Combine(home, "version")).Trim() }, s.Rows[0]);
        Assert.Equal(new[] { "App", "1.0.0" }, s.Rows[1]);
    }

    [Fact]
    public void AFailedInstallSaysWhyAndOffersTheOldVersionOnlyWhenThereIsOne() {
        // A file at the home path makes the installer's mkdir fail before any engine exists, so
        // Cancellable stays false.
        File.WriteAllText(home, "");
        Program.Install();
        Assert.Equal("failed", Bootstrap.Current.Phase);
        Assert.StartsWith("mkdir: ", Bootstrap.Current.Why);
        Assert.False(Bootstrap.Current.Cancellable);

        File.Delete(home);
        // The second install succeeds and leaves an engine behind, so the failure that follows
        // counts as having an old version.
        Program.Install();
        string version = Path.Combine(home, "version");
        File.Delete(version);
        // A directory at the version path makes the read throw after the installer succeeds, and
        // the exception message, which names the path, replaces Why.
        Directory.CreateDirectory(version);
        Program.Install();
        Assert.Equal("failed", Bootstrap.Current.Phase);
        Assert.Contains(version + ": ", Bootstrap.Current.Why);
        Assert.True(Bootstrap.Current.Cancellable);

        Environment.SetEnvironmentVariable("APP_INSTALLER", Path.Combine(dir, "missing"));
        // A missing installer makes the process start itself throw, and the test expects that
        // message to name the path.
        Program.Install();
        Assert.Equal("failed", Bootstrap.Current.Phase);
        Assert.Contains("missing", Bootstrap.Current.Why);
    }

    [Fact]
    public void RetryAfterTheCauseIsGoneInstalls() {
        File.WriteAllText(home, "");
        // Open wires Retry to Install, so the POST below reruns the installer after the blocking
        // file has been removed.
        int port = Program.Open();
        Program.Install();
        Assert.Equal("failed", Bootstrap.Current.Phase);
        File.Delete(home);
        PageServerTests.Post(port, "/retry");
        Assert.True(Until(() => Bootstrap.Current.Phase == "done"));
    }

    [Fact]
    public void ARetryThatFailsAgainOffersRetryAgainOnThePage() {
        Environment.SetEnvironmentVariable("APP_INSTALLER", Path.Combine(dir, "missing"));
        int port = Program.Open();
        Program.Install();
        ProcessStartInfo node = new ProcessStartInfo("node",
            new[] { Path.Combine(root, "tests", "press.js"), "http://127.0.0.1:" + port + "/" });
        node.RedirectStandardOutput = true;
        using (Process page = Process.Start(node)) {
            Assert.Equal("Retry", page.StandardOutput.ReadToEnd().Trim());
            page.WaitForExit();
        }
    }

    [Fact]
    public void StartHandsThePageOverToTheEngine() {
        // Binding port 0 and then stopping gets a free port for the engine to listen on.
        TcpListener free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        int engine = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        Environment.SetEnvironmentVariable("APP_SERVICE_PORT", engine.ToString());
        int port = Program.Open();
        Program.Install();
        try {
            PageServerTests.Post(port, "/start");
            // The engine address stays empty until Launch sees the engine answer.
            Assert.True(Until(() => Bootstrap.Current.Engine != ""));
            Assert.Equal("http://127.0.0.1:" + engine + "/", Bootstrap.Current.Engine);
            Assert.Contains("<title>Halyard</title>", PageServerTests.Get(Bootstrap.Current.Engine));
            // Launch stops serving about five seconds after it sets the address.
            Assert.True(Until(() => !Bootstrap.Serving));
        } finally {
            // The engine runs from the home folder, so matching its full command line on that path
            // ends it even when an assertion fails.
            Process.Start("pkill", new[] { "-f", home }).WaitForExit();
        }
    }
}
