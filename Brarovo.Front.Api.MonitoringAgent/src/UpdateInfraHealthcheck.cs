/*
 * Polls the local Front process and the SSP and Integration services until they pass twice in a
 * row or a timeout runs out. Wait calls Probe every two seconds and counts consecutive OK results,
 * resetting the count on any failure. Probe checks the Front process first, then passes each
 * required service to CheckServiceEndpoint. Both steps append to shared error and OK lists, which
 * Probe joins into one Result message. URL reachability goes through TryReachReliable, which
 * retries before treating a URL as down.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Brarovo.Front.Api.MonitoringAgent.Core
{
    /// <summary>
    /// Проверка перед <see cref="UpdateState.AwaitingRestart"/> и в <see cref="UpdateState.Verifying"/>: Front + услуги по фактическим endpoint'ам.
    /// </summary>
    internal static class UpdateInfraHealthcheck
    {
        /// <summary>Подтверждающих OK-проверок подряд.</summary>
        internal const int StableOkNeeded = 2;
        /// <summary>Повторов TCP-пробы в одном цикле (защита от разового ложного сбоя).</summary>
        private const int TcpAttemptsPerProbe = 3;

        /// <summary>
        /// Returns as soon as StableOkNeeded consecutive probes succeed; for example, results OK,
        /// fail, OK, OK give streaks 1, 0, 1, 2, so it returns on attempt 4. If the timeout is zero
        /// or negative the loop never runs and the returned message wraps the initial "не
        /// запускался" text.
        /// </summary>
        public static UpdateInfraHealthcheck.Result Wait(
            IEnumerable<UpdateJobEndpoint> endpoints,
            TimeSpan timeout,
            Action<string> log,
            Requirements requirements = null)
        {
            var req = requirements ?? new Requirements();
            var deadline = DateTime.UtcNow + timeout;
            var last = new Result { Ok = false, Message = "infra healthcheck не запускался" };
            var attempt = 0;
            var okStreak = 0;
            // The enumerable is materialized once so every cycle probes the same endpoints; null
            // becomes an empty list.
            var list = endpoints?.ToList() ?? new List<UpdateJobEndpoint>();
            while (DateTime.UtcNow < deadline)
            {
                attempt++;
                last = Probe(list, req);
                if (last.Ok)
                {
                    okStreak++;
                    if (okStreak >= StableOkNeeded)
                    {
                        log?.Invoke($"Infra OK стабильно ×{okStreak} (попытка {attempt}): {last.Message}");
                        return last;
                    }
                    log?.Invoke($"Infra OK {okStreak}/{StableOkNeeded} (попытка {attempt}): {last.Message} — ждём подтверждение");
                }
                else
                {
                    okStreak = 0;
                    log?.Invoke($"Infra wait #{attempt}: {last.Message}");
                }

                // The sleep also follows the last attempt before the deadline, so the total wait
                // can exceed the timeout by up to two seconds plus one probe's duration.
                Thread.Sleep(2000);
            }

            // On timeout the last probe's Result object is reused and marked failed; seconds are
            // truncated, so 90.5 s reads as 90с.
            last.Ok = false;
            last.Message = $"Infra healthcheck не пройден за {(int)timeout.TotalSeconds}с: {last.Message}";
            return last;
        }

        /// <summary>
        /// Performs one pass with no waiting apart from the TCP retries. With null requirements the
        /// defaults apply: Front Host is checked and both services are required.
        /// </summary>
        internal static UpdateInfraHealthcheck.Result Probe(IList<UpdateJobEndpoint> endpoints, Requirements requirements = null)
        {
            var req = requirements ?? new Requirements();
            var errors = new List<string>();
            var okBits = new List<string>();

            var roots = req.DeployRoots;
            // The two Front checks are exclusive: in CashServer mode, Front Host is not checked at
            // all.
            if (req.FrontViaCashServer)
            {
                if (!UpdateFrontHost.IsCashServerRunning())
                    errors.Add("CashServer (Front Agent) не запущен");
                else
                    okBits.Add("Front(CashServer)");
            }
            else if (!LocalEndpointProbe.IsFrontHostRunning())
            {
                errors.Add("Front Host не запущен");
            }
            else
            {
                okBits.Add("Front");
            }

            if (req.RequireSsp)
            {
                CheckServiceEndpoint(
                    endpoints,
                    "SSP",
                    ep => ep?.SspBaseUrl,
                    () => UpdateHostLifecycle.IsPlatformRunning(roots),
                    () => UpdateHostLifecycle.IsPlatformPresent(),
                    errors,
                    okBits);
            }
            else
            {
                okBits.Add("SSP skipped");
            }

            if (req.RequireIntegration)
            {
                CheckServiceEndpoint(
                    endpoints,
                    "Integration",
                    ep => ep?.BraratroIntegrationBaseUrl,
                    () => UpdateHostLifecycle.IsIntegrationRunning(roots),
                    () => UpdateHostLifecycle.IsIntegrationPresent(),
                    errors,
                    okBits);
            }
            else
            {
                okBits.Add("Integration skipped");
            }

            // Any single error fails the whole probe; the message joins at most five errors.
            if (errors.Count > 0)
            {
                return new Result
                {
                    Ok = false,
                    Message = string.Join("; ", errors.Take(5)),
                };
            }

            // Duplicate fragments are dropped, giving for example "Front, SSP, Integration skipped
            // OK".
            return new Result
            {
                Ok = true,
                Message = string.Join(", ", okBits.Distinct()) + " OK",
            };
        }

        /// <summary>
        /// Adds exactly one entry to either errors or okBits on every path, so each service
        /// contributes one fragment.
        /// </summary>
        private static void CheckServiceEndpoint(
            IList<UpdateJobEndpoint> endpoints,
            string label,
            Func<UpdateJobEndpoint, string> urlSelector,
            Func<bool> isRunning,
            Func<bool> isPresent,
            List<string> errors,
            List<string> okBits)
        {
            var urls = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var unique = new List<string>();
            foreach (var ep in endpoints ?? Array.Empty<UpdateJobEndpoint>())
            {
                var url = (urlSelector(ep) ?? string.Empty).Trim();
                if (url.Length == 0)
                    continue;
                if (urls.Add(url))
                    unique.Add(url);
            }

            var serviceRunning = false;
            // An exception from either check is treated as false rather than failing the probe.
            try { serviceRunning = isRunning(); } catch { }

            var servicePresent = false;
            try { servicePresent = isPresent(); } catch { }

            // With no URL, a running process passes, an absent service counts as skipped, and only
            // a present but stopped service is an error.
            if (unique.Count == 0)
            {
                if (serviceRunning)
                {
                    okBits.Add(label + " process");
                    return;
                }

                if (!servicePresent)
                {
                    okBits.Add(label + " skipped");
                    return;
                }

                errors.Add(label + " не запущена (нет URL и служба не Running)");
                return;
            }

            // Нужен хотя бы один доступный URL
            var anyReachable = false;
            string lastBad = null;
            // The loop stops at the first reachable URL; when all fail, lastBad ends up as the
            // final URL and is used only in the error text.
            foreach (var url in unique)
            {
                if (TryReachReliable(url))
                {
                    anyReachable = true;
                    break;
                }

                lastBad = url;
            }

            if (anyReachable)
            {
                // The label alone means both the process and TCP are up; " TCP" means only the URL
                // answered.
                okBits.Add(serviceRunning ? label : label + " TCP");
            }
            else if (serviceRunning)
            {
                errors.Add(label + " Running, но TCP ещё не слушает (" + lastBad + ")");
            }
            else
            {
                errors.Add(label + " down" + (servicePresent ? " (служба есть, не Running)" : "") + "; TCP fail (" + lastBad + ")");
            }
        }

        /// <summary>
        /// TCP-проба с повторами: разовое «не слушает» не сбрасывает проверку сразу.
        /// </summary>
        private static bool TryReachReliable(string url)
        {
            for (int attempt = 0; attempt < TcpAttemptsPerProbe; attempt++)
            {
                // A true result succeeds at once, and null fails at once with no retry. False is
                // retried up to TcpAttemptsPerProbe times, with a 250 ms pause between attempts
                // and none after the last.
                var reached = LocalEndpointProbe.TryReachUrl(url, 2000);
                if (reached == true)
                    return true;
                if (reached == null)
                    return false;
                if (attempt + 1 < TcpAttemptsPerProbe)
                    Thread.Sleep(250);
            }

            return false;
        }

        /// <summary>
        /// Result is mutable so that Wait can rewrite the last probe's outcome on timeout.
        /// </summary>
        public sealed class Result
        {
            public bool Ok { get; set; }
            public string Message { get; set; }
        }

        public sealed class Requirements
        {
            public bool FrontViaCashServer { get; set; }
            /// <summary>
            /// DeployRoots is passed unchanged to the SSP and Integration running checks and may be
            /// null.
            /// </summary>
            public IList<string> DeployRoots { get; set; }
            public bool RequireSsp { get; set; } = true;
            public bool RequireIntegration { get; set; } = true;
        }
    }
}
