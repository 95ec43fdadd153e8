/*
 * Asks a kiosk's SSP to offer an APK update. It validates the inputs, builds a JSON body with a
 * fresh request id, POSTs it with an API key header, and converts the reply into a Result.
 * Exceptions do not escape: every failure path returns Result.Fail, and transport error messages
 * are capped at 160 characters. Success requires the response body's "ok" to be true and a status
 * below 400. A body that cannot be parsed counts as success only for a 2xx status.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Brarovo.Front.Api.MonitoringAgent.Core
{
    /// <summary>POST /api/kiosks/{id}/apk-update на SSP киоска.</summary>
    internal static class KioskApkUpdateClient
    {
        private const string ApiKeyHeader = "X-Api-Key";
        private const string ApiKey = "YOUR_SSP_API_KEY";

        /// <summary>
        /// Outcome of one offer. RequestId echoes the SSP's id when the SSP returns one, and
        /// otherwise the locally generated id.
        /// </summary>
        public sealed class Result
        {
            public bool Success { get; set; }

            public string Message { get; set; }

            public string RequestId { get; set; }

            public static Result Fail(string message)
            {
                return new Result { Success = false, Message = message ?? "apk_update_failed" };
            }
        }

        /// <summary>
        /// Convenience overload that sends no version.
        /// </summary>
        public static Result Offer(
            string sspBaseUrl,
            string kioskId,
            string apkUrl,
            string sha256Hex,
            int timeoutMs = 15000)
        {
            return Offer(sspBaseUrl, kioskId, apkUrl, sha256Hex, null, timeoutMs);
        }

        public static Result Offer(
            string sspBaseUrl,
            string kioskId,
            string apkUrl,
            string sha256Hex,
            string version,
            int timeoutMs = 15000)
        {
            // Trailing slashes are removed so the path join below produces a single slash.
            string baseUrl = (sspBaseUrl ?? string.Empty).Trim().TrimEnd('/');
            if (baseUrl.Length == 0)
            {
                return Result.Fail("SspBaseUrl пуст.");
            }

            if (string.IsNullOrWhiteSpace(apkUrl))
            {
                return Result.Fail("apkUrl пуст.");
            }

            string id = (kioskId ?? string.Empty).Trim();
            if (id.Length == 0)
            {
                return Result.Fail("kioskId пуст.");
            }

            // A 32-character hex id without dashes, which also serves as the fallback RequestId.
            string requestId = Guid.NewGuid().ToString("N");
            // The kiosk id is URL-escaped because it is placed inside the path.
            string url = baseUrl + "/api/kiosks/" + Uri.EscapeDataString(id) + "/apk-update";

            // A blank version is sent as null, and a null hash as an empty string.
            string body = JsonConvert.SerializeObject(new
            {
                requestId = requestId,
                apkUrl = apkUrl.Trim(),
                sha256 = sha256Hex ?? string.Empty,
                version = string.IsNullOrWhiteSpace(version) ? null : version.Trim()
            });

            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "POST";
                req.ContentType = "application/json; charset=utf-8";
                // The timeout is clamped to between 5 and 30 seconds: 1000 becomes 5000, 60000
                // becomes 30000, and the default 15000 is unchanged. The same value bounds reads
                // and writes.
                req.Timeout = Math.Min(Math.Max(timeoutMs, 5000), 30000);
                req.ReadWriteTimeout = req.Timeout;
                req.Headers[ApiKeyHeader] = ApiKey;

                byte[] bytes = Encoding.UTF8.GetBytes(body);
                req.ContentLength = bytes.Length;
                using (Stream writer = req.GetRequestStream())
                {
                    writer.Write(bytes, 0, bytes.Length);
                }

                using (HttpWebResponse response = (HttpWebResponse)req.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                {
                    string text = reader.ReadToEnd() ?? string.Empty;
                    return ParseSspBody(text, requestId, (int)response.StatusCode);
                }
            }
            catch (WebException wex)
            {
                // HttpWebRequest raises WebException for error statuses too. When a response is
                // attached, its status and body text are used as the message; if the body can't be
                // read, the exception message is used instead.
                int code = 0;
                string msg = wex.Message;
                HttpWebResponse hr = wex.Response as HttpWebResponse;
                if (hr != null)
                {
                    code = (int)hr.StatusCode;
                    try
                    {
                        using (StreamReader sr = new StreamReader(hr.GetResponseStream(), Encoding.UTF8))
                        {
                            msg = sr.ReadToEnd() ?? wex.Message;
                        }
                    }
                    catch
                    {
                        msg = wex.Message;
                    }
                }

                // Code 0 means no HTTP response was received, so only the exception message is
                // reported.
                if (code > 0)
                {
                    return Result.Fail("SSP HTTP " + code + ": " + Truncate(msg, 160));
                }

                return Result.Fail(Truncate(wex.Message, 160));
            }
            catch (Exception ex)
            {
                return Result.Fail(Truncate(ex.Message, 160));
            }
        }

        /// <summary>
        /// Worked examples: {"ok":true} with status 200 gives success with "signal_sent".
        /// {"ok":false} gives failure with "ssp_failed". An empty body is parsed as "{}" and
        /// therefore fails.
        /// </summary>
        private static Result ParseSspBody(string raw, string requestId, int statusCode)
        {
            try
            {
                JObject o = JObject.Parse(string.IsNullOrWhiteSpace(raw) ? "{}" : raw);
                bool ok = o.Value<bool?>("ok") ?? false;
                string message = o.Value<string>("message") ?? (ok ? "signal_sent" : "ssp_failed");
                string rid = o.Value<string>("requestId") ?? requestId;
                return new Result { Success = ok && statusCode < 400, Message = message, RequestId = rid };
            }
            catch
            {
                // For non-JSON bodies the outcome falls back to the HTTP status alone.
                if (statusCode >= 200 && statusCode < 300)
                {
                    return new Result { Success = true, Message = "signal_sent", RequestId = requestId };
                }

                return Result.Fail("Некорректный ответ SSP apk-update");
            }
        }

        /// <summary>
        /// Null or empty input gives an empty string.
        /// </summary>
        private static string Truncate(string s, int max)
        {
            if (string.IsNullOrEmpty(s))
            {
                return string.Empty;
            }

            return s.Length <= max ? s : s.Substring(0, max);
        }
    }
}
