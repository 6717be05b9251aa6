using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;

namespace AlmeNex.AutoCad.Tests
{
    /// <summary>
    /// The stand-in AutoCAD (stubs/AutoCad/acad) started as a process of its own, as the README
    /// starts it, with its announcements in a fresh XDG_DATA_HOME; requests go through the bridge.
    /// </summary>
    public sealed class StandIn : IDisposable
    {
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };

        private readonly Process process;

        private StandIn(Process process, string dataHome, string folder)
        {
            this.process = process;
            DataHome = dataHome;
            Folder = folder;
        }

        /// <summary>The folder given as XDG_DATA_HOME.</summary>
        public string DataHome { get; }

        /// <summary>Where the announcements appear: $XDG_DATA_HOME/AlmeNex/bridge.</summary>
        public string Folder { get; }

        public int Pid => process.Id;
        public string Announcement => Path.Combine(Folder, "autocad-" + Pid + ".json");
        public int Port { get; private set; }
        public string Token { get; private set; }
        public bool Exited => process.HasExited;

        /// <summary>Starts acad; before, <paramref name="prepare"/> may put files into the announcement folder.</summary>
        public static StandIn Start(Action<string> prepare = null)
        {
            string dataHome = Path.Combine(Path.GetTempPath(), "almenex-acad-" + Guid.NewGuid().ToString("N"));
            string folder = Path.Combine(dataHome, "AlmeNex", "bridge");
            Directory.CreateDirectory(folder);
            prepare?.Invoke(folder);

            ProcessStartInfo start = new ProcessStartInfo(Program())
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            start.Environment["XDG_DATA_HOME"] = dataHome;
            Process process = Process.Start(start);
            process.OutputDataReceived += (s, e) => { };
            process.ErrorDataReceived += (s, e) => { };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            StandIn acad = new StandIn(process, dataHome, folder);
            acad.Await();
            return acad;
        }

        private static string Program()
        {
            string root = AppContext.BaseDirectory;
            while (root != null && !Directory.Exists(Path.Combine(root, "stubs", "AutoCad", "acad"))) root = Path.GetDirectoryName(root);
            if (root == null) throw new InvalidOperationException("stubs/AutoCad/acad not found above " + AppContext.BaseDirectory);
            string bin = Path.Combine(root, "stubs", "AutoCad", "acad", "bin");
            // The newest build of any configuration.
            return Directory.GetFiles(bin, "acad", SearchOption.AllDirectories)
                .OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault()
                ?? throw new InvalidOperationException("acad is not built under " + bin);
        }

        private void Await()
        {
            Stopwatch waited = Stopwatch.StartNew();
            while (waited.Elapsed < TimeSpan.FromSeconds(30))
            {
                if (process.HasExited) throw new InvalidOperationException("acad ended at start with " + process.ExitCode);
                try
                {
                    JsonNode content = JsonNode.Parse(File.ReadAllText(Announcement));
                    Port = (int)content["port"];
                    Token = (string)content["token"];
                    return;
                }
                catch (Exception problem) when (problem is IOException || problem is JsonException || problem is UnauthorizedAccessException)
                {
                    Thread.Sleep(100);
                }
            }
            throw new TimeoutException("no announcement " + Announcement);
        }

        /// <summary>POSTs a body with a token; answers the HTTP status and the body.</summary>
        public (int Status, string Body) Post(string body, string token)
        {
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, "http://127.0.0.1:" + Port + "/"))
            {
                if (token != null) request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);
                request.Content = new StringContent(body, Encoding.UTF8, "application/json");
                using (HttpResponseMessage response = Http.Send(request))
                {
                    return ((int)response.StatusCode, response.Content.ReadAsStringAsync().Result);
                }
            }
        }

        /// <summary>Sends one command with its params (an anonymous object, a JsonNode or null); answers the envelope.</summary>
        public JsonNode Send(string command, object parameters = null)
        {
            JsonObject body = new JsonObject { ["command"] = command };
            if (parameters != null) body["params"] = parameters as JsonNode ?? JsonSerializer.SerializeToNode(parameters);
            (int status, string text) = Post(body.ToJsonString(), Token);
            if (status != 200) throw new InvalidOperationException("HTTP " + status + ": " + text);
            return JsonNode.Parse(text);
        }

        /// <summary>Sends and answers the result, failing when the answer is an error.</summary>
        public JsonNode Result(string command, object parameters = null)
        {
            JsonNode answer = Send(command, parameters);
            if (!(bool)answer["ok"]) throw new InvalidOperationException(command + " failed: " + answer.ToJsonString());
            return answer["result"];
        }

        /// <summary>Sends and answers the error code, failing when the answer is not an error.</summary>
        public string Error(string command, object parameters = null)
        {
            JsonNode answer = Send(command, parameters);
            if ((bool)answer["ok"]) throw new InvalidOperationException(command + " did not fail: " + answer.ToJsonString());
            return (string)answer["error"]["code"];
        }

        /// <summary>Ends standard input, as a terminal's Ctrl+D does; answers whether acad ended in time.</summary>
        public bool Stop(int milliseconds = 20000)
        {
            if (!process.HasExited)
            {
                try { process.StandardInput.Close(); } catch (IOException) { }
            }
            return process.WaitForExit(milliseconds);
        }

        public void Dispose()
        {
            if (!Stop()) process.Kill(true);
            process.Dispose();
            try { Directory.Delete(DataHome, true); } catch (IOException) { }
        }
    }
}
