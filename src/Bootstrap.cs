/*
 * Runs a small HTTP server on the loopback address that shows an install-progress page until the
 * real engine can be reached. A background thread accepts one connection at a time and reads only
 * the request head. POSTs to /retry, /cancel and /start run the matching callback on the thread
 * pool, /status returns a JSON snapshot of the shared Current status, and every other request gets
 * the embedded page. The page polls /status once a second and redraws from it, so it holds no
 * state beyond what that snapshot tells it. Other code updates Current and sets the callbacks,
 * starts the server with StartAnywhere or Start, and releases the port with Stop.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Collections.Generic;

/// The page that is on screen while there is no Halyard to show yet.
///
/// So this is NOT the pridero page. It is a page THIS app serves, on a
/// port of its own, for exactly as long as there is nothing real to serve.
/// It has nothing to say about tokens, and it is NOT served on 3080, the
/// port Halyard usually has.
internal static class Bootstrap {
    /// <summary>
    /// The one listener in use. Bind replaces it on each successful start, Stop sets it to null,
    /// and the Serve thread reads it.
    /// </summary>
    private static TcpListener listener;
    /// <summary>
    /// The accept thread is a background thread, so it does not keep the process alive. It is never
    /// joined: it ends when Stop closes the listener.
    /// </summary>
    private static Thread loop;
    /// <summary>
    /// Written by Bind and Stop on the caller's thread and read by the Serve loop on its own
    /// thread. It is volatile so the loop sees Stop's false and does not keep a cached value.
    /// </summary>
    private static volatile bool running;

    /// What the buttons do. /retry starts the install again; /cancel keeps
    /// the version that was there before.
    public static Action OnRetry;
    /// <summary>
    /// Any of these three may be left null. A POST to that path is then still answered with ok, but
    /// nothing runs. Each one is read when the request arrives, so assigning a new one affects the
    /// next press.
    /// </summary>
    public static Action OnCancel;

    /// Start — on this page, once the install is finished.
    public static Action OnStart;

    /// <summary>
    /// Set only after a successful bind and left unchanged by Stop, so after Stop it still holds
    /// the last port used. It is 0 until the first start.
    /// </summary>
    public static int Port;

    /// Seconds since the page last moved on to a different step.
    ///
    /// The percentage on the page is a clock, so it keeps moving while the
    /// installer waits; this count is the honest measure of how long the
    /// current step has taken.
    public static int WaitingSeconds() {
        int s;
        // Mark moves only when this method notices that Detail has changed. The count therefore
        // restarts at the first status read after a change, not at the change itself. With the
        // page polling every second, that gap is under a second.
        lock (Current) {
            // String != compares contents, so setting Detail again to the same words does not
            // restart the count. Marked starts empty and Detail starts as "Starting…", so the
            // first call always resets Mark.
            if (Current.Detail != marked) {
                marked = Current.Detail;
                Current.Mark = DateTime.UtcNow;
            }
            // The cast truncates: with Mark at 10:00:00.0 and now at 10:00:25.7, the result is 25.
            s = (int)(DateTime.UtcNow - Current.Mark).TotalSeconds;
        }
        // The difference goes negative if the system clock is moved back past Mark; the page then
        // sees 0 rather than a negative age.
        return s < 0 ? 0 : s;
    }
    /// <summary>
    /// The last Detail this method saw. It is kept across calls and guarded by the same lock on
    /// Current.
    /// </summary>
    private static string marked = "";

    /// <summary>
    /// The single status object that every /status request reads. Locking on it in WaitingSeconds
    /// is the only locking in this class.
    /// </summary>
    public static readonly Status Current = new Status();

    /// <summary>
    /// The fields Json serializes for the page. Each field's meaning is set by how the embedded
    /// script reads it.
    /// </summary>
    public class Status {
        /// <summary>
        /// The page acts on four values. "installing" shows the five-minute line and turns the
        /// mark. "failed" shows Why and a Retry button. "done" hides the bar and offers Start.
        /// "handover" goes to Engine or waits for it. Json writes this value unescaped, so it must
        /// hold no quote or backslash.
        /// </summary>
        public string Phase = "installing";
        public string Title = "Setting up Halyard";
        /// <summary>
        /// When Detail holds a "[n/6]" tag, the page replaces it with its own name for step n.
        /// Otherwise the text is shown as it stands. Changing it restarts the WaitingSeconds count.
        /// </summary>
        public string Detail = "Starting…";
        /// <summary>
        /// The page only reads a "Step n of 6" number from this and always clears the visible step
        /// line.
        /// </summary>
        public string Step = "";
        /// <summary>
        /// Displayed only while Phase is "failed".
        /// </summary>
        public string Why = "";
        /// <summary>
        /// Any negative value gives a sweeping bar with no number. A value of 0 or more becomes the
        /// bar's floor, capped at 95. The page keeps the highest floor it has seen, so a later,
        /// lower value has no effect.
        /// </summary>
        public int Percent = -1;
        /// <summary>
        /// Adds the "Keep the current version" button, and only in the failed phase.
        /// </summary>
        public bool Cancellable;
        /// <summary>
        /// An address. In the handover phase the page navigates to it once it is non-empty; while
        /// it is empty, the page keeps asking.
        /// </summary>
        public string Engine = "";
        /// <summary>
        /// Each entry is a label and value pair shown as one line. Only elements 0 and 1 are used.
        /// An entry with fewer than two makes Json throw, and that request is then closed with no
        /// reply.
        /// </summary>
        public List<string[]> Rows = new List<string[]>();

        /// When Detail last changed — so the page can say how long the
        /// current step has been running rather than only what its words are.
        public DateTime Mark = DateTime.UtcNow;
    }

    /// <summary>
    /// True from a successful bind until Stop.
    /// </summary>
    public static bool Serving { get { return running; } }

    /// A random port between 20000 and 60000, skipping the service's own port
    /// and 3080. A bind failure is not terminal: another port is tried, up to
    /// forty times, and 0 means none came up.
    public static int StartAnywhere() {
        Random r = new Random();
        int skip = Machine.ServicePort();
        for (int i = 0; i < 40; i++) {
            // Next(40000) returns 0 to 39999, so ports run from 20000 to 59999. The same port can
            // come up twice, so forty tries may test fewer than forty distinct ports.
            int port = 20000 + r.Next(40000);
            // A skipped number still uses up one of the forty tries.
            if (port != skip && port != 3080 && Bind(port)) {
                Port = port;
                return port;
            }
        }
        // Port is left unchanged here, so callers must check for the 0 themselves.
        return 0;
    }

    /// Retry AFTER stopping a running engine.
    ///
    /// The port may take a moment to be let go, so it is tried twelve times,
    /// a quarter second apart — about three seconds in all.
    public static bool Start(int port) {
        // For a fixed port that another process may still be releasing.
        for (int i = 0; i < 12; i++) {
            if (Bind(port)) {
                Port = port;
                return true;
            }
            // The sleep follows every failed try, including the twelfth, so a complete failure
            // takes about three seconds before returning false.
            Thread.Sleep(250);
        }
        return false;
    }

    private static bool Bind(int port) {
        // While a listener is already running, this reports success without opening the port it
        // was given.
        if (running) return true;
        try {
            listener = new TcpListener(IPAddress.Loopback, port);
            // A port already in use throws here, and the catch below turns that into false.
            listener.Start();
            // Set before the thread starts; otherwise Serve's loop condition would be false and
            // the thread would exit at once.
            running = true;
            loop = new Thread(Serve) { IsBackground = true };
            loop.Start();
            return true;
        } catch {
            running = false;
            return false;
        }
    }

    public static void Stop() {
        // The order matters. Stopping the listener makes the blocked accept throw, and Serve must
        // already see false so that it breaks instead of retrying on a listener that is gone.
        running = false;
        try { if (listener != null) listener.Stop(); } catch { }
        // Cleared so the next Bind starts from a fresh listener.
        listener = null;
    }

    private static void Serve() {
        // Connections are handled one after another on this thread, so a client that stalls holds
        // back the next poll until its 4-second read or 8-second write timeout runs out.
        while (running) {
            TcpClient client = null;
            try { client = listener.AcceptTcpClient(); }
            catch {
                // An accept that fails after Stop ends the loop. Any other accept error is simply
                // retried.
                if (!running) break;
                continue;
            }
            // A failure in Handle is swallowed so one bad request cannot end the server. The
            // finally closes the connection on both paths.
            try { Handle(client); } catch { }
            finally { try { client.Close(); } catch { } }
        }
    }

    private static void Handle(TcpClient client) {
        // A client that connects and sends nothing makes the read below throw after four seconds,
        // and Serve catches it.
        client.ReceiveTimeout = 4000;
        client.SendTimeout = 8000;
        var stream = client.GetStream();

        // Read the request head. Everything this page asks for is a GET
        // except the button actions, which are POSTs with nothing in
        // the body.
        var head = new StringBuilder();
        // Reading one byte at a time consumes nothing past the blank line that ends the head. Any
        // body stays unread, which is what Respond's graceful close deals with.
        var one = new byte[1];
        // Stops at the blank line, at 8192 characters, or when the peer closes (Read returns 0).
        while (head.Length < 8192 && stream.Read(one, 0, 1) == 1) {
            head.Append((char)one[0]);
            // Checks whether the last four characters are CR LF CR LF, the blank line that ends an
            // HTTP head.
            if (head.Length >= 4
                && head[head.Length - 1] == '\n' && head[head.Length - 2] == '\r'
                && head[head.Length - 3] == '\n' && head[head.Length - 4] == '\r') break;
        }

        // Only the request line is used. An empty head gives "".
        string line = head.ToString().Split(new[] { '\r', '\n' })[0];
        // "GET /status?t=1 HTTP/1.1" gives method GET and target "/status?t=1". Split always
        // returns at least one element, so an empty line gives method "" and target "/", which
        // falls through to the page.
        string[] request = line.Split(' ');
        string method = request.Length > 0 ? request[0] : "GET";
        string target = request.Length > 1 ? request[1] : "/";

        // Any POST path is treated as a button press.
        if (method == "POST") {
            // Run the action WITHOUT blocking this request's answer.
            //
            // An action such as Retry may wait a long time on purpose; run
            // inline, the reply would never arrive and the page's fetch would
            // be left hanging. Acknowledge first, then do the work. The page
            // polls /status, which is still answered immediately.
            Action handler = target == "/retry" ? OnRetry
                          : target == "/cancel" ? OnCancel
                          : target == "/start" ? OnStart : null;
            if (handler != null) {
                // The handler is copied into a local, so the queued work runs whatever was chosen
                // when the request came in.
                ThreadPool.QueueUserWorkItem(_ => handler());
            }
            // Every POST gets ok, even for an unknown path or a null handler. The page learns what
            // happened from the next /status.
            Respond(client, stream, "application/json", "{\"ok\":true}");
        } else if (target.StartsWith("/status")) {
            // StartsWith also matches a target that carries a query string.
            Respond(client, stream, "application/json", Json());
        } else {
            // Every other method or path gets the page, so the root address and stray requests all
            // render it.
            Respond(client, stream, "text/html; charset=utf-8", InstallingPage);
        }
    }

    private static void Respond(TcpClient client, NetworkStream stream,
                                string type, string body) {
        // Content-Length counts UTF-8 bytes, not characters: "Starting…" is 9 characters but 11
        // bytes, because the ellipsis takes three.
        byte[] payload = Encoding.UTF8.GetBytes(body);
        // The reply is always 200. no-store makes every poll reach this server rather than a
        // cache, and Connection: close matches the one-request-per-connection loop in Serve.
        byte[] head = Encoding.ASCII.GetBytes(
            "HTTP/1.1 200 OK\r\nContent-Type: " + type +
            "\r\nContent-Length: " + payload.Length +
            "\r\nCache-Control: no-store\r\nConnection: close\r\n\r\n");
        stream.Write(head, 0, head.Length);
        stream.Write(payload, 0, payload.Length);
        stream.Flush();

        // A graceful close here, or the body is lost.
        //
        // Closing the socket with unread data in its receive buffer makes
        // TCP/IP send a reset — the sent bytes are dropped and the browser
        // reports "Failed to fetch". Ending our sending side first (FIN, not
        // RST) lets the reply reach the reader; lingering then keeps the
        // socket just long enough to see their FIN instead of racing it.
        try {
            client.Client.Shutdown(SocketShutdown.Send);
            // The two-second linger applies to the Close in Serve's finally, which runs right
            // after this returns.
            client.LingerState = new LingerOption(true, 2);
        } catch { }
    }

    /// <summary>
    /// Produces text for placement between double quotes in the JSON Json builds. Null becomes
    /// empty.
    /// </summary>
    private static string Escape(string s) {
        if (s == null) return "";
        var b = new StringBuilder();
        foreach (char c in s) {
            // Example: He said "hi" CR LF ok becomes He said \"hi\"\nok. The CR is dropped, and a
            // tab or other control character becomes a space.
            if (c == '"' || c == '\\') { b.Append('\\').Append(c); }
            else if (c == '\n') { b.Append("\\n"); }
            else if (c == '\r') { }
            else if (c < 32) { b.Append(' '); }
            else { b.Append(c); }
        }
        return b.ToString();
    }

    /// <summary>
    /// The JSON is built by hand. Every string field except phase passes through Escape, while
    /// percent and waiting are written as bare integers.
    /// </summary>
    private static string Json() {
        // `engine` is where Halyard answers once it has started. Empty while
        // the engine has not started: the page then waits, and once it is
        // set the reader is taken there.
        Status s = Current;
        // Example: one row {"Engine","1.2"} gives [["Engine","1.2"]], and no rows give [].
        var rows = new StringBuilder("[");
        for (int i = 0; i < s.Rows.Count; i++) {
            if (i > 0) rows.Append(",");
            // Reads elements 0 and 1 of each row; see the Rows rule.
            rows.Append("[\"").Append(Escape(s.Rows[i][0])).Append("\",\"")
                .Append(Escape(s.Rows[i][1])).Append("\"]");
        }
        rows.Append("]");
        // Calling WaitingSeconds here is what moves Mark, so status polls are what keep the wait
        // count current. The page adds the age to the step line once waiting reaches 20, calls
        // waitForEngine when phase is "handover" and engine is empty, and navigates when engine is
        // set. Percent -1 goes out as -1, which the page reads as indeterminate.
        return "{\"phase\":\"" + s.Phase + "\"," +
               "\"title\":\"" + Escape(s.Title) + "\"," +
               "\"detail\":\"" + Escape(s.Detail) + "\"," +
               "\"step\":\"" + Escape(s.Step) + "\"," +
               "\"why\":\"" + Escape(s.Why) + "\"," +
               "\"percent\":" + s.Percent + "," +
               "\"cancellable\":" + (s.Cancellable ? "true" : "false") + "," +
               "\"engine\":\"" + Escape(s.Engine) + "\"," +
               "\"waiting\":" + WaitingSeconds() + "," +
               "\"rows\":" + rows + "}";
    }

    /// The whole page. Kept as one string rather than a file next to the exe
    /// so there is nothing to lose, misplace, or fail to read back.
    private const string InstallingPage = @"<!doctype html>
<html lang=""en"">
<meta charset=""utf-8"">
<title>Halyard</title>
<!-- What this page is, in a form a script can read. The installer probes
     this port to decide whether an engine is running and needs stopping,
     and this page wears the same title as the engine's — so without this
     line the installer asks a running engine to stop, there is no engine,
     and it waits. Rowan, 2026-08-18: ""stopping the running version first
     这里完全卡死"". -->
<meta name=""halyard-page"" content=""installer"">
<meta name=""viewport"" content=""width=device-width,initial-scale=1"">
<!--
  The page the browser shows while there is no Halyard to show yet.

  Rowan, 2026-08-18: ""初次运行时，自动安装 core，然后这个时候需要打开 127.0.0.1
  3080，然后里面有一个很酷炫的动画告诉他我们正在安装（需要有 pridero logo），
  然后里面有一个进度条…失败了可以 retry…完成后告诉用户安装了什么 core 和 app 的
  版本，然后有一个 Start 按钮.""

  Served by the desktop app itself, on the port Halyard will use once it is
  installed — so the same address is the install, then the app. Everything here
  is inline: this page has to render on a machine that has just failed to reach
  the network, which rules out a stylesheet, a font, or an image fetched from
  anywhere.

  It asks /status once a second and draws whatever comes back. It holds no
  state of its own, because the thing that knows is the app.
-->
<style>
  :root { color-scheme: light dark; --line: color-mix(in srgb, currentColor 12%, transparent); }
  * { box-sizing: border-box; }
  body {
    margin: 0; min-height: 100vh; display: grid; place-items: center;
    background: Canvas; color: CanvasText;
    font: 15px/1.6 -apple-system, BlinkMacSystemFont, ""Segoe UI"", system-ui, sans-serif;
  }
  .card { width: min(420px, 92vw); text-align: center; }

  /* The mark, and the sea it sits on. Two slow drifts at different speeds:
     enough motion to say ""working"" without asking to be watched. */
  .mark { position: relative; height: 96px; margin: 0 auto 26px; width: 96px; }
  .mark svg { width: 96px; height: 96px; display: block; animation: bob 3.4s ease-in-out infinite; }
  /* Turning while there is work, still when there is not. Rowan, 2026-08-19:
     ""加一个旋转的标识"" — and a mark that stops is how a page says it is done
     without a sentence. */
  body.working .mark svg { animation: bob 3.4s ease-in-out infinite, turn 9s linear infinite; }
  @keyframes turn { to { transform: rotate(360deg); } }
  .mark::after {
    content: """"; position: absolute; inset: auto 0 -6px; height: 2px; border-radius: 2px;
    background: currentColor; opacity: .18; animation: swell 3.4s ease-in-out infinite;
  }
  @keyframes bob   { 0%,100% { transform: translateY(0)      rotate(-1.5deg); }
                     50%     { transform: translateY(-7px)   rotate(1.5deg); } }
  @keyframes swell { 0%,100% { transform: scaleX(.72); opacity: .12; }
                     50%     { transform: scaleX(1);   opacity: .22; } }

  h1 { font-size: 19px; font-weight: 650; letter-spacing: -.01em; margin: 0 0 6px; }
  p  { margin: 0; opacity: .62; font-size: 13.5px; }
  .step { margin-top: 4px; font-variant-numeric: tabular-nums; }

  .bar { height: 6px; border-radius: 99px; background: var(--line); overflow: hidden; margin: 22px 0 8px; }
  .pct { font-size: 12.5px; opacity: .55; font-variant-numeric: tabular-nums; }
  .eta { margin-top: 10px; font-size: 12.5px; opacity: .45; }
  .fill { height: 100%; width: 0; border-radius: 99px; background: currentColor; opacity: .82;
          transition: width .45s cubic-bezier(.22,.61,.36,1); }
  /* Before the first step arrives there is no percentage to show, so the bar
     sweeps instead of lying about progress. */
  .bar.indeterminate .fill { width: 34% !important; animation: sweep 1.35s ease-in-out infinite; }
  @keyframes sweep { 0% { margin-left: -34%; } 100% { margin-left: 100%; } }

  /* No rule above the version lines, and none trailing under the last of
     them. Rowan, 2026-08-18: ""下面的分割线取消"". They are two short lines of
     text, not a table, and a full-width rule across a 420px card reads as a
     division between things that are not divided. */
  .rows { margin: 18px 0 0; }
  .row { display: flex; justify-content: space-between; gap: 12px;
         padding: 6px 2px; font-size: 13.5px; }
  .row span:last-child { opacity: .68; font-variant-numeric: tabular-nums; }

  .actions { margin-top: 22px; display: flex; gap: 10px; justify-content: center; }
  button {
    font: inherit; font-weight: 600; font-size: 14px; padding: 9px 20px; border-radius: 10px;
    border: 1px solid var(--line); background: transparent; color: inherit; cursor: pointer;
  }
  button.primary { background: currentColor; border-color: transparent; }
  button.primary span { color: Canvas; }
  button:disabled { opacity: .5; cursor: default; }

  .why { margin-top: 14px; text-align: left; font-size: 12.5px; line-height: 1.5;
         opacity: .75; white-space: pre-wrap; word-break: break-word;
         max-height: 34vh; overflow: auto; }
  .failed .mark svg { animation: none; }
  @media (prefers-reduced-motion: reduce) {
    .mark svg, .mark::after, .bar.indeterminate .fill { animation: none !important; }
  }
</style>

<div class=""card"" id=""card"">
  <div class=""mark""><svg xmlns=""http://www.w3.org/2000/svg""
     viewBox=""0 0 2048 2048""
     preserveAspectRatio=""xMidYMid meet""
     role=""img""
     aria-label=""PrideRo"">
  <g transform=""translate(0,2048) scale(0.1,-0.1)"" fill=""currentColor"" stroke=""none"">
    <path d=""M10170 16714 c-60 -20 -118 -55 -290 -176 -483 -338 -1136 -761 -1605 -1040 -115 -69 -255 -151 -309 -184 -144 -86 -139 -71 -132 -379 3 -137 6 -317 6 -398 0 -144 1 -149 25 -172 16 -17 35 -25 57 -24 18 0 380 127 803 283 424 156 773 281 778 279 4 -2 7 -1067 7 -2367 l0 -2363 23 -20 c59 -55 34 -53 731 -53 l645 0 28 24 28 24 3 2386 c1 1312 6 2386 10 2386 8 0 70 -23 1015 -369 302 -111 562 -201 578 -201 18 0 39 10 54 25 24 23 25 29 25 167 0 79 3 257 7 395 8 352 34 306 -275 490 -618 367 -1203 744 -1727 1113 -196 138 -220 153 -303 181 -71 24 -91 24 -182 -7z""/>
    <path d=""M14363 14346 l-28 -24 -6 -2219 c-6 -2386 -3 -2262 -55 -2568 -206 -1210 -902 -2256 -1979 -2972 -349 -232 -758 -437 -1163 -582 -78 -28 -147 -51 -152 -51 -6 0 -11 430 -12 1196 l-3 1196 -28 24 -28 24 -645 0 c-697 0 -672 2 -731 -53 l-23 -20 0 -1203 c0 -662 -3 -1205 -7 -1207 -5 -3 -87 25 -183 63 -592 229 -1105 519 -1560 884 -293 235 -612 560 -814 831 -486 650 -741 1334 -775 2075 -4 91 -9 1157 -9 2370 l-2 2205 -26 23 c-14 12 -31 22 -39 22 -7 0 -82 -29 -167 -64 -347 -144 -714 -282 -1003 -376 -149 -49 -171 -62 -201 -122 l-26 -51 5 -891 c5 -918 10 -1075 57 -1701 108 -1419 278 -2162 671 -2932 185 -363 397 -686 723 -1103 151 -192 200 -246 345 -373 463 -408 910 -710 1821 -1232 934 -535 1339 -812 1770 -1206 132 -121 135 -124 181 -124 44 0 50 3 137 86 269 256 617 522 1012 771 215 136 352 217 835 495 429 247 608 354 830 496 364 234 746 524 1029 781 190 173 640 780 856 1156 40 69 118 220 175 335 360 732 523 1455 625 2765 19 251 20 331 18 1502 l-3 1237 -30 31 c-39 41 -56 50 -205 100 -310 105 -743 270 -1027 391 -51 21 -101 39 -112 39 -11 0 -33 -11 -48 -24z""/>
  </g>
</svg></div>
  <h1 id=""title"">Setting up Halyard</h1>
  <p id=""detail"">Starting…</p>
  <p class=""step"" id=""step""></p>
  <div class=""bar indeterminate"" id=""bar""><div class=""fill"" id=""fill""></div></div>
  <p class=""pct"" id=""pct""></p>
  <p class=""eta"" id=""eta""></p>
  <div id=""rows""></div>
  <div class=""actions"" id=""actions""></div>
  <div class=""why"" id=""why""></div>
</div>

<script>
  const $ = (id) => document.getElementById(id);
  let lastPhase = """";

  // What the reader sees.
  //
  // Rowan, 2026-08-19: ""41%的时候卡住…就像死机一样"". It was not stuck: 41% is
  // where step two's creep ran out of room, and step two — fetching the engine
  // — is minutes long. A bar that stops for four minutes IS a frozen program,
  // whatever the process is doing.
  //
  // So the number is driven by TIME, not by step boundaries: a curve that
  // rises quickly at first and keeps rising, passing about 85% at the five
  // minutes we quote and approaching but never reaching 95. Steps still count
  // — each one that arrives pulls the bar forward to its floor if the curve
  // has not got there yet — but nothing can make it stand still.
  let shown = 0, floor = 0;

  function paint() {
    const bar = $(""bar"");
    if (!bar.classList.contains(""indeterminate"")) {
      $(""fill"").style.width = Math.max(3, shown) + ""%"";
      $(""pct"").textContent = Math.round(shown) + ""%"";
    } else {
      $(""pct"").textContent = """";
    }
  }

  // Four times a second, and ALWAYS a little further.
  //
  // Each tick closes a quarter of one percent of the distance to 95: about
  // 0.7% a second at the start, slowing as it climbs, passing 90% around the
  // five minutes we quote and never quite arriving. A step that reports its
  // own floor pulls the bar forward to it, but nothing ever holds it still —
  // the first version stopped whenever the step floor was ahead of the clock,
  // which is how it sat at 41% for four minutes and read as a hung machine.
  setInterval(() => {
    const crept = shown + (95 - shown) * 0.0025;
    const next = Math.min(95, Math.max(crept, floor));
    if (next > shown) {
      shown = next;
      paint();
    }
  }, 250);

  /** ""45s"", ""3m 20s"" — short enough to sit beside a step name. */
  function age(secs) {
    if (secs < 60) return secs + ""s"";
    const m = Math.floor(secs / 60), r = secs % 60;
    return r === 0 ? m + ""m"" : m + ""m "" + r + ""s"";
  }

  function button(label, action, primary) {
    const b = document.createElement(""button"");
    if (primary) b.className = ""primary"";
    const s = document.createElement(""span"");
    s.textContent = label;
    b.appendChild(s);
    b.onclick = async () => {
      for (const other of $(""actions"").querySelectorAll(""button"")) other.disabled = true;
      await fetch(action, { method: ""POST"" }).catch(() => {});
      // The app answers by changing what /status says; the next poll draws it,
      // buttons too, even when the phase comes back the same or the press went unheard.
      lastPhase = """";
    };
    return b;
  }

  // What each step of the install is called here.
  //
  // Rowan, 2026-08-19: ""不要写那么多细节。你就用一些航海的词汇，搞得有趣一点.""
  // The installer's own words are exact and mean nothing to a reader waiting
  // for a program to appear — ""Checking the installed version"", ""Making the
  // halyard command available"". These say the same six things as a crew would.
  // The exact wording still goes to the log, where it is worth having.
  const STEPS = [
    ""Checking the rigging"",
    ""Hauling the engine aboard"",
    ""Making fast"",
    ""Signing the ship's papers"",
    ""Setting the ensign"",
    ""Casting off"",
  ];

  function draw(s) {
    $(""title"").textContent = s.title || ""Halyard"";
    // The installer's step number, said the way a crew would.
    //
    // Both shapes, because the two apps send different ones: macOS passes the
    // whole line (""[2/6] Checking the installed version"") and Windows splits
    // it, putting ""Step 2 of 6"" in `step` and the text in `detail`. Anything
    // with no number in it keeps whatever the app set — the repair and update
    // paths write their own sentences.
    const numbered =
      /\[(\d)\s*\/\s*\d\]/.exec(s.detail || """") || /Step\s+(\d)\s+of\s+\d/i.exec(s.step || """");
    // The step, and — once it has taken long enough to notice — its age.
    //
    // Rowan, 2026-08-20: ""你知道我卡在哪里吗"". He reported ""卡在92%"" for four
    // different faults over two days, and it was the same sentence every time,
    // because the percentage is a clock: it creeps towards 95 whatever the
    // installer is doing. The only honest report of a stall is the name of the
    // thing we are waiting on and how long we have waited, so that is what a
    // wait now says out loud — on the screen and in the log, the same words.
    const name = numbered ? (STEPS[Number(numbered[1]) - 1] || s.detail || """") : (s.detail || """");
    const held = typeof s.waiting === ""number"" && s.waiting >= 20 ? ""  ·  "" + age(s.waiting) : """";
    $(""detail"").textContent = name + held;
    // The step count itself is not shown: it is the bar's job now, and ""Step 2
    // of 6"" beside a percentage is two answers to one question.
    $(""step"").textContent = """";
    // The installer's own last line — ""fetching the prebuilt engine (one file,
    // no package-by-package install)"" and its like. Rowan, 2026-08-19: ""仍然
    // 有这样的提示词在安装的时候，不需要."" It stays for a FAILURE, where it is
    // the reason and the only thing worth reading; during a normal install the
    // six nautical steps are the whole story.
    $(""why"").textContent = s.phase === ""failed"" ? (s.why || """") : """";

    // Said once, at the start, and only while there is something to wait for.
    // Rowan: ""告诉用户大约等待5分钟，根据不同的网络环境决定.""
    $(""eta"").textContent = s.phase === ""installing""
      ? ""About five minutes, depending on your connection.""
      : """";
    document.body.classList.toggle(""failed"", s.phase === ""failed"");

    // A number that only ever goes up, and never sits still.
    //
    // Rowan, 2026-08-19: ""进度条不要是6，弄100%，让用户感觉时刻在走而不是卡住.""
    // The installer reports six steps, and the longest of them — fetching the
    // engine — is minutes on a slow connection, so a bar pinned to the step
    // number looks frozen for most of the install. What is drawn instead is
    // the step's floor, crept forward a little every tick towards the next
    // step's floor: it arrives when the step does, and it is always moving.
    const bar = $(""bar"");
    const working = s.phase === ""installing"";
    document.body.classList.toggle(""working"", working);
    bar.style.display = s.phase === ""done"" ? ""none"" : """";
    if (typeof s.percent === ""number"" && s.percent >= 0) {
      bar.classList.remove(""indeterminate"");
      floor = Math.max(floor, Math.min(95, s.percent));
    } else {
      bar.classList.add(""indeterminate"");
    }
    if (s.phase === ""done"") {
      // The bar is gone at this point; a percentage under nothing is a number
      // with no subject.
      shown = 100;
      $(""pct"").textContent = """";
    }

    const rows = $(""rows"");
    rows.innerHTML = """";
    for (const [label, value] of s.rows || []) {
      const row = document.createElement(""div"");
      row.className = ""row"";
      const a = document.createElement(""span""); a.textContent = label;
      const b = document.createElement(""span""); b.textContent = value;
      row.append(a, b);
      rows.appendChild(row);
    }
    rows.className = (s.rows && s.rows.length) ? ""rows"" : """";

    if (s.phase !== lastPhase) {
      lastPhase = s.phase;
      const actions = $(""actions"");
      actions.innerHTML = """";
      if (s.phase === ""failed"") {
        actions.appendChild(button(""Retry"", ""/retry"", true));
        if (s.cancellable) actions.appendChild(button(""Keep the current version"", ""/cancel""));
      } else if (s.phase === ""done"") {
        actions.appendChild(button(""Start"", ""/start"", true));
      }
    }

    // The handover, which is now an address rather than a port trick.
    //
    // This page used to be served ON the engine's port and waited for its own
    // address to start answering with something that was not itself. That
    // assumed the engine would get that exact port — and on 2026-08-19 it did
    // not: this page still held 3080, so the engine took 46768, and the page
    // waited at 94% for ten minutes for something that was never coming.
    // Rowan: ""然后就一直不动了"".
    //
    // The app now says where Halyard actually answers, and this goes there.
    // Until it does, the reader sees that it is starting rather than a number
    // that has stopped moving.
    if (s.phase === ""handover"") {
      if (s.engine) { location.href = s.engine; return; }
      waitForEngine();
    }
  }

  let waiting = false;
  let handedOverAt = 0;
  let timer = null;

  /** Hold still, and go when Halyard answers. */
  function waitForEngine() {
    if (waiting) return;
    waiting = true;
    handedOverAt = Date.now();
    if (timer !== null) clearInterval(timer);
    $(""title"").textContent = ""Starting Halyard"";
    $(""detail"").textContent = ""It takes a few seconds. This page opens it as soon as it answers."";
    $(""step"").textContent = """";
    $(""bar"").classList.add(""indeterminate"");
    $(""bar"").style.display = """";
    $(""actions"").innerHTML = """";
    lastPhase = """";

    const look = async () => {
      try {
        // Ask the app where Halyard is, and go when it knows. Nothing here
        // reloads this page: a reload was only ever a way of finding out
        // whether the engine had taken this port, and the engine no longer
        // wants this port. Rowan, 2026-08-18: ""点击 Start 以后页面一直刷刷刷"".
        const res = await fetch(""/status"", { cache: ""no-store"" });
        const s = await res.json();
        if (s.engine) {
          location.href = s.engine;
          return;
        }
      } catch {
        /* the app is not answering yet */
      }
      const waited = Math.round((Date.now() - handedOverAt) / 1000);
      $(""step"").textContent = waited + ""s"";

      // If the app has stopped answering, look where Halyard usually is.
      //
      // This page is told where to go. When the thing that would have told it
      // has gone — the app closed, the update replaced it, the listener shut
      // while this tab was in the background — the reader is left on ""Starting
      // Halyard"" with no way out but a refresh they have no reason to try.
      // Rowan, 2026-08-20: ""原来的页面就一直starting 这是个bug"".
      //
      // So after ten quiet seconds it checks 3080 itself, and goes only if
      // what answers is Halyard and is not this page.
      if (waited > 10 && waited % 5 === 0) {
        try {
          const guess = ""http://127.0.0.1:3080/"";
          const probe = await fetch(guess + ""?looking-for-halyard="" + Date.now(), { cache: ""no-store"" });
          const body = await probe.text();
          if (body.includes(""<title>Halyard</title>"") && !body.includes(""halyard-page"")) {
            location.href = guess;
            return;
          }
        } catch {
          /* nothing there either: keep waiting */
        }
      }

      if (waited > 150) {
        $(""title"").textContent = ""Halyard did not start"";
        $(""detail"").textContent =
          ""The engine was asked to start and has not answered. Its menu — the icon "" +
          ""by the clock — has Open Logs, which says why."";
        $(""bar"").style.display = ""none"";
        $(""step"").textContent = """";
        return;
      }
      setTimeout(look, 1000);
    };
    setTimeout(look, 1200);
  }

  async function poll() {
    if (waiting) return;
    try {
      const res = await fetch(""/status"", { cache: ""no-store"" });
      draw(await res.json());
    } catch {
      // No answer means the app has let the port go. That is the handover
      // whether or not the status said so, so it is treated as one: wait for
      // the engine rather than reloading into the gap between them.
      waitForEngine();
    }
  }
  poll();
  timer = setInterval(poll, 1000);
  if (waiting && timer !== null) clearInterval(timer);
</script>
</html>
";
}
