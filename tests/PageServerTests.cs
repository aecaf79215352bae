/*
 * Tests the install page server through real loopback HTTP and TCP calls, plus the status fields
 * it reports and the engine's port setting. Each test starts serving through Bootstrap, and
 * Dispose stops it and clears APP_SERVICE_PORT, so the next test finds the server down and the
 * variable unset. The Get and Post helpers are shared with ProgramTests.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using Xunit;

/// Bootstrap is static, so every test that serves the page or sets what it reads runs here, one at a time.
[CollectionDefinition("Bootstrap", DisableParallelization = true)]
public class BootstrapCollection { }

/// <summary>
/// Joining the serialized collection keeps these tests from overlapping ProgramTests, which serves
/// the same static page.
/// </summary>
[Collection("Bootstrap")]
public class PageServerTests : IDisposable {
    /// <summary>
    /// One shared client for every test, so no test has to dispose one.
    /// </summary>
    private static readonly HttpClient http = new HttpClient();

    public void Dispose() {
        Bootstrap.Stop();
        Environment.SetEnvironmentVariable("APP_SERVICE_PORT", null);
    }

    internal static string Get(string address) {
        return http.GetStringAsync(address).GetAwaiter().GetResult();
    }

    /// <summary>
    /// PostAsync does not throw on an error status, so this returns whatever body came back and the
    /// caller checks it.
    /// </summary>
    internal static string Post(int port, string path) {
        HttpResponseMessage answer = http.PostAsync("http://127.0.0.1:" + port + path, null).GetAwaiter().GetResult();
        return answer.Content.ReadAsStringAsync().GetAwaiter().GetResult();
    }

    [Fact]
    public void ServesThePageAndItsStatusOnAPortOfItsOwn() {
        int port = Bootstrap.StartAnywhere();
        // The page takes a port of its own in this range, away from the engine's port and from
        // 3080, so the engine can later claim its port without a clash.
        Assert.InRange(port, 20000, 59999);
        Assert.NotEqual(Machine.ServicePort(), port);
        Assert.NotEqual(3080, port);
        Assert.Contains("<meta name=\"halyard-page\" content=\"installer\">", Get("http://127.0.0.1:" + port + "/"));

        lock (Bootstrap.Current) {
            Bootstrap.Current.Detail = "say \"hi\"\nthen go";
            Bootstrap.Current.Rows = new List<string[]> { new[] { "Core", "1.2" }, new[] { "App", "3.4" } };
        }
        using (JsonDocument status = JsonDocument.Parse(Get("http://127.0.0.1:" + port + "/status"))) {
            JsonElement root = status.RootElement;
            // A quote and a newline coming back intact shows that the status body escapes strings
            // as JSON.
            Assert.Equal("say \"hi\"\nthen go", root.GetProperty("detail").GetString());
            // Each row is written as a JSON array of strings, so two rows give an array of two
            // pairs.
            Assert.Equal("[[\"Core\",\"1.2\"],[\"App\",\"3.4\"]]", root.GetProperty("rows").GetRawText());
            Assert.Equal(JsonValueKind.Number, root.GetProperty("waiting").ValueKind);
        }
    }

    [Fact]
    public void EachButtonRunsItsActionAndAnyOtherPostRunsNone() {
        BlockingCollection<string> ran = new BlockingCollection<string>();
        Bootstrap.OnRetry = () => ran.Add("retry");
        Bootstrap.OnCancel = () => ran.Add("cancel");
        Bootstrap.OnStart = () => ran.Add("start");
        int port = Bootstrap.StartAnywhere();
        string got;
        foreach (string action in new[] { "retry", "cancel", "start" }) {
            Assert.Equal("{\"ok\":true}", Post(port, "/" + action));
            // The actions may run off the request thread, so the test waits up to five seconds for
            // each one.
            Assert.True(ran.TryTake(out got, 5000));
            Assert.Equal(action, got);
        }
        // POST /status still answers ok, and the half-second wait after it shows that no action
        // ran.
        Assert.Equal("{\"ok\":true}", Post(port, "/status"));
        Assert.False(ran.TryTake(out got, 500));
    }

    [Fact]
    public void StopEndsServingAndStartServesTheSamePortAgain() {
        int port = Bootstrap.StartAnywhere();
        Bootstrap.Stop();
        using (TcpClient client = new TcpClient()) {
            // Connection refused proves that Stop closed the listener and did not just stop
            // answering.
            SocketException refused = Assert.Throws<SocketException>(() => client.Connect(IPAddress.Loopback, port));
            Assert.Equal(SocketError.ConnectionRefused, refused.SocketErrorCode);
        }
        // Start on a known port returns true once the port is free again.
        Assert.True(Bootstrap.Start(port));
        Assert.Contains("halyard-page", Get("http://127.0.0.1:" + port + "/"));
    }

    [Fact]
    public void WaitingCountsFromMarkUntilDetailChanges() {
        lock (Bootstrap.Current) { Bootstrap.Current.Detail = "Fetching"; }
        // The first call records "Fetching" as the detail being timed.
        Bootstrap.WaitingSeconds();
        lock (Bootstrap.Current) {
            Bootstrap.Current.Mark = DateTime.UtcNow.AddSeconds(-30);
            // A new string with the same text stands in for a repeated installer line, and the
            // count keeps running, so details are compared by value and not by reference.
            Bootstrap.Current.Detail = new string("Fetching".ToCharArray());
        }
        // Mark was set 30 seconds back, and the range allows one more second in case one passes
        // before the call.
        Assert.InRange(Bootstrap.WaitingSeconds(), 30, 31);
        lock (Bootstrap.Current) { Bootstrap.Current.Detail = "Making fast"; }
        // A different detail resets the count to 0.
        Assert.Equal(0, Bootstrap.WaitingSeconds());
    }

    [Fact]
    public void ServicePortIsTheSettingWhenItIsANumberElse3080() {
        Environment.SetEnvironmentVariable("APP_SERVICE_PORT", "4567");
        Assert.Equal(4567, Machine.ServicePort());
        Environment.SetEnvironmentVariable("APP_SERVICE_PORT", "soon");
        Assert.Equal(3080, Machine.ServicePort());
    }
}
