/*
 * Resolves a kiosk from the local registry by monitoring id, then passes block-status reads and
 * manual block changes to KioskBlockerHttpClient using the kiosk's SSP base URL. The JSON
 * overloads deserialize the request and delegate to the typed overloads. Any exception inside
 * them, including one from the HTTP call, is reported as "Некорректный JSON запроса." Resolution
 * problems come back as failed DTOs; only a null registry throws.
 */
using System;
using Brarovo.Front.Api.MonitoringAgent.Contracts;

namespace Brarovo.Front.Api.MonitoringAgent.Core
{
    /// <summary>
    /// Команды block/status на HTTP киоска.
    /// </summary>
    internal static class KioskBlockCommand
    {
        /// <summary>
        /// Uses a 12-second timeout for the status read.
        /// </summary>
        public static KioskBlockStatusDto GetStatus(KioskRegistry registry, string monitoringId, string kioskId)
        {
            if (registry == null)
            {
                throw new ArgumentNullException("registry");
            }

            RegisteredKioskSnapshot kiosk;
            string error;
            if (!TryResolveKiosk(registry, monitoringId, kioskId, out kiosk, out error))
            {
                return KioskBlockStatusDto.Fail(error);
            }

            // A kiosk without endpoints passes a null base URL on to the HTTP client.
            return KioskBlockerHttpClient.GetStatus(
                kiosk.Endpoints != null ? kiosk.Endpoints.SspBaseUrl : null,
                kiosk.KioskId,
                12000);
        }

        /// <summary>
        /// Uses a 15-second timeout for changing the block state.
        /// </summary>
        public static KioskBlockStatusDto SetManual(
            KioskRegistry registry, string monitoringId, string kioskId,
            bool blocked, string message, bool clearIncident)
        {
            if (registry == null)
            {
                throw new ArgumentNullException("registry");
            }

            RegisteredKioskSnapshot kiosk;
            string error;
            if (!TryResolveKiosk(registry, monitoringId, kioskId, out kiosk, out error))
            {
                return KioskBlockStatusDto.Fail(error);
            }

            return KioskBlockerHttpClient.SetManual(
                kiosk.Endpoints != null ? kiosk.Endpoints.SspBaseUrl : null,
                kiosk.KioskId,
                blocked,
                message,
                clearIncident,
                15000);
        }

        public static KioskBlockStatusDto GetStatus(KioskRegistry registry, string requestJson)
        {
            if (registry == null)
            {
                throw new ArgumentNullException("registry");
            }

            try
            {
                // Empty or null JSON yields a default request, which then fails resolution because
                // no monitoringId is given.
                KioskBlockStatusRequest req = AgentJson.Deserialize<KioskBlockStatusRequest>(requestJson ?? string.Empty)
                    ?? new KioskBlockStatusRequest();
                return GetStatus(registry, req.MonitoringId, req.KioskId);
            }
            catch
            {
                return KioskBlockStatusDto.Fail("Некорректный JSON запроса.");
            }
        }

        public static KioskBlockStatusDto SetManual(KioskRegistry registry, string requestJson)
        {
            if (registry == null)
            {
                throw new ArgumentNullException("registry");
            }

            try
            {
                KioskBlockSetRequest req = AgentJson.Deserialize<KioskBlockSetRequest>(requestJson ?? string.Empty)
                    ?? new KioskBlockSetRequest();
                // ClearIncident defaults to true: only an explicit false keeps the incident.
                return SetManual(registry, req.MonitoringId, req.KioskId, req.Blocked, req.Message, req.ClearIncident != false);
            }
            catch
            {
                return KioskBlockStatusDto.Fail("Некорректный JSON запроса.");
            }
        }

        /// <summary>
        /// monitoringId is required and looks up the kiosk. kioskId is optional; when given, it
        /// must equal the registry's kiosk id, ignoring case. For example, monitoringId "m1" with
        /// kioskId "ABC" fails if the registry holds "abd" for m1.
        /// </summary>
        private static bool TryResolveKiosk(
            KioskRegistry registry, string monitoringId, string kioskId,
            out RegisteredKioskSnapshot kiosk, out string error)
        {
            kiosk = null;
            error = null;

            string mid = (monitoringId ?? string.Empty).Trim();
            if (mid.Length == 0)
            {
                error = "Не указан monitoringId.";
                return false;
            }

            kiosk = registry.TryGet(mid);
            if (kiosk == null)
            {
                error = "Киоск не найден в локальном реестре.";
                return false;
            }

            string expectedId = (kioskId ?? string.Empty).Trim();
            if (expectedId.Length > 0
                && !string.Equals(expectedId, kiosk.KioskId ?? string.Empty, StringComparison.OrdinalIgnoreCase))
            {
                error = "kioskId не совпадает с реестром.";
                return false;
            }

            return true;
        }
    }
}
