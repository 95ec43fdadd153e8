/*
 * Sends one command to a kiosk over TCP as a single newline-terminated JSON envelope and turns the
 * one-line JSON reply into a Result. Send builds the envelope, connects with a bounded wait,
 * writes, and reads one line through ReadLine for ParseResponse. An exception during connect or
 * I/O becomes a failed Result instead of propagating. When SendOverride is set, Send returns its
 * result and opens no socket.
 */
using System;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Brarovo.Front.Api.MonitoringAgent.Core
{
    internal static class KioskTcpClient
    {
        /// <summary>
        /// Sent as field "v" of every envelope.
        /// </summary>
        private const int WireVersion = 1;
        /// <summary>
        /// Most bytes ReadLine reads while looking for a line end (256 KiB).
        /// </summary>
        private const int MaxResponseBytes = 256 * 1024;

        /// <summary>Тесты: подмена Send без TCP-сокета.</summary>
        internal static Func<string, int, string, string, object, int, Result> SendOverride;

        public sealed class Result
        {
            public bool Success { get; set; }
            public string Message { get; set; }
            public string DataJson { get; set; }
            public int? LatencyMs { get; set; }

            public static Result Fail(string message)
            {
                return new Result { Success = false, Message = message ?? "tcp_failed" };
            }
        }

        /// <summary>
        /// Fails without connecting when port is outside 1..65535 or module or name is blank; a
        /// blank host means 127.0.0.1.
        /// </summary>
        public static Result Send(string host, int port, string module, string name, object data = null, int timeoutMs = 10000)
        {
            if (SendOverride != null)
            {
                return SendOverride(host, port, module, name, data, timeoutMs);
            }

            host = (host ?? string.Empty).Trim();
            if (host.Length == 0)
            {
                host = "127.0.0.1";
            }

            if (port <= 0 || port > 65535)
            {
                return Result.Fail("tcpPort не задан.");
            }

            if (string.IsNullOrWhiteSpace(module) || string.IsNullOrWhiteSpace(name))
            {
                return Result.Fail("module/name пусты.");
            }

            // A fresh id per call in Guid "N" form, 32 hex digits.
            var id = Guid.NewGuid().ToString("N");
            var envelope = new JObject
            {
                ["v"] = WireVersion,
                ["id"] = id,
                ["kind"] = "command",
                ["module"] = module.Trim(),
                ["name"] = name.Trim()
            };

            if (data != null)
            {
                // A JToken is embedded as is; any other object goes through JToken.FromObject.
                envelope["data"] = data is JToken token ? token : JToken.FromObject(data);
            }

            var json = envelope.ToString(Formatting.None);

            try
            {
                using (var client = new TcpClient())
                {
                    // The connect wait is capped at 5 s, so timeoutMs 10000 waits at most 5000 ms.
                    // Reads then get the full timeoutMs and writes at most 30 s.
                    var connectAr = client.BeginConnect(host, port, null, null);
                    if (!connectAr.AsyncWaitHandle.WaitOne(Math.Min(timeoutMs, 5000)))
                    {
                        return Result.Fail("TCP connect timeout " + host + ":" + port);
                    }

                    client.EndConnect(connectAr);
                    client.ReceiveTimeout = timeoutMs;
                    client.SendTimeout = Math.Min(timeoutMs, 30000);

                    using (var stream = client.GetStream())
                    {
                        // The request is one UTF-8 line ended by CRLF; only the first reply line
                        // is read.
                        var outBytes = Encoding.UTF8.GetBytes(json + "\r\n");
                        stream.Write(outBytes, 0, outBytes.Length);
                        stream.Flush();

                        var response = ReadLine(stream, MaxResponseBytes);
                        if (string.IsNullOrWhiteSpace(response))
                        {
                            return Result.Fail("Пустой TCP-ответ от " + host + ":" + port);
                        }

                        return ParseResponse(response);
                    }
                }
            }
            catch (Exception ex)
            {
                return Result.Fail(ex.Message);
            }
        }

        /// <summary>
        /// A non-blank top-level "error" fails the result. Otherwise a "data" string is kept as its
        /// text and any other non-null token as compact JSON. success, message and latencyMs are
        /// read from an object or a string holding one. Only an explicit success false fails.
        /// Example: {"data":{"success":false,"message":"busy"}} gives Success false, Message
        /// "busy"; {"data":[1]} gives Success true, Message "OK".
        /// </summary>
        internal static Result ParseResponse(string rawJson)
        {
            try
            {
                var root = JObject.Parse(rawJson);
                var err = root.Value<string>("error");
                if (!string.IsNullOrWhiteSpace(err))
                {
                    return Result.Fail(err);
                }

                var dataToken = root["data"];
                string dataJson = null;
                bool? successFromData = null;
                string messageFromData = null;
                int? latencyFromData = null;

                if (dataToken != null && dataToken.Type != JTokenType.Null)
                {
                    dataJson = dataToken.Type == JTokenType.String
                        ? dataToken.Value<string>()
                        : dataToken.ToString(Formatting.None);

                    if (dataToken.Type == JTokenType.Object)
                    {
                        successFromData = dataToken.Value<bool?>("success");
                        messageFromData = dataToken.Value<string>("message");
                        latencyFromData = dataToken.Value<int?>("latencyMs");
                    }
                    else if (dataToken.Type == JTokenType.String && !string.IsNullOrWhiteSpace(dataJson))
                    {
                        // A string that is not a JSON object stays only as DataJson; the parse
                        // error is ignored and the reply counts as success.
                        try
                        {
                            var inner = JObject.Parse(dataJson);
                            successFromData = inner.Value<bool?>("success");
                            messageFromData = inner.Value<string>("message");
                            latencyFromData = inner.Value<int?>("latencyMs");
                        }
                        catch
                        {
                        }
                    }
                }

                if (successFromData == false)
                {
                    return new Result
                    {
                        Success = false,
                        Message = messageFromData ?? "command_failed",
                        DataJson = dataJson,
                        LatencyMs = latencyFromData
                    };
                }

                return new Result
                {
                    Success = true,
                    Message = messageFromData ?? "OK",
                    DataJson = dataJson,
                    LatencyMs = latencyFromData
                };
            }
            catch (Exception ex)
            {
                // Covers a reply that is not a JSON object and values that cannot convert, such as
                // a non-boolean success.
                return Result.Fail("Некорректный TCP JSON: " + ex.Message);
            }
        }

        /// <summary>
        /// Reads 4096-byte chunks and returns the trimmed text before the first CRLF, or before an
        /// LF if there is none; bytes after it are dropped. The limit is checked before each read,
        /// so up to 4095 bytes past maxBytes may arrive. End of stream, an IOException such as a
        /// receive timeout, or the limit returns the gathered text trimmed, or null if empty.
        /// </summary>
        private static string ReadLine(System.IO.Stream stream, int maxBytes)
        {
            var decoder = Encoding.UTF8.GetDecoder();
            var bytes = new byte[4096];
            var chars = new char[8192];
            var sb = new StringBuilder();
            var total = 0;

            while (total < maxBytes)
            {
                int read;
                try
                {
                    read = stream.Read(bytes, 0, bytes.Length);
                }
                catch (System.IO.IOException)
                {
                    break;
                }

                if (read <= 0)
                {
                    break;
                }

                total += read;
                // The decoder carries a partial multi-byte character between chunks, so a UTF-8
                // sequence split across reads decodes intact; 8192 chars always hold the decode of
                // 4096 bytes.
                var chCount = decoder.GetChars(bytes, 0, read, chars, 0, false);
                sb.Append(chars, 0, chCount);

                // The whole buffer is rescanned after each chunk.
                var buffer = sb.ToString();
                var lineEnd = buffer.IndexOf("\r\n", StringComparison.Ordinal);
                if (lineEnd < 0)
                {
                    lineEnd = buffer.IndexOf('\n');
                }

                if (lineEnd >= 0)
                {
                    return buffer.Substring(0, lineEnd).Trim();
                }
            }

            var tail = sb.ToString().Trim();
            return string.IsNullOrEmpty(tail) ? null : tail;
        }
    }
}
