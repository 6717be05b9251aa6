/*
 * Loads the plug-in into this process while the test plays AutoCAD's main thread. That thread is a
 * SynchronizationContext queue that runs posted work and raises Idle once the queue empties. A
 * posted Command holds that thread, so bridge requests can wait or time out, and system variables
 * and document flags are set directly. Start loads the plug-in on that thread and waits for its
 * announcement file. Send reads the port and token from that file for every HTTP call. Dispose
 * ends the loop, so Terminate runs on the same thread that ran Initialize.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Xunit;

namespace AlmeNex.AutoCad.Tests
{
    /// <summary>
    /// The plug-in loaded into this process over the stand-in AutoCAD's API, with the test playing
    /// AutoCAD's part (its main thread, a running command, Idle, its system variables) to reach the
    /// states the acad program does not reach by itself; requests go through the bridge over HTTP.
    /// </summary>
    public sealed class HostTests : IDisposable
    {
        /// <summary>
        /// One client serves all tests; its 60 s limit is longer than Command's 10 s hold, so a
        /// request queued behind a held command gets the bridge's own answer rather than a client
        /// timeout.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };

        /// <summary>
        /// A fresh folder per test instance; the "N" format gives 32 hex digits without hyphens,
        /// and Dispose deletes the folder again.
        /// </summary>
        private readonly string dataHome = Path.Combine(Path.GetTempPath(), "almenex-host-" + Guid.NewGuid().ToString("N"));
        private readonly BridgeApplication plugIn = new BridgeApplication();
        private readonly Loop loop = new Loop();
        private Thread main;

        public HostTests()
        {
            // Set before the plug-in loads so its announcement lands under dataHome, where
            // Announcement looks for it.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
            // ??= keeps services an earlier instance already installed; only the first one
            // installs Services.
            HostApplicationServices.Current ??= new Services();
            AcadStandIn.Template.Open("Drawing1.dwg");
        }

        /// <summary>
        /// Keyed by this process's id, so for process 1234 the file is autocad-1234.json under
        /// dataHome.
        /// </summary>
        private string Announcement => Path.Combine(dataHome, "AlmeNex", "bridge", "autocad-" + Environment.ProcessId + ".json");

        private sealed class Services : HostApplicationServices
        {
            public override string releaseMarketVersion => "2025";
            public override string Product => "AutoCAD";
        }

        /// <summary>AutoCAD's main thread: what is posted runs, and Idle is raised whenever nothing waits.</summary>
        private sealed class Loop : SynchronizationContext
        {
            /// <summary>
            /// Dispose calls CompleteAdding on this queue, which ends Run's loop once the queued
            /// work is done.
            /// </summary>
            internal readonly BlockingCollection<Action> Posted = new BlockingCollection<Action>();

            /// <summary>
            /// Post only queues and never runs inline, so work posted from an HTTP thread waits for
            /// the main thread's turn; that is how a held command blocks requests.
            /// </summary>
            public override void Post(SendOrPostCallback callback, object state) => Posted.Add(() => callback(state));

            internal void Run()
            {
                // Blocks while the queue is empty and returns only after CompleteAdding with
                // nothing left.
                foreach (Action posted in Posted.GetConsumingEnumerable())
                {
                    posted();
                    // Idle comes only after an action leaves the queue empty; with two actions
                    // queued it follows the second only, and while a Command holds the thread no
                    // Idle is raised at all.
                    if (Posted.Count == 0) Application.RaiseIdle();
                }
            }
        }

        /// <summary>Loads the plug-in on the main thread as AutoCAD does and runs its loop.</summary>
        private void Start()
        {
            // SetSynchronizationContext must come before Initialize so the plug-in starts with
            // this loop as its context; the failed-start test shows what happens without it.
            main = new Thread(() =>
            {
                SynchronizationContext.SetSynchronizationContext(loop);
                plugIn.Initialize();
                loop.Run();
                // Reached only after Dispose completes the queue and the loop drains, so Terminate
                // runs on the main thread as it would in AutoCAD.
                plugIn.Terminate();
            });
            main.Start();
            // Polls up to 200 times 50 ms, 10 s in all, and does not fail on timeout; a late start
            // shows up as a missing file in Send.
            for (int tries = 0; !File.Exists(Announcement) && tries < 200; tries++) Thread.Sleep(50);
        }

        /// <summary>A command that holds the main thread until it is set done, 10 s at most.</summary>
        private ManualResetEventSlim Command()
        {
            ManualResetEventSlim done = new ManualResetEventSlim();
            // The posted action blocks the loop thread until done is set or 10000 ms pass; Wait's
            // result is ignored.
            loop.Post(state => done.Wait(10000), null);
            return done;
        }

        private JsonNode Send(string body)
        {
            // Read again on every call, so the announcement must exist, whether from Start or from
            // a failed Initialize.
            JsonNode announced = JsonNode.Parse(File.ReadAllText(Announcement));
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, "http://127.0.0.1:" + (int)announced["port"] + "/"))
            {
                request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + (string)announced["token"]);
                request.Content = new StringContent(body, Encoding.UTF8, "application/json");
                // A synchronous send that blocks the caller until the reply arrives; the
                // Idle-fault test therefore sends from a thread of its own.
                using (HttpResponseMessage response = Http.Send(request))
                {
                    // Parsed whatever the HTTP status, so error envelopes reach Code too.
                    return JsonNode.Parse(response.Content.ReadAsStringAsync().Result);
                }
            }
        }

        /// <summary>
        /// Null when the answer has no error object, through the ?. and the string cast of a null
        /// node.
        /// </summary>
        private static string Code(JsonNode answer) => (string)answer["error"]?["code"];

        /// <summary>
        /// Takes the steps as raw JSON array text; Apply("[]") gives an apply with no steps.
        /// </summary>
        private static string Apply(string steps) => "{\"command\": \"apply\", \"params\": {\"summary\": \"host\", \"steps\": " + steps + "}}";

        public void Dispose()
        {
            // After Start, completing the queue lets the main thread terminate the plug-in itself;
            // otherwise Terminate runs here. Deleting the folder ignores IOException.
            if (main != null)
            {
                loop.Posted.CompleteAdding();
                main.Join();
            }
            else
            {
                plugIn.Terminate();
            }
            try { Directory.Delete(dataHome, true); } catch (IOException) { }
        }

        [Fact]
        public void AFailedStartStillOpensAServerThatAnswersEveryRequestWithTheCause()
        {
            // Loaded on a thread without AutoCAD's synchronization context, the start fails.
            Thread loader = new Thread(plugIn.Initialize);
            loader.Start();
            // Join makes sure Initialize has finished failing before any request is sent.
            loader.Join();

            // Both a read and an apply get the same failure, showing that every command is
            // answered with the start's cause.
            foreach (string body in new[] { "{\"command\": \"status\"}", Apply("[]") })
            {
                JsonNode answer = Send(body);
                Assert.Equal("FAILED", Code(answer));
                Assert.Contains("could not start", (string)answer["error"]["message"]);
                Assert.Contains("synchronization context", (string)answer["error"]["message"]);
            }
            // Even after a failed start, Terminate removes the announcement.
            plugIn.Terminate();
            Assert.False(File.Exists(Announcement));
        }

        [Fact]
        public void ARequestNotTakenInTimeIsBusyAndNeverRuns()
        {
            Start();
            ManualResetEventSlim command = Command();
            Stopwatch waited = Stopwatch.StartNew();
            // A 300 ms timeout while Command holds the main thread, so the bridge can never take
            // this request.
            JsonNode late = Send("{\"command\": \"apply\", \"timeoutMs\": 300, \"params\": {\"summary\": \"late\", \"steps\": [{\"op\": \"createLayer\", \"name\": \"Late\"}]}}");
            // Answered while the command still runs.
            Assert.True(waited.ElapsedMilliseconds < 5000);
            // The thread is released only after the answer arrives.
            command.Set();

            Assert.Equal("BUSY", Code(late));
            // This request runs once the command has ended, so a missing Late layer shows the late
            // apply was dropped, not just deferred.
            JsonNode layers = Send("{\"command\": \"types\", \"params\": {\"categories\": [\"layer\"]}}")["result"]["layers"];
            Assert.DoesNotContain(layers.AsArray(), layer => (string)layer["name"] == "Late");
        }

        [Fact]
        public void AFaultInAnIdleTurnRefusesTheWaitingRequestAndShowsInStatus()
        {
            Start();
            ManualResetEventSlim command = Command();
            JsonNode refused = null;
            Thread client = new Thread(() => refused = Send("{\"command\": \"status\", \"timeoutMs\": 5000}"));
            client.Start();
            // Idle raised off the main thread is a fault of the turn.
            while (!client.Join(100)) Application.RaiseIdle();
            command.Set();

            Assert.Equal("FAILED", Code(refused));
            Assert.Contains("idle time", (string)refused["error"]["message"]);
            JsonNode faults = Send("{\"command\": \"status\"}")["result"]["faults"];
            Assert.True((int)faults["count"] >= 1);
            Assert.Equal("idle", (string)faults["recent"][0]["stage"]);
            Assert.Contains("main thread", (string)faults["recent"][0]["message"]);
        }

        [Fact]
        public void ApplyIsRefusedWhileEditingOrReadOnlyAndLengthsNeedADeclaredUnit()
        {
            Start();
            // One line step with lengths is reused, so each refusal below comes from the
            // document's state alone.
            string line = Apply("[{\"op\": \"createLine\", \"points\": [[0, 0], [1, 0]]}]");
            Autodesk.AutoCAD.ApplicationServices.Document document = Application.DocumentManager.MdiActiveDocument;
            try
            {
                // Each state is reset before the next is set, so only one cause of refusal is
                // active at a time.
                Application.SetSystemVariable("BLOCKEDITOR", (short)1);
                JsonNode answer = Send(line);
                Assert.Equal("NO_DOCUMENT", Code(answer));
                Assert.Contains("block editor", (string)answer["error"]["message"]);
                Application.SetSystemVariable("BLOCKEDITOR", (short)0);

                Application.SetSystemVariable("REFEDITNAME", "Marker");
                answer = Send(line);
                Assert.Equal("NO_DOCUMENT", Code(answer));
                Assert.Contains("REFCLOSE", (string)answer["error"]["message"]);
                Application.SetSystemVariable("REFEDITNAME", "");

                document.IsReadOnly = true;
                answer = Send(line);
                Assert.Equal("READ_ONLY", Code(answer));
                Assert.Contains("read-only", (string)answer["error"]["message"]);
                document.IsReadOnly = false;

                // INSUNITS 0: a step with lengths is refused, one without goes through, and the
                // unit set first in the same set lets the length through.
                document.Database.Insunits = UnitsValue.Undefined;
                // The unit refusal uses the READ_ONLY code too.
                answer = Send(line);
                Assert.Equal("READ_ONLY", Code(answer));
                Assert.Contains("INSUNITS 0", (string)answer["error"]["message"]);
                Assert.True((bool)Send(Apply("[{\"op\": \"createLayer\", \"name\": \"Plain\"}]"))["ok"]);
                // setParameters declares metres first; the line from (0,0) to (2,0) then reports a
                // length of 2.0.
                answer = Send(Apply("[{\"op\": \"setParameters\", \"id\": \"drawing\", \"values\": {\"unit\": \"m\"}},"
                    + " {\"op\": \"createLine\", \"points\": [[0, 0], [2, 0]]}]"));
                Assert.Equal(2.0, (double)answer["result"]["created"].AsArray().Single()["quantities"]["length"]);
            }
            finally
            {
                // Restored even when an assertion throws midway, so no later test starts in the
                // block editor or in a reference edit.
                Application.SetSystemVariable("BLOCKEDITOR", (short)0);
                Application.SetSystemVariable("REFEDITNAME", "");
            }
        }
    }
}
