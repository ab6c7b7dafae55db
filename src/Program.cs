using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using Newtonsoft.Json;

namespace britevo.Plugin.ListiT.ProgressServer
{
    internal static class Program
    {
        /// <summary>
        /// If another listener already holds this port, Start throws and Main returns without
        /// opening a window.
        /// </summary>
        private const int Port = 9989;

        /// <summary>
        /// Guards Clients, MessageHistory, _done and _cancelled; writes to a stream lock on that
        /// response object instead.
        /// </summary>
        private static readonly object StateLock = new object();
        /// <summary>
        /// Open event streams; an entry leaves only when setting it up or writing to it throws.
        /// </summary>
        private static readonly List<HttpListenerResponse> Clients = new List<HttpListenerResponse>();
        /// <summary>
        /// Every broadcast payload in order, replayed to each new stream so a page that connects
        /// late still catches up.
        /// </summary>
        private static readonly List<string> MessageHistory = new List<string>();
        private static bool _done;
        private static bool _cancelled;
        /// <summary>
        /// Example: the 1001st broadcast drops the oldest entry, so the count stays at 1000.
        /// </summary>
        private const int MaxHistory = 1000;
        private const string PageResourceName = "ProgressPage.html";
        /// <summary>
        /// The browser is launched at this position, and RevealBrowserWindow later moves it to the
        /// target rectangle.
        /// </summary>
        private const int OffscreenX = -32000;
        private const int OffscreenY = -32000;

        /// <summary>
        /// Set only when the browser executable is started directly; the shell fallback leaves it
        /// null, so /reveal then does nothing.
        /// </summary>
        private static Process _browserProcess;
        // Holds the timer that /close starts, which would otherwise be unreferenced and could be
        // collected before it fires.
        private static Timer _closeTimer;
        /// <summary>
        /// Target rectangle computed by OpenBrowser and applied by RevealBrowserWindow.
        /// </summary>
        private static int _targetX;
        private static int _targetY;
        private static int _targetWidth;
        private static int _targetHeight;

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter,
                                                int X, int Y, int cx, int cy, uint uFlags);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern int GetSystemMetrics(int nIndex);

        /// <summary>
        /// GetSystemMetrics indices for the primary screen's width and height.
        /// </summary>
        private const int SM_CXSCREEN = 0;
        private const int SM_CYSCREEN = 1;
        /// <summary>
        /// SetWindowPos flags that keep the z-order, show the window and apply the frame change.
        /// </summary>
        private const uint SwpNoZOrder = 0x0004;
        private const uint SwpShowWindow = 0x0040;
        private const uint SwpFrameChanged = 0x0020;

        /// <summary>
        /// Arguments are the page title, then an optional centre x and y.
        /// </summary>
        private static void Main(string[] args)
        {
            // The default matches the placeholder LoadHtml replaces, so without a title the page
            // text stays unchanged.
            string title = args.Length > 0 && !string.IsNullOrWhiteSpace(args[0])
                ? args[0]
                : "Avanzamento";

            int? centerX = null;
            int? centerY = null;
            // Both coordinates must parse, otherwise the window is centred on the screen; for
            // example, the arguments "Import" "800" "600" give a centre of (800, 600).
            if (args.Length > 2 &&
                int.TryParse(args[1], out int parsedX) &&
                int.TryParse(args[2], out int parsedY))
            {
                centerX = parsedX;
                centerY = parsedY;
            }

            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
            // A failed start, such as a port already in use, ends the process quietly.
            try { listener.Start(); }
            catch (HttpListenerException) { return; }

            // The browser opens only after the listener has started, so its first request finds
            // the server.
            OpenBrowser($"http://127.0.0.1:{Port}/", centerX, centerY);

            // Exits after an hour even if /close never arrives.
            var exitTimer = new Timer(_ => Environment.Exit(0), null,
                                      TimeSpan.FromMinutes(60),
                                      Timeout.InfiniteTimeSpan);

            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                // GetContext blocks; once the /close timer stops the listener, the exception ends
                // the loop.
                try { ctx = listener.GetContext(); }
                catch (HttpListenerException) { break; }
                catch (ObjectDisposedException) { break; }

                // Work runs on the pool so slow handlers, such as /reveal polling for up to about
                // a second, do not hold up accepting.
                ThreadPool.QueueUserWorkItem(_ => HandleRequest(ctx, listener, title));
            }

