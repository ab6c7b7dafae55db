/*
 * Runs the progress server as a separate dotnet process and checks its HTTP endpoints: the page,
 * the event stream, status, cancel, close, reveal and the logo. Each test first starts a server
 * with StartServer, which polls /status until it answers. It then drives the server with Post and
 * reads the event stream through OpenEvents and NextEvent. Every process a test starts is recorded
 * in _started, and Dispose kills it, so the fixed port is free for the next test.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Xunit;

namespace britevo.Plugin.ListiT.ProgressServer.Tests
{
    // The server is internal, listens on one fixed port and exits the process on /close, so each
    // test starts the built program as its own process and talks to it over HTTP. All tests sit in
    // this one class, which xunit runs one test at a time.
    public class ServerTests : IDisposable
    {
        private const string Base = "http://127.0.0.1:9989/";
        /// <summary>
        /// Shared by all tests. The 10-second timeout bounds every request, so a hung server fails
        /// the test instead of stalling it.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        private readonly List<Process> _started = new List<Process>();

        public void Dispose()
        {
            foreach (var process in _started)
            {
                // Kill(true) ends the whole process tree. WaitForExit then makes sure the port is
                // released before another server binds it. Processes that already exited are only
                // waited on, so calling Dispose twice in one test is harmless.
                if (!process.HasExited) process.Kill(true);
                process.WaitForExit();
            }
        }

        private Process Start(params string[] args)
        {
            var psi = new ProcessStartInfo("dotnet") { UseShellExecute = false };
            // The built server is expected next to the test assembly. ArgumentList passes each
            // value as its own argument, so a title such as "Listino & prezzi" stays one argument.
            psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ProgressServer.dll"));
            foreach (var arg in args) psi.ArgumentList.Add(arg);
            var process = Process.Start(psi);
            _started.Add(process);
            return process;
        }

        private async Task<Process> StartServer(string title = "Prova")
        {
            // Uses the same argument shape as the second copy started in SecondCopyQuitsAtOnce.
            var process = Start(title, "1000", "700");
            // The listener is up once /status answers.
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    await Http.GetStringAsync(Base + "status");
                    return process;
                }
                catch (HttpRequestException)
                {
                    await Task.Delay(100);
                }
            }
            throw new TimeoutException("The server did not start.");
        }

        private static async Task<string> Post(string path, string body = "")
        {
            // The status code is not checked, so an error response still yields its body as a
            // string.
            var response = await Http.PostAsync(Base + path, new StringContent(body));
            return await response.Content.ReadAsStringAsync();
        }

        private static async Task<StreamReader> OpenEvents()
        {
            // ResponseHeadersRead makes the call return as soon as the headers arrive. Otherwise
            // it would try to buffer an event stream that never ends.
            var response = await Http.GetAsync(Base + "events", HttpCompletionOption.ResponseHeadersRead);
            return new StreamReader(await response.Content.ReadAsStreamAsync());
        }

        private static async Task<string> NextEvent(StreamReader events)
        {
            // Each event is one "data: ..." line followed by a blank line.
            string line;
            do
            {
                // Gives each line ten seconds to arrive, then throws TimeoutException. If the
                // stream ends, ReadLineAsync returns null, the loop stops, and the StartsWith
                // assertion fails.
                line = await events.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(10));
            }
            while (line == "");
            Assert.StartsWith("data: ", line);
            // For example, "data: {\"percent\":10}" returns "{\"percent\":10}".
            return line.Substring("data: ".Length);
        }

        [Fact]
        public async Task PageShowsTheEncodedTitleOrAvanzamento()
        {
            await StartServer("Listino & prezzi");
            var response = await Http.GetAsync(Base);
            Assert.Equal("text/html", response.Content.Headers.ContentType.MediaType);
            string html = await response.Content.ReadAsStringAsync();
            Assert.Contains("<title>Listino &amp; prezzi</title>", html);
            Assert.Contains("<h1>Listino &amp; prezzi</h1>", html);
            // Stops the first server so the second one can bind the same port.
            Dispose();

            // A title of only a space yields the default heading.
            await StartServer(" ");
            Assert.Contains("<h1>Avanzamento</h1>", await Http.GetStringAsync(Base));
        }

        [Fact]
        public async Task UpdatesReachOpenStreamsAndAreReplayedToLaterOnes()
        {
            await StartServer();
            var first = await OpenEvents();
            // Every new stream first receives "{}".
            Assert.Equal("{}", await NextEvent(first));

            Assert.Equal("ok", await Post("update", "{\"percent\":10}"));
            Assert.Equal("{\"percent\":10}", await NextEvent(first));
            await Post("update", "{\"percent\":20,\"message\":\"Esportazione\"}");

            var later = await OpenEvents();
            // A stream opened later receives "{}" and then every earlier update in posting order.
            Assert.Equal("{}", await NextEvent(later));
            Assert.Equal("{\"percent\":10}", await NextEvent(later));
            Assert.Equal("{\"percent\":20,\"message\":\"Esportazione\"}", await NextEvent(later));
        }

        [Fact]
        public async Task UpdatesPostedTogetherArriveWholeAndAfterTheReplay()
        {
            await StartServer();
            // 300 updates of about 20 KB each build a history of roughly 6 MB, so replaying it to
            // a new stream takes long enough for the later posts to overlap it.
            string padding = new string('x', 20000);
            Func<int, Task<string>> update = n => Post("update", $"{{\"n\":{n},\"message\":\"{padding}\"}}");
            for (int n = 0; n < 300; n++) await update(n);

            // These updates are broadcast while the new stream is still being sent the history.
            var events = await OpenEvents();
            // ToList starts all 50 posts at once without awaiting them.
            var posts = Enumerable.Range(1000, 50).Select(update).ToList();
            Assert.Equal("{}", await NextEvent(events));
            var received = new List<int>();
            for (int i = 0; i < 350; i++)
            {
                // Parsing each event as JSON checks that concurrent updates were not interleaved
                // within one line.
                var data = JsonDocument.Parse(await NextEvent(events)).RootElement;
                received.Add(data.GetProperty("n").GetInt32());
            }
            await Task.WhenAll(posts);
            // The replayed history must come first and in order, while the 50 concurrent updates
            // may arrive in any order.
            Assert.Equal(Enumerable.Range(0, 300), received.Take(300));
            Assert.Equal(Enumerable.Range(1000, 50), received.Skip(300).OrderBy(n => n));
        }

        [Fact]
        public async Task LogoIsAPng()
        {
            await StartServer();
            var response = await Http.GetAsync(Base + "logo.png");
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal("image/png", response.Content.Headers.ContentType.MediaType);
            byte[] bytes = await response.Content.ReadAsByteArrayAsync();
            // These are the first four bytes of the PNG signature.
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, bytes[..4]);
        }

        [Fact]
        public async Task CancelIsReportedAndTheServerKeepsRunning()
        {
            await StartServer();
            Assert.Equal("{\"cancelled\":false,\"done\":false,\"hasClients\":false}",
                await Http.GetStringAsync(Base + "status"));
            var events = await OpenEvents();
            // Reading the first event makes sure the server has registered the stream before
            // hasClients is checked.
            await NextEvent(events);
            Assert.Equal("{\"cancelled\":false,\"done\":false,\"hasClients\":true}",
                await Http.GetStringAsync(Base + "status"));

            Assert.Equal("ok", await Post("cancel"));
            Assert.Equal("{\"cancelSignal\":true}", await NextEvent(events));
            // After cancel, the server still answers /status, and only cancelled has changed.
            Assert.Equal("{\"cancelled\":true,\"done\":false,\"hasClients\":true}",
                await Http.GetStringAsync(Base + "status"));
        }

        [Fact]
        public async Task CloseSignalsThePagesAndEndsTheProcess()
        {
            var process = await StartServer();
            var events = await OpenEvents();
            await NextEvent(events);

            Assert.Equal("ok", await Post("close"));
            Assert.Equal("{\"closeSignal\":true}", await NextEvent(events));
            Assert.Contains("\"done\":true", await Http.GetStringAsync(Base + "status"));
            // Closing the stream leaves the server with no open clients.
            events.Dispose();
            // Ten megabytes of updates after /close make the server collect garbage before it exits.
            for (int i = 0; i < 10; i++) await Post("update", new string('x', 1000000));
            Assert.True(process.WaitForExit(10000));
            Assert.Equal(0, process.ExitCode);
        }

        [Fact]
        public async Task SecondCopyQuitsAtOnce()
        {
            await StartServer();
            var second = Start("Altro", "1000", "700");
            // The second copy must exit within ten seconds with code 0. The first server keeps
            // running and is not marked done.
            Assert.True(second.WaitForExit(10000));
            Assert.Equal(0, second.ExitCode);
            Assert.Contains("\"done\":false", await Http.GetStringAsync(Base + "status"));
        }

        [Fact]
        public async Task RevealAnswersOkAndUnknownRequestsGet404()
        {
            await StartServer();
            Assert.Equal("ok", await Post("reveal"));
            Assert.Equal(HttpStatusCode.NotFound, (await Http.GetAsync(Base + "missing")).StatusCode);
            // A GET on update returns 404, so update answers only to POST.
            Assert.Equal(HttpStatusCode.NotFound, (await Http.GetAsync(Base + "update")).StatusCode);
        }
    }
}
