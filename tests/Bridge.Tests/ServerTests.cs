/*
 * Runs BridgeServer on a real port in front of a RequestQueue whose raise callback only signals a
 * host thread. That thread drains the queue with a handler that counts runs and echoes the command
 * and params. The runs count shows whether a request ever reached the host. Stopping the host
 * thread first leaves requests queued until their timeout. Dispose stops the loop, closes the
 * queue and the server, then joins the host thread.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using AlmeNex.Bridge;
using Xunit;

namespace AlmeNex.Bridge.Tests
{
    /// <summary>The server with a real queue drained by a thread of its own, the way a host drains it.</summary>
    public sealed class ServerTests : IDisposable
    {
        private const string Token = "secret-token";
        /// <summary>
        /// An AutoResetEvent, so each Set wakes one drain and then resets.
        /// </summary>
        private readonly AutoResetEvent turn = new AutoResetEvent(false);
        private readonly RequestQueue queue;
        private readonly BridgeServer server;
        private readonly Thread host;
        private volatile bool stopping;
        private int runs;

        public ServerTests()
        {
            // The callback answers Accepted at once, and the request itself runs later on the host
            // thread.
            queue = new RequestQueue(() => { turn.Set(); return RaiseOutcome.Accepted; });
            host = new Thread(() =>
            {
                while (!stopping)
                {
                    // The 100 ms wait lets the loop recheck stopping even when no request arrives.
                    if (turn.WaitOne(100))
                    {
                        queue.Drain((command, parameters) =>
                        {
                            // Interlocked, because the test thread reads runs while the host
                            // thread increments it.
                            Interlocked.Increment(ref runs);
                            return Envelope.Ok(new JsonObject().Set("command", command).Set("params", parameters));
                        });
                    }
                }
            });
            host.Start();
            // MaxBodyBytes of 1000 is far below the oversized body in
            // BadBodiesAnswerTheirCodesWithoutRunning.
            server = new BridgeServer(Token, request => queue.Submit(request.Command, request.Params, request.TimeoutMs), new ServerOptions { MaxBodyBytes = 1000 });
            server.Start();
        }

        public void Dispose()
        {
            stopping = true;
            queue.Close();
            server.Stop();
            host.Join();
        }

        private (HttpStatusCode, JsonObject) Send(string body, string token = Token)
        {
            using (var client = new HttpClient())
            {
                var request = new HttpRequestMessage(HttpMethod.Post, "http://127.0.0.1:" + server.Port + "/")
                {
                    Content = new StringContent(body, Encoding.UTF8, "application/json"),
                };
                if (token != null)
                {
                    request.Headers.Add("Authorization", "Bearer " + token);
                }
                HttpResponseMessage response = client.Send(request);
                // Every answer must be JSON, including 401 and 413.
                Assert.Equal("application/json", response.Content.Headers.ContentType.MediaType);
                string text = response.Content.ReadAsStringAsync().Result;
                return (response.StatusCode, (JsonObject)JsonReader.Parse(text));
            }
        }

        private static string Code(JsonObject envelope)
        {
            // Compares the boxed bool from the parsed envelope.
            Assert.Equal(false, envelope["ok"]);
            return (string)((JsonObject)envelope["error"])["code"];
        }

        [Fact]
        public void RequestWithTheTokenRunsOnTheHostThreadAndAnswersItsEnvelope()
        {
            var (status, envelope) = Send("{\"command\": \"status\", \"params\": {\"a\": [1, 2.5, \"x\"]}}");
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Equal(true, envelope["ok"]);
            var result = (JsonObject)envelope["result"];
            Assert.Equal("status", result["command"]);
            // After the round trip, 1 stays an integer and 2.5 keeps its fraction.
            Assert.Equal("{\"a\":[1,2.5,\"x\"]}", JsonWriter.Write(result["params"]));
            Assert.Equal(1, runs);
        }

        [Fact]
        public void WrongOrMissingTokenIsRefusedWith401AndRunsNothing()
        {
            Assert.Equal(HttpStatusCode.Unauthorized, Send("{\"command\": \"status\"}", "other").Item1);
            Assert.Equal(HttpStatusCode.Unauthorized, Send("{\"command\": \"status\"}", null).Item1);
            // The token check comes before the queue, so neither refusal reaches the host.
            Assert.Equal(0, runs);
        }

        [Fact]
        public void BadBodiesAnswerTheirCodesWithoutRunning()
        {
            // Text that is not JSON, a top-level array, non-object params and an unknown command
            // are each refused before the queue.
            Assert.Equal("INVALID_PARAMS", Code(Send("not json").Item2));
            Assert.Equal("INVALID_PARAMS", Code(Send("[1]").Item2));
            Assert.Equal("INVALID_PARAMS", Code(Send("{\"command\": \"status\", \"params\": 3}").Item2));
            Assert.Equal("UNKNOWN_COMMAND", Code(Send("{\"command\": \"explode\"}").Item2));
            // Far more than the sockets hold, so the answer comes while the client is still sending.
            var (status, envelope) = Send("{\"command\": \"status\", \"params\": {\"text\": \"" + new string('x', 16 << 20) + "\"}}");
            Assert.Equal(HttpStatusCode.RequestEntityTooLarge, status);
            Assert.Equal(0, runs);
        }

        [Fact]
        public void RequestTheHostDoesNotTakeInTimeIsBusy()
        {
            // With the host thread stopped nothing drains the queue, so after 300 ms the request
            // is answered BUSY.
            stopping = true;
            host.Join();
            Assert.Equal("BUSY", Code(Send("{\"command\": \"status\", \"timeoutMs\": 300}").Item2));
            Assert.Equal(0, runs);
        }
    }
}
