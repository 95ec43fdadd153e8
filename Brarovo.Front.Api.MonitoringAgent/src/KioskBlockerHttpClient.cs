/*
 * Talks to the kiosk-blocker endpoints of the SSP public API over HTTP. GetStatus sends a GET to
 * /api/kiosk-blocker/status, and SetManual sends a POST with a JSON body to
 * /api/kiosk-blocker/manual. Both go through HttpJson, which adds the API key and kiosk id
 * headers, and MapStatus turns the response text into a KioskBlockStatusDto. Neither public method
 * throws: empty inputs, transport errors, HTTP error codes and unparseable responses all come back
 * as a failure DTO with a shortened message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Brarovo.Front.Api.MonitoringAgent.Contracts;

namespace Brarovo.Front.Api.MonitoringAgent.Core
{
    /// <summary>
    /// HTTP-клиент к SSP Public API (kiosk-blocker).
    /// </summary>
    internal static class KioskBlockerHttpClient
    {
        private const string ApiKeyHeader = "X-Api-Key";
        /// <summary>
        /// Sent unchanged in the ApiKeyHeader header of every request made by HttpJson.
        /// </summary>
        private const string ApiKey = "<ssp-api-key>";
        private const string KioskIdHeader = "X-Kiosk-Id";

        public static KioskBlockStatusDto GetStatus(string sspBaseUrl, string kioskId, int timeoutMs = 12000)
        {
            // Trailing slashes are removed so that appending the endpoint path never produces a
            // double slash.
            var baseUrl = NormalizeBase(sspBaseUrl);
            var kid = (kioskId ?? string.Empty).Trim();
            if (baseUrl.Length == 0)
                return Fail("SspBaseUrl пуст.");
            if (kid.Length == 0)
                return Fail("kioskId пуст.");

            try
            {
                var raw = HttpJson("GET", baseUrl + "/api/kiosk-blocker/status", kid, null, timeoutMs);
                return MapStatus(raw);
            }
            catch (Exception ex)
            {
                // HttpJson reports HTTP error codes as exceptions, so this catch is where both
                // network and status failures become a failure DTO, with the message cut to 180
                // characters.
                return Fail(Truncate(ex.Message, 180));
            }
        }

        public static KioskBlockStatusDto SetManual(string sspBaseUrl, string kioskId,
            bool blocked, string message, bool clearIncident, int timeoutMs = 15000)
        {
            var baseUrl = NormalizeBase(sspBaseUrl);
            var kid = (kioskId ?? string.Empty).Trim();
            if (baseUrl.Length == 0)
                return Fail("SspBaseUrl пуст.");
            if (kid.Length == 0)
                return Fail("kioskId пуст.");

            // Serialized with the lower-case names blocked, message and clearIncident, and a blank
            // message is sent as null rather than as an empty string.
            var body = JsonConvert.SerializeObject(new
            {
                blocked,
                message = string.IsNullOrWhiteSpace(message) ? null : message.Trim(),
                clearIncident
            });

            try
            {
                var raw = HttpJson("POST", baseUrl + "/api/kiosk-blocker/manual", kid, body, timeoutMs);
                return MapStatus(raw);
            }
            catch (Exception ex)
            {
                return Fail(Truncate(ex.Message, 180));
            }
        }

        private static KioskBlockStatusDto MapStatus(string rawJson)
        {
            try
            {
                // An empty or whitespace body is parsed as an empty object, which yields a
                // successful "not blocked" status with no reasons.
                var o = JObject.Parse(string.IsNullOrWhiteSpace(rawJson) ? "{}" : rawJson);
                var blocked = o.Value<bool?>("blocked") ?? false;
                var reasons = new List<KioskBlockReasonDto>();
                var manual = false;
                var incident = false;

                var checks = o["checks"] as JArray;
                if (checks != null)
                {
                    // A check becomes a reason only when it is enabled (a missing flag counts as
                    // enabled), not ok (a missing flag counts as not ok) and of severity "block"
                    // (the default when absent). Every other check is skipped.
                    foreach (var c in checks)
                    {
                        if (c == null || c.Type == JTokenType.Null)
                            continue;
                        var enabled = c.Value<bool?>("enabled") ?? true;
                        if (!enabled)
                            continue;
                        var ok = c.Value<bool?>("ok") ?? false;
                        var severity = (c.Value<string>("severity") ?? "block").Trim();
                        if (ok || !string.Equals(severity, "block", StringComparison.OrdinalIgnoreCase))
                            continue;

                        var code = (c.Value<string>("code") ?? string.Empty).Trim();
                        // The manual and incident flags come only from the codes of failing block
                        // checks, independently of the top-level blocked value.
                        if (string.Equals(code, "manualBlock", StringComparison.OrdinalIgnoreCase))
                            manual = true;
                        if (string.Equals(code, "incidentBlock", StringComparison.OrdinalIgnoreCase))
                            incident = true;

                        // A check without a title uses its code as the title.
                        reasons.Add(new KioskBlockReasonDto
                        {
                            Code = code,
                            Title = (c.Value<string>("title") ?? code).Trim(),
                            Message = (c.Value<string>("message") ?? string.Empty).Trim()
                        });
                    }
                }

                string summary;
                // When the kiosk is free, or is blocked without any listed reason, the summary is
                // a fixed word; otherwise it describes the first reason. Example: three reasons,
                // the first titled "Printer" with the message "offline", give "Printer: offline
                // (+2)".
                if (!blocked || reasons.Count == 0)
                    summary = blocked ? "Заблокирован" : "Свободен";
                else
                {
                    var first = reasons[0];
                    summary = string.IsNullOrWhiteSpace(first.Message)
                        ? first.Title
                        : first.Title + ": " + first.Message;
                    if (reasons.Count > 1)
                        summary += " (+" + (reasons.Count - 1) + ")";
                }

                return new KioskBlockStatusDto
                {
                    Success = true,
                    Message = "OK",
                    Blocked = blocked,
                    ManualBlocked = manual,
                    IncidentBlocked = incident,
                    Summary = summary,
                    Reasons = reasons.ToArray()
                };
            }
            catch (Exception ex)
            {
                // Reached for JSON that is not an object or that holds values of the wrong type,
                // so the DTO reports a failure instead of a guessed status.
                return Fail("Непонятный ответ SSP: " + Truncate(ex.Message, 120));
            }
        }

        private static string HttpJson(string method, string url, string kioskId, string bodyJson, int timeoutMs)
        {
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = method;
            // Clamps the timeout to 5000–30000 ms and applies the same limit to reads and writes.
            // The default 12000 stays, 2000 becomes 5000 and 60000 becomes 30000.
            req.Timeout = Math.Min(Math.Max(timeoutMs, 5000), 30000);
            req.ReadWriteTimeout = req.Timeout;
            req.Headers[ApiKeyHeader] = ApiKey;
            req.Headers[KioskIdHeader] = kioskId;
            req.Accept = "application/json";

            // Only SetManual passes a body. It is written outside the try below, so a failure
            // while sending reaches the caller's catch without the HTTP status formatting.
            if (bodyJson != null)
            {
                req.ContentType = "application/json; charset=utf-8";
                var bytes = Encoding.UTF8.GetBytes(bodyJson);
                req.ContentLength = bytes.Length;
                using (var reqStream = req.GetRequestStream())
                    reqStream.Write(bytes, 0, bytes.Length);
            }

            try
            {
                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var reader = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    return reader.ReadToEnd() ?? "";
            }
            catch (WebException ex)
            {
                // A WebException that carries an HTTP response is rethrown with its status code
                // and up to 160 characters of the response body, falling back to the exception
                // message if that body cannot be read. A connection-level failure keeps only the
                // exception message.
                int code = 0;
                string body = ex.Message;
                var http = ex.Response as HttpWebResponse;
                if (http != null)
                {
                    code = (int)http.StatusCode;
                    try
                    {
                        using (var rd = new StreamReader(http.GetResponseStream(), Encoding.UTF8))
                            body = rd.ReadToEnd() ?? ex.Message;
                    }
                    catch
                    {
                        body = ex.Message;
                    }
                }
                if (code > 0)
                    throw new InvalidOperationException("SSP HTTP " + code + ": " + Truncate(body, 160));
                throw new InvalidOperationException(Truncate(ex.Message, 160));
            }
        }

        private static string NormalizeBase(string sspBaseUrl)
        {
            return (sspBaseUrl ?? string.Empty).Trim().TrimEnd('/');
        }

        private static KioskBlockStatusDto Fail(string message)
        {
            return KioskBlockStatusDto.Fail(message);
        }

        /// <summary>
        /// Trims first, then cuts to max characters and appends an ellipsis, so a shortened result
        /// is max + 1 characters long; null becomes an empty string.
        /// </summary>
        private static string Truncate(string s, int max)
        {
            s = (s ?? string.Empty).Trim();
            if (s.Length <= max)
                return s;
            return s.Substring(0, max) + "…";
        }
    }
}