            GC.KeepAlive(exitTimer);
        }

        /// <summary>
        /// Routes by HTTP method and exact path; any exception closes the response without a body.
        /// </summary>
        private static void HandleRequest(HttpListenerContext ctx, HttpListener listener,
                                          string title)
        {
            try
            {
                var req = ctx.Request;
                var res = ctx.Response;
                string path = req.Url.AbsolutePath;

                if (req.HttpMethod == "GET" && path == "/")
                {
                    string html = LoadHtml(title);
                    WriteText(res, 200, "text/html; charset=utf-8", html);
                }
                else if (req.HttpMethod == "GET" && path == "/events")
                {
                    // The response is left open and stays in Clients, so later broadcasts reach
                    // this page.
                    HandleEvents(res);
                }
                else if (req.HttpMethod == "GET" && path == "/logo.png")
                {
                    var bytes = LoadLogoBytes();
                    // With no embedded logo, the request gets a 404.
                    if (bytes == null)
                    {
                        res.StatusCode = 404;
                        res.Close();
                        return;
                    }
                    res.StatusCode = 200;
                    res.ContentType = "image/png";
                    res.ContentLength64 = bytes.Length;
                    res.OutputStream.Write(bytes, 0, bytes.Length);
                    res.OutputStream.Close();
                }
                else if (req.HttpMethod == "POST" && path == "/update")
                {
                    // The body is broadcast as-is, unparsed, and becomes the data of one event.
                    string body = ReadBody(req);
                    Broadcast(body);
                    WriteText(res, 200, "text/plain", "ok");
                }
                else if (req.HttpMethod == "POST" && path == "/reveal")
                {
                    RevealBrowserWindow();
                    WriteText(res, 200, "text/plain", "ok");
                }
                else if (req.HttpMethod == "GET" && path == "/status")
                {
                    string json;
                    // hasClients is true while at least one stream remains in the list.
                    lock (StateLock)
                    {
                        json = JsonConvert.SerializeObject(
                            new { cancelled = _cancelled, done = _done, hasClients = Clients.Count > 0 });
                    }
                    WriteText(res, 200, "application/json", json);
                }
                else if (req.HttpMethod == "POST" && path == "/cancel")
                {
                    // The flag is set before broadcasting, so a /status poll made after the signal
                    // already sees it.
                    lock (StateLock) { _cancelled = true; }
                    // The signal also enters the history, so a page that connects later still
                    // receives it.
                    Broadcast(JsonConvert.SerializeObject(new { cancelSignal = true }));
                    WriteText(res, 200, "text/plain", "ok");
                }
                else if (req.HttpMethod == "POST" && path == "/close")
                {
                    // After the flag and signal, a 3500 ms timer stops the listener and exits,
                    // giving pages time to receive the close signal.
                    lock (StateLock) { _done = true; }
                    Broadcast(JsonConvert.SerializeObject(new { closeSignal = true }));
                    WriteText(res, 200, "text/plain", "ok");
                    _closeTimer = new Timer(_ =>
                    {
                        try { listener.Stop(); } catch { }
                        Environment.Exit(0);
                    }, null, 3500, Timeout.Infinite);
                }
                else
                {
                    res.StatusCode = 404;
                    res.Close();
                }
            }
            catch
            {
                // Best-effort close; any further error is ignored.
                try { ctx.Response.Close(); } catch { }
            }
        }

        /// <summary>
        /// Sets event-stream headers with chunked sending, because the length is unknown and the
        /// stream stays open.
        /// </summary>
        private static void HandleEvents(HttpListenerResponse res)
        {
            try
            {
                res.StatusCode = 200;
                res.ContentType = "text/event-stream";
                res.Headers["Cache-Control"] = "no-cache";
                res.SendChunked = true;
                List<string> snapshot;
                // The stream stays locked from joining Clients until the history is sent, so a
                // broadcast to this page waits and comes after the replay instead of inside it.
                lock (res)
                {
                    lock (StateLock)
                    {
                        Clients.Add(res);
                        snapshot = MessageHistory.ToList();
                    }
                    // An empty object goes first, then the history in its original order.
                    WriteSseChunk(res, "{}");
                    foreach (var msg in snapshot) WriteSseChunk(res, msg);
                }
            }
            catch
            {
                // If setup or replay fails, the stream is dropped from the list and closed.
                lock (StateLock) { Clients.Remove(res); }
                try { res.Close(); } catch { }
            }
        }

        /// <summary>
        /// Records the payload in the history and pushes it to every stream open at the time of the
        /// snapshot.
        /// </summary>
        private static void Broadcast(string json)
        {
            HttpListenerResponse[] snapshot;
            lock (StateLock)
            {
                MessageHistory.Add(json);
                // Removing from the front keeps the newest MaxHistory entries.
                if (MessageHistory.Count > MaxHistory) MessageHistory.RemoveAt(0);
                snapshot = Clients.ToArray();
            }
            // Writes happen outside StateLock so one slow or dead client cannot block other
            // requests; WriteSseChunk locks each stream on its own. A client whose write throws
            // is removed and closed, which is how closed pages leave the list.
            foreach (var client in snapshot)
            {
                try { WriteSseChunk(client, json); }
                catch
                {
                    lock (StateLock) { Clients.Remove(client); }
                    try { client.Close(); } catch { }
                }
            }
        }

        private static void WriteSseChunk(HttpListenerResponse res, string json)
        {
            // Event framing: a "data: " prefix and a blank line to end the event, so {"a":1} is
            // sent as "data: {"a":1}" followed by two newlines.
            byte[] chunk = Encoding.UTF8.GetBytes("data: " + json + "\n\n");
            // Updates handled at the same time on other threads write to the same stream; the
            // lock keeps each event whole.
            lock (res)
            {
                res.OutputStream.Write(chunk, 0, chunk.Length);
                // Flushing sends the chunk now instead of leaving it in a buffer.
                res.OutputStream.Flush();
            }
        }

        private static string ReadBody(HttpListenerRequest req)
        {
            // Falls back to UTF-8 when the request names no encoding.
            using (var reader = new StreamReader(req.InputStream,
                                                  req.ContentEncoding ?? Encoding.UTF8))
                return reader.ReadToEnd();
        }

        private static void WriteText(HttpListenerResponse res, int statusCode,
                                       string contentType, string text)
        {
            res.StatusCode = statusCode;
            res.ContentType = contentType;
            byte[] buffer = Encoding.UTF8.GetBytes(text);
            // The length is set before writing, and closing the output stream completes the
            // response.
            res.ContentLength64 = buffer.Length;
            res.OutputStream.Write(buffer, 0, buffer.Length);
            res.OutputStream.Close();
        }

        private static string LoadHtml(string title)
        {
            Assembly asm = Assembly.GetExecutingAssembly();
            // First throws when no resource name matches; HandleRequest then closes the response
            // without a body.
            string resource = asm.GetManifestResourceNames()
                .First(n => n.EndsWith(PageResourceName, StringComparison.OrdinalIgnoreCase));
            using (Stream stream = asm.GetManifestResourceStream(resource))
            using (var reader = new StreamReader(stream, Encoding.UTF8))
            {
                string html = reader.ReadToEnd();
                // Only the exact text ">Avanzamento<" is replaced, at every occurrence; the title
                // is HTML-encoded, so any markup in it shows as plain text.
                return html.Replace(">Avanzamento<",
                    ">" + WebUtility.HtmlEncode(title) + "<");
            }
        }

        private static byte[] LoadLogoBytes()
        {
            Assembly asm = Assembly.GetExecutingAssembly();
            // FirstOrDefault makes a missing logo return null, which becomes a 404.
            string resource = asm.GetManifestResourceNames()
                .FirstOrDefault(n => n.EndsWith("britevo_logo.png", StringComparison.OrdinalIgnoreCase));
            if (resource == null) return null;

            using (Stream stream = asm.GetManifestResourceStream(resource))
            using (var ms = new MemoryStream())
            {
                stream.CopyTo(ms);
                return ms.ToArray();
            }
        }

        private static void OpenBrowser(string url, int? centerX, int? centerY)
        {
            // A 600 by 400 window placed so the given point is its centre: centre (800, 600) gives
            // a top-left of (500, 400).
            _targetWidth = 600;
            _targetHeight = 400;
            if (centerX.HasValue && centerY.HasValue)
            {
                _targetX = centerX.Value - 300;
                _targetY = centerY.Value - 200;
            }
            else
            {
                // Centred on the primary screen, so a 1920 by 1080 screen gives (660, 340).
                _targetX = (GetSystemMetrics(SM_CXSCREEN) - _targetWidth) / 2;
                _targetY = (GetSystemMetrics(SM_CYSCREEN) - _targetHeight) / 2;
            }

            string[] edgePaths =
            {
                @"C:\Program Files (x86)\Microsoft\Edge\Application\msedge.exe",
                @"C:\Program Files\Microsoft\Edge\Application\msedge.exe"
            };
            // The first listed path that exists is used; if none exists, the URL opens through the
            // shell instead.
            string edgePath = edgePaths.FirstOrDefault(File.Exists);
            string posArg = $" --window-position={OffscreenX},{OffscreenY}";
            // A separate profile directory under local application data, kept apart from the
            // user's normal browser profile.
            string userDataDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "britevo", "ListiT", "ProgressEdgeProfile");

            try
            {
                if (edgePath != null)
                {
                    // --app opens the page in its own window, with the target size but the
                    // off-screen position.
                    var psi = new ProcessStartInfo
                    {
                        FileName = edgePath,
                        Arguments = $"--app=\"{url}\" --window-size={_targetWidth},{_targetHeight}{posArg} " +
                                    $"--user-data-dir=\"{userDataDir}\" " +
                                    "--no-first-run --no-default-browser-check --disable-sync " +
                                    "--disable-features=msSyncConsentUI,msEdgeSyncOnPrimaryAccount,CalculateNativeWinOcclusion",
                        UseShellExecute = false
                    };
                    _browserProcess = Process.Start(psi);
                }
                else
                {
                    // When launched this way, no process handle is kept, so the window is never
                    // repositioned.
                    Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
                }
            }
            catch
            {
                // If the direct launch throws, the same shell fallback is tried once, and its
                // failure is ignored.
                try { Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true }); }
                catch { }
            }
        }

        private static void RevealBrowserWindow()
        {
            try
            {
                if (_browserProcess == null) return;
                IntPtr hwnd = IntPtr.Zero;
                // The window may not exist yet, so the handle is polled up to 20 times at 50 ms
                // intervals, about one second in all.
                for (int i = 0; i < 20 && hwnd == IntPtr.Zero; i++)
                {
                    // Refresh is needed because Process caches MainWindowHandle.
                    _browserProcess.Refresh();
                    hwnd = _browserProcess.MainWindowHandle;
                    if (hwnd == IntPtr.Zero) Thread.Sleep(50);
                }
                // If no window appeared, it is left where it is.
                if (hwnd == IntPtr.Zero) return;
                SetWindowPos(hwnd, IntPtr.Zero, _targetX, _targetY, _targetWidth, _targetHeight,
                    SwpNoZOrder | SwpShowWindow | SwpFrameChanged);
                // Brings the window to the front after moving it into view.
                SetForegroundWindow(hwnd);
            }
            catch { }
        }

    }
}
