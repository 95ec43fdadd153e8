/*
 * Turns an exception into short text for someone working the panel. Format collects the messages
 * of the exception and every inner exception, and Map tests them against known fragments in a
 * fixed order and returns a prepared explanation. Only when nothing matches does it show something
 * else. That is either the raw text itself, when it starts with a Cyrillic letter and names no
 * internal operation, or a shortened copy after a generic message.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Brarovo.Front.Api.MonitoringAgent.Ui
{
    internal static class PanelUserMessages
    {
        /// <summary>
        /// A blank action is ignored; otherwise it goes above the text with an empty line between,
        /// so action "Reboot" gives "Reboot", an empty line, then the explanation. A null error
        /// yields the unknown-error text.
        /// </summary>
        public static string Format(Exception error, string action = null)
        {
            string raw = CollectMessages(error);
            string friendly = Map(raw);
            if (!string.IsNullOrWhiteSpace(action))
                return action.Trim() + "\n\n" + friendly;
            return friendly;
        }

        private static string CollectMessages(Exception error)
        {
            if (error == null)
                return string.Empty;
            var parts = new List<string>();
            // Joining all levels with " | " lets matching see inner causes: an outer "Call failed"
            // wrapping an inner "timed out" becomes "Call failed | timed out" and hits the timeout
            // branch.
            for (Exception cur = error; cur != null; cur = cur.InnerException)
            {
                if (!string.IsNullOrWhiteSpace(cur.Message))
                    parts.Add(cur.Message.Trim());
            }
            return string.Join(" | ", parts);
        }

        private static string Map(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return "Неизвестная ошибка. Попробуйте ещё раз или обновите список.";

            // Branches are checked top to bottom and the first match wins, so a registration error
            // naming both DeviceStatus and ListKiosks gets the diagnostics text.
            if (Contains(raw, "isn't registered") || Contains(raw, "is not registered") || Contains(raw, "не зарегистрирована") || Contains(raw, "не зарегистрирован"))
            {
                if (Contains(raw, "DeviceStatus"))
                    return "На той кассе агент мониторинга ещё без диагностики.\nОбновите MonitoringAgent на кассе киоска и повторите.";
                if (Contains(raw, "RebootTerminal"))
                    return "На той кассе агент ещё без команды перезагрузки.\nОбновите MonitoringAgent на кассе киоска и повторите.";
                if (Contains(raw, "RemoveKiosk"))
                    return "На той кассе агент ещё без удалённого удаления из реестра.\nОбновите MonitoringAgent на кассе киоска и повторите.";
                if (Contains(raw, "GetKioskBlockStatus") || Contains(raw, "SetKioskManualBlock") ||
                    Contains(raw, "kiosk-blocker") || Contains(raw, "SspBaseUrl"))
                    return "Не удалось связаться с блокировкой киоска (SSP / агент на кассе).\nПроверьте, что SelfServicePlatform запущен и киоск зарегистрирован.";
                if (Contains(raw, "ReportAlert") || Contains(raw, "ListIncidents"))
                    return "На той кассе агент ещё без истории инцидентов.\nОбновите MonitoringAgent на кассе киоска и повторите.";
                if (Contains(raw, "ListKiosks"))
                    return "На той кассе агент мониторинга не отвечает на запрос списка.\nПроверьте, что плагин MonitoringAgent запущен и обновлён.";
                return "На той кассе нет нужной операции агента.\nОбновите MonitoringAgent на кассе киоска.";
            }

            if (Contains(raw, "не найден терминал") || Contains(raw, "TryGetTerminal") || Contains(raw, "терминал не найден"))
                return "Касса киоска сейчас недоступна в сети ресторана.\nПроверьте, что касса включена, и нажмите «Обновить».";

            // The fragments match anywhere and in any case, so any message containing the word
            // "empty" lands here, before the connection checks.
            if (Contains(raw, "Пустой ответ") || Contains(raw, "empty") || Contains(raw, "timeout") || Contains(raw, "timed out") || Contains(raw, "время ожидания") || Contains(raw, "не ответил"))
                return "Касса не ответила вовремя.\nПроверьте сеть и что на той кассе запущен MonitoringAgent.";

            if (Contains(raw, "Unable to connect") || Contains(raw, "No connection") || Contains(raw, "network") || Contains(raw, "сокет") || Contains(raw, "подключен"))
                return "Нет связи с кассой киоска.\nПроверьте локальную сеть и что касса онлайн.";

            if (Contains(raw, "monitoringId"))
                return "У киоска нет идентификатора в реестре. Обновите список и попробуйте снова.";

            if (LooksManagerFriendly(raw))
                return raw;

            return "Не удалось выполнить действие.\nЕсли повторяется — обновите MonitoringAgent на кассе киоска.\n\nПодробности: " + TrimTechnical(raw);
        }

        private static bool LooksManagerFriendly(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return false;
            // Any internal operation or agent name marks the text as technical.
            if (Contains(raw, "21142018") || Contains(raw, "KioskMonitoringAgent") || Contains(raw, "CallExternal") ||
                Contains(raw, "DeviceStatus") || Contains(raw, "RebootTerminal") || Contains(raw, "RemoveKiosk") ||
                Contains(raw, "ListKiosks") || Contains(raw, "ReportAlert") || Contains(raw, "ListIncidents"))
            {
                return false;
            }
            // Map has already rejected blank text, so index 0 exists; only a first character in
            // the Cyrillic block U+0400 to U+04FF lets the raw text through.
            char first = raw.TrimStart()[0];
            return first >= '\u0400' && first <= '\u04FF';
        }

        private static string TrimTechnical(string raw)
        {
            // Operation tokens of the form digits, ".KioskMonitoringAgent.", word are replaced
            // first; text longer than 220 characters is then cut to 217 plus an ellipsis, 218 in
            // all.
            string s = regexOpName.Replace(raw ?? string.Empty, "операция агента");
            if (s.Length > 220)
                s = s.Substring(0, 217) + "…";
            return s;
        }

        private static bool Contains(string hay, string needle)
        {
            // Ordinal, case-insensitive substring test; a null haystack counts as empty.
            return (hay ?? string.Empty).IndexOf(needle ?? string.Empty, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static readonly Regex regexOpName = new Regex(@"\d+\.KioskMonitoringAgent\.\w+", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    }
}
