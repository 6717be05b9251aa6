/*
 * Serves one JSON request per TCP connection on a loopback port that the system assigns. Start
 * binds the listener and runs Accept on a background thread. Accept takes a permit from the
 * connections semaphore before each accept and gives every client its own thread running Serve,
 * which always returns that permit. Handle reads the head under a deadline and checks method,
 * path, token, length and size in that order. It then reads the body, calls the dispatch and
 * writes the result through Answer. Port is valid only after Start, and Stop ends the accept loop
 * but leaves connections already being served running.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace AlmeNex.Bridge
{
    /// <summary>
    /// The bridge's HTTP server on 127.0.0.1: one POST / a connection, checked against the token
    /// before anything is read past the head, parsed into a request and handed to the dispatch.
    /// </summary>
    public sealed class BridgeServer
    {
        /// <summary>
        /// Kept as UTF-8 bytes so that Handle can compare it with the UTF-8 bytes of the Bearer
        /// value.
        /// </summary>
        private readonly byte[] token;
        private readonly Func<BridgeRequest, JsonObject> dispatch;
        private readonly ServerOptions options;
        /// <summary>
        /// One permit per connection being served. Accept takes a permit before each accept, and
        /// Serve returns it when the connection ends; Accept returns it itself if accepting fails.
        /// </summary>
        private readonly SemaphoreSlim connections;
        private TcpListener listener;
        /// <summary>
        /// Written by Stop on the caller's thread and read by the accept thread, hence volatile.
        /// </summary>
        private volatile bool running;

        public BridgeServer(string token, Func<BridgeRequest, JsonObject> dispatch, ServerOptions options)
        {
            // A null token throws here, because Encoding.GetBytes does not take null.
            this.token = Encoding.UTF8.GetBytes(token);
            this.dispatch = dispatch;
            this.options = options ?? new ServerOptions();
            // Both counts are equal, so every permit starts free.
            connections = new SemaphoreSlim(this.options.MaxConnections, this.options.MaxConnections);
        }

        /// <summary>The port the system picked, once started.</summary>
        public int Port { get; private set; }

        public void Start()
        {
            // Port 0 lets the system choose a free port, and binding to loopback keeps other
            // machines from connecting.
            listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            running = true;
            // A background thread, so a running server does not keep the process alive.
            new Thread(Accept) { IsBackground = true, Name = "AlmeNex bridge" }.Start();
        }

        public void Stop()
        {
            // Stopping the listener makes a blocked or later AcceptTcpClient throw, and Accept
            // then returns.
            running = false;
            listener?.Stop();
        }

        private void Accept()
        {
            while (running)
            {
                // Past the connection limit, new connections wait in the listener's backlog.
                connections.Wait();
                TcpClient client;
                try
                {
                    // If this throws, for example after Stop, the permit just taken is returned
                    // and the accept loop ends whatever running says.
                    client = listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    connections.Release();
                    return;
                }
                // The permit now belongs to this connection and is returned in Serve's finally.
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        private void Serve(TcpClient client)
        {
            try
            {
                using (client)
                using (NetworkStream stream = client.GetStream())
                {
                    // Writes are bounded here; reads get their timeout per call in Read.
                    client.SendTimeout = options.WriteTimeoutMs;
                    Handle(client, stream);
                }
            }
            catch (Exception)
            {
                // A connection that breaks, stalls or overruns a limit is dropped; nothing ran.
            }
            finally
            {
                // Runs exactly once for each accepted client, matching the Wait in Accept.
                connections.Release();
            }
        }

        private void Handle(TcpClient client, NetworkStream stream)
        {
            // An absolute deadline for the whole head. For example, with ReadDeadlineMs 5000 the
            // blank line must arrive within five seconds from here, however the reads are spread.
            long deadline = Environment.TickCount64 + options.ReadDeadlineMs;
            var head = new MemoryStream();
            var buffer = new byte[4096];
            int end;
            // The head is read until its blank line, within the size limit and the deadline.
            while ((end = HeadEnd(head)) < 0)
            {
                // The size is checked before each read, so the buffer can grow by at most one
                // 4096-byte read past the limit before the request is refused.
                if (head.Length > options.MaxHeaderBytes)
                {
                    Answer(stream, 431, Envelope.Error("INVALID_PARAMS", "the request head is too large"));
                    return;
                }
                int read = Read(client, stream, buffer, buffer.Length, deadline);
                // A read of 0 means the client closed its side; the connection is dropped without
                // an answer.
                if (read == 0)
                {
                    return;
                }
                head.Write(buffer, 0, read);
            }
            // The blank line can arrive inside the read that went past the limit. For example,
            // with a limit of 8192 and a head ending at 9000, the head is still refused.
            if (end > options.MaxHeaderBytes)
            {
                Answer(stream, 431, Envelope.Error("INVALID_PARAMS", "the request head is too large"));
                return;
            }
            byte[] raw = head.ToArray();
            // end excludes the blank line, so the text is only the request line and header lines.
            // ASCII decoding turns any non-ASCII byte into '?'.
            string[] lines = Encoding.ASCII.GetString(raw, 0, end).Split(new[] { "\r\n" }, StringSplitOptions.None);
            // The line is split on single spaces, so "POST / HTTP/1.1" gives three parts. A
            // doubled space gives more parts and a 405. The version part is never checked.
            string[] request = lines[0].Split(' ');
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int index = 1; index < lines.Length; index++)
            {
                int colon = lines[index].IndexOf(':');
                if (colon > 0)
                {
                    // Lines without a colon, or starting with one, are skipped. Header names match
                    // case-insensitively, and a repeated header keeps its last value.
                    headers[lines[index].Substring(0, colon).Trim()] = lines[index].Substring(colon + 1).Trim();
                }
            }

            // Method and path are checked before the token, so these two refusals are given even
            // without a valid token.
            if (request.Length != 3 || request[0] != "POST")
            {
                Answer(stream, 405, Envelope.Error("INVALID_PARAMS", "only POST / is served"));
                return;
            }
            // The path must be exactly "/"; "/?x" or "/a" gets 404.
            if (request[1] != "/")
            {
                Answer(stream, 404, Envelope.Error("NOT_FOUND", "only POST / is served"));
                return;
            }
            string authorization;
            headers.TryGetValue("Authorization", out authorization);
            // Only the trimmed text after the exact, case-sensitive "Bearer " prefix is compared.
            // Without that prefix, an empty value is compared instead.
            byte[] given = Encoding.UTF8.GetBytes(authorization != null && authorization.StartsWith("Bearer ", StringComparison.Ordinal)
                ? authorization.Substring(7).Trim()
                : "");
            if (!Secrets.FixedTimeEquals(given, token))
            {
                Answer(stream, 401, Envelope.Error("UNAUTHORIZED", "missing or wrong token"));
                return;
            }
            string lengthText;
            long length;
            // NumberStyles.None accepts digits only. " 10", "-1", "+5", "1e3" and values beyond
            // long all get 411.
            if (!headers.TryGetValue("Content-Length", out lengthText)
                || !long.TryParse(lengthText, NumberStyles.None, CultureInfo.InvariantCulture, out length))
            {
                Answer(stream, 411, Envelope.Error("INVALID_PARAMS", "Content-Length is required"));
                return;
            }
            if (length > options.MaxBodyBytes)
            {
                Answer(stream, 413, Envelope.Error("INVALID_PARAMS", "the body is larger than " + options.MaxBodyBytes.ToString(CultureInfo.InvariantCulture) + " bytes"));
                return;
            }
            string expect;
            // The interim 100 Continue is sent only after the token and size checks pass, so a
            // refused client is never told to go on.
            if (headers.TryGetValue("Expect", out expect) && expect.Equals("100-continue", StringComparison.OrdinalIgnoreCase))
            {
                byte[] proceed = Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n");
                stream.Write(proceed, 0, proceed.Length);
            }

            // What came in after the head already belongs to the body.
            var body = new byte[length];
            // These are the bytes that arrived after the blank line, capped at the declared
            // length. For example, with raw at 600 bytes and end at 180, 416 body bytes are
            // already here; for a length of 1000, another 584 are read.
            int have = (int)Math.Min(length, raw.Length - end - 4);
            Array.Copy(raw, end + 4, body, 0, have);
            while (have < length)
            {
                // With long.MaxValue as the deadline, each body read is bounded only by the idle
                // time, not by a total deadline.
                int read = Read(client, stream, body, (int)length - have, long.MaxValue, have);
                if (read == 0)
                {
                    // The client closed before sending the whole body, so nothing is dispatched
                    // and no answer is written.
                    return;
                }
                have += read;
            }

            JsonObject answer;
            try
            {
                answer = dispatch(BridgeRequest.Parse(body));
            }
            catch (BridgeException error)
            {
                // A BridgeException keeps its own code through Envelope.Error. Any other failure
                // becomes FAILED with the exception's message.
                answer = Envelope.Error(error);
            }
            catch (Exception error)
            {
                answer = Envelope.Error("FAILED", error.Message);
            }
            // Once a request reaches the dispatch, the status is always 200; errors travel inside
            // the envelope.
            Answer(stream, 200, answer);
        }

        /// <summary>One read, given up after the idle time or at the deadline, whichever is first.</summary>
        private int Read(TcpClient client, NetworkStream stream, byte[] buffer, int count, long deadline, int offset = 0)
        {
            // When the deadline has passed, the IOException reaches Serve's catch and the
            // connection is dropped without an answer.
            long left = deadline - Environment.TickCount64;
            if (left <= 0)
            {
                throw new IOException("the read deadline passed");
            }
            // The timeout is the idle time or what is left of the deadline, whichever is smaller.
            // For example, idle 2000 with 300 left gives 300. At least 1 is used because 0 would
            // mean no timeout. A read that times out throws IOException.
            client.ReceiveTimeout = (int)Math.Max(1, Math.Min(options.ReadIdleMs, left));
            return stream.Read(buffer, offset, count);
        }

        /// <summary>Where the blank line that ends the head begins, or -1 while it has not come.</summary>
        private static int HeadEnd(MemoryStream head)
        {
            // GetBuffer can be longer than the data written, so the scan stops at head.Length. The
            // whole buffer is rescanned after every read.
            byte[] bytes = head.GetBuffer();
            for (int index = 0; index + 3 < head.Length; index++)
            {
                // For "POST / HTTP/1.1\r\n\r\n", the match is at 15. The head is bytes 0 to 14,
                // and the body starts at end + 4.
                if (bytes[index] == '\r' && bytes[index + 1] == '\n' && bytes[index + 2] == '\r' && bytes[index + 3] == '\n')
                {
                    return index;
                }
            }
            return -1;
        }

        private void Answer(NetworkStream stream, int status, JsonObject envelope)
        {
            // Content-Length below counts these encoded bytes, not characters.
            byte[] body = new UTF8Encoding(false).GetBytes(JsonWriter.Write(envelope));
            string head = "HTTP/1.1 " + status.ToString(CultureInfo.InvariantCulture) + " " + Reason(status) + "\r\n"
                + "Content-Type: application/json\r\n"
                + "Content-Length: " + body.Length.ToString(CultureInfo.InvariantCulture) + "\r\n"
                + "Connection: close\r\n\r\n";
            byte[] bytes = Encoding.ASCII.GetBytes(head);
            stream.Write(bytes, 0, bytes.Length);
            stream.Write(body, 0, body.Length);
            stream.Flush();
            // A refusal may come before the client has sent its body. What it still sends is read
            // and dropped, for at most the idle time, so that closing with unread bytes does not
            // reset the connection before the client has read the answer.
            if (status != 200)
            {
                // Shutting down the send side marks the answer as complete before the remaining
                // input is drained. A 200 answer skips this because its body was read in full.
                stream.Socket.Shutdown(SocketShutdown.Send);
                long until = Environment.TickCount64 + options.ReadIdleMs;
                var rest = new byte[65536];
                do
                {
                    // The timeout is recomputed each pass from the fixed end time, with at least 1
                    // ms. When the window closes, the read throws and Serve drops the connection;
                    // a read of 0 ends the loop early.
                    stream.Socket.ReceiveTimeout = (int)Math.Max(1, until - Environment.TickCount64);
                }
                while (stream.Read(rest, 0, rest.Length) > 0);
            }
        }

        /// <summary>
        /// Covers only the statuses Handle sends. 431, and any status not listed, falls to the
        /// default text.
        /// </summary>
        private static string Reason(int status)
        {
            switch (status)
            {
                case 200: return "OK";
                case 401: return "Unauthorized";
                case 404: return "Not Found";
                case 405: return "Method Not Allowed";
                case 411: return "Length Required";
                case 413: return "Payload Too Large";
                default: return "Request Header Fields Too Large";
            }
        }
    }
}
