using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;

/// The start: serves the install page, runs the installer, then hands the
/// page over to the engine once the reader presses Start.
internal static class Program {
    /// The installer's "[n/m] text" lines, which the page shows as steps.
    private static readonly Regex Numbered = new Regex(@"^\[(\d+)/([1-9]\d*)\]\s*(.*)$");

    public static int Main() {
        int port = Open();
        if (port == 0) {
            Console.Error.WriteLine("No port came up for the install page.");
            return 1;
        }
        string page = "http://127.0.0.1:" + port + "/";
        Console.WriteLine("Install page: " + page);
        // The printed address is enough where no browser can be opened.
        try { Process.Start(new ProcessStartInfo(page) { UseShellExecute = true }); } catch { }
        Install();
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }

    /// Gives the page's buttons their actions and serves it; 0 when no port came up.
    /// Keep the current version and Start both run the engine in the install folder.
    public static int Open() {
        Bootstrap.OnRetry = Install;
        Bootstrap.OnCancel = Launch;
        Bootstrap.OnStart = Launch;
        return Bootstrap.StartAnywhere();
    }

    /// The installer: APP_INSTALLER, else `install` beside the app.
    private static string Installer() {
        return Environment.GetEnvironmentVariable("APP_INSTALLER")
            ?? Path.Combine(AppContext.BaseDirectory, "install");
    }

    /// The install folder: APP_HOME, else `app` under the user's local application data.
    private static string Home() {
        return Environment.GetEnvironmentVariable("APP_HOME")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "app");
    }

    /// Runs the installer on the install folder and keeps the page in step with what it prints.
    public static void Install() {
        string home = Home();
        bool before = File.Exists(Path.Combine(home, "engine"));
        Bootstrap.Status fresh = new Bootstrap.Status();
        lock (Bootstrap.Current) {
            Bootstrap.Status s = Bootstrap.Current;
            s.Phase = fresh.Phase;
            s.Title = fresh.Title;
            s.Detail = fresh.Detail;
            s.Step = fresh.Step;
            s.Why = fresh.Why;
            s.Percent = fresh.Percent;
            s.Rows = fresh.Rows;
            s.Engine = fresh.Engine;
            s.Cancellable = fresh.Cancellable;
        }
        try {
            ProcessStartInfo info = new ProcessStartInfo(Installer());
            info.ArgumentList.Add(home);
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            int code;
            using (Process installer = new Process { StartInfo = info }) {
                installer.OutputDataReceived += (o, e) => Line(e.Data);
                installer.ErrorDataReceived += (o, e) => Line(e.Data);
                installer.Start();
                installer.BeginOutputReadLine();
                installer.BeginErrorReadLine();
                // Without a timeout this also waits for the last lines to be read.
                installer.WaitForExit();
                code = installer.ExitCode;
            }
            if (code != 0) {
                Fail(before, null);
                return;
            }
            string core = File.ReadAllText(Path.Combine(home, "version")).Trim();
            lock (Bootstrap.Current) {
                Bootstrap.Current.Phase = "done";
                Bootstrap.Current.Title = "Halyard is installed";
                Bootstrap.Current.Rows = new List<string[]> {
                    new[] { "Core", core },
                    new[] { "App", typeof(Program).Assembly.GetName().Version.ToString(3) }
                };
            }
        } catch (Exception e) {
            Console.WriteLine("Setup did not finish: " + e.Message);
            Fail(before, e.Message);
        }
    }

    /// One line from the installer: to the log, and onto the page.
    private static void Line(string line) {
        if (line == null) return;
        Console.WriteLine(line);
        Match m = Numbered.Match(line);
        lock (Bootstrap.Current) {
            Bootstrap.Current.Why = line;
            if (m.Success) {
                int n = int.Parse(m.Groups[1].Value);
                int of = int.Parse(m.Groups[2].Value);
                Bootstrap.Current.Step = "Step " + n + " of " + of;
                Bootstrap.Current.Detail = m.Groups[3].Value;
                Bootstrap.Current.Percent = (n - 1) * 100 / of;
            }
        }
    }

    /// Why stays the installer's last line unless there is an error to say instead.
    private static void Fail(bool before, string why) {
        lock (Bootstrap.Current) {
            Bootstrap.Current.Phase = "failed";
            Bootstrap.Current.Title = "Setup did not finish";
            if (why != null) Bootstrap.Current.Why = why;
            Bootstrap.Current.Cancellable = before;
        }
    }

    /// Starts the installed engine, tells the page where it answers, then lets the page go.
    /// It runs on a pool thread, where an uncaught exception would end the app.
    public static void Launch() {
        try {
            lock (Bootstrap.Current) { Bootstrap.Current.Phase = "handover"; }
            int port = Machine.ServicePort();
            ProcessStartInfo info = new ProcessStartInfo(Path.Combine(Home(), "engine"));
            info.ArgumentList.Add(port.ToString());
            Process.Start(info).Dispose();
            string address = "http://127.0.0.1:" + port + "/";
            // As long as the page itself waits before it says the engine did not start.
            DateTime end = DateTime.UtcNow.AddSeconds(150);
            using (HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) }) {
                while (!Answers(http, address)) {
                    if (DateTime.UtcNow > end) throw new TimeoutException(address + " did not answer");
                    Thread.Sleep(1000);
                }
            }
            lock (Bootstrap.Current) { Bootstrap.Current.Engine = address; }
            // Time for the page's next poll to read the address before it goes.
            Thread.Sleep(5000);
            Bootstrap.Stop();
        } catch (Exception e) {
            Console.WriteLine("The engine did not start: " + e.Message);
        }
    }

    private static bool Answers(HttpClient http, string address) {
        try {
            http.GetAsync(address).GetAwaiter().GetResult().Dispose();
            return true;
        } catch {
            return false;
        }
    }
}
