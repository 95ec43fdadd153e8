/*
 * Decides whether the kiosk's services came back after an update or rollback. WaitHealthy builds
 * infrastructure probe requirements from the components in the deploy roots and from the job's
 * endpoints. It then probes every 2 seconds until enough consecutive successes or the timeout.
 * ProbeOnce is a single check that only looks at LocalEndpointProbe.IsFrontHostRunning.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Brarovo.Front.Api.MonitoringAgent.Core
{
    internal static class UpdateHealthcheck
    {
        /// <summary>
        /// Outcome of a check: Message is the summary written to logs, Details holds per-check
        /// lines.
        /// </summary>
        public sealed class Result
        {
            public bool Ok { get; set; }
            public string Message { get; set; }
            public List<string> Details { get; set; } = new List<string>();
        }

        /// <summary>
        /// Ждём, пока проверка служб дважды подряд пройдёт успешно,
        /// прежде чем пометить updated/rollback.
        /// </summary>
        public static Result WaitHealthy(
            KioskRegistry registry,
            TimeSpan timeout,
            Action<string> log,
            DateTimeOffset? requireRegisteredAfter = null,
            IList<UpdateJobEndpoint> endpoints = null,
            IList<string> deployRoots = null,
            bool frontViaCashServer = false)
        {
            // SSP or integration checks are required when any deploy root has that component or
            // any endpoint has a non-blank base URL for it; null endpoints are skipped. The deploy
            // roots are copied into a fresh list, which is empty when none are given.
            var req = new UpdateInfraHealthcheck.Requirements
            {
                RequireSsp = KioskInstallProfile.AnyRootHasComponent(deployRoots, "ssp")
                             || (endpoints != null && endpoints.Any(e => !string.IsNullOrWhiteSpace(e?.SspBaseUrl))),
                RequireIntegration = KioskInstallProfile.AnyRootHasComponent(deployRoots, "integration")
                                     || (endpoints != null && endpoints.Any(e => !string.IsNullOrWhiteSpace(e?.BraratroIntegrationBaseUrl))),
                FrontViaCashServer = frontViaCashServer,
                DeployRoots = deployRoots != null ? new List<string>(deployRoots) : new List<string>(),
            };

            var until = DateTime.UtcNow + timeout;
            var last = new Result { Ok = false, Message = "services healthcheck не запускался" };
            var attempt = 0;
            var consecutiveOk = 0;
            while (DateTime.UtcNow < until)
            {
                attempt++;
                var infra = UpdateInfraHealthcheck.Probe(endpoints, req);
                last = new Result
                {
                    Ok = infra.Ok,
                    Message = infra.Message,
                    Details = new List<string> { infra.Message },
                };

                // Any failure resets the streak. For example, if StableOkNeeded is 2, the sequence
                // ok, fail, ok, ok succeeds only on the fourth probe, after about 6 seconds of
                // sleeps.
                if (last.Ok)
                {
                    consecutiveOk++;
                    if (consecutiveOk >= UpdateInfraHealthcheck.StableOkNeeded)
                    {
                        log?.Invoke($"Services OK стабильно ×{consecutiveOk} (попытка {attempt}): {last.Message}");
                        return last;
                    }
                    log?.Invoke($"Services OK {consecutiveOk}/{UpdateInfraHealthcheck.StableOkNeeded} (попытка {attempt}): {last.Message}");
                }
                else
                {
                    consecutiveOk = 0;
                    log?.Invoke($"Services wait #{attempt}: {last.Message}");
                }

                Thread.Sleep(2000);
            }

            // Ok is forced false even if the last probe passed but the streak was too short. The
            // last message is kept with a timeout prefix so the caller sees the final state.
            last.Ok = false;
            last.Message = "Services health не пройден за " + (int)timeout.TotalSeconds + "с: " + last.Message;
            return last;
        }

        internal static Result ProbeOnce(
            KioskRegistry registry,
            DateTimeOffset? requireRegisteredAfter = null)
        {
            var details = new List<string>();
            var errors = new List<string>();

            // Only the front host is checked. When it is down, Details stays empty and Message
            // holds the errors joined by "; ".
            if (!LocalEndpointProbe.IsFrontHostRunning())
                errors.Add("Front Host не запущен");
            else
                details.Add("Front Host OK");

            if (errors.Count > 0)
            {
                return new Result
                {
                    Ok = false,
                    Message = string.Join("; ", errors),
                    Details = details,
                };
            }

            return new Result { Ok = true, Message = "Front OK", Details = details };
        }
    }
}
