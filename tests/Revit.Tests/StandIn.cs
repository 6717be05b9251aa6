using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using Autodesk.Revit.UI;
using RevitStandIn;

// One stand-in Revit at a time: each writes the same process's announcement.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace AlmeNex.Revit.Tests
{
    /// <summary>
    /// The add-in started in the stand-in Revit as its start does, on an API thread of its own, with
    /// announcements in a temporary folder; requests go through the bridge server over HTTP.
    /// </summary>
    public class StandIn : IDisposable
    {
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        private readonly Host host = new Host();
        private readonly Thread thread;

        public StandIn()
        {
            Folder = Path.Combine(Path.GetTempPath(), "almenex-revit-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Folder);
            thread = new Thread(host.Run) { IsBackground = true, Name = "Revit API" };
            thread.Start();
            if (!host.WaitStarted(TimeSpan.FromSeconds(30))) throw new TimeoutException("the stand-in Revit did not start");
            Announcement = Path.Combine(Folder, "AlmeNex", "bridge", "revit-" + Environment.ProcessId + ".json");
            var note = JsonNode.Parse(File.ReadAllText(Announcement));
            Port = (int)note["port"];
            Token = (string)note["token"];
        }

        public string Folder { get; }
        public string Announcement { get; }
        public int Port { get; }
        public string Token { get; }

        /// <summary>Sends one command with its params (any object System.Text.Json writes) and parses the answer.</summary>
        public JsonNode Send(string command, object parameters = null)
        {
            var body = new JsonObject { ["command"] = command };
            if (parameters != null) body["params"] = JsonSerializer.SerializeToNode(parameters);
            return Post(body.ToJsonString(), Token);
        }

        /// <summary>Posts a raw body with the given token and parses the answer.</summary>
        public JsonNode Post(string body, string token)
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, "http://127.0.0.1:" + Port + "/")
            {
                Content = new StringContent(body, Encoding.UTF8, "application/json"),
            };
            if (token != null) request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);
            using var response = Http.Send(request);
            return JsonNode.Parse(response.Content.ReadAsStringAsync().Result);
        }

        /// <summary>The result of a command that must succeed.</summary>
        public JsonNode Result(string command, object parameters = null)
        {
            var answer = Send(command, parameters);
            if (!(bool)answer["ok"]) throw new InvalidOperationException(command + " failed: " + answer.ToJsonString());
            return answer["result"];
        }

        /// <summary>Runs work on the stand-in's API thread, as Revit runs an add-in's code.</summary>
        public T Invoke<T>(Func<UIApplication, T> work) => host.Invoke(work);

        public void Dispose()
        {
            host.Stop();
            thread.Join(TimeSpan.FromSeconds(30));
            GC.SuppressFinalize(this);
        }
    }
}
