/*
 * Decides from kiosk install profiles whether an APK should be published: NeedsApkDistribution
 * judges one profile, and ShouldDownloadApkForRoots applies it across deploy folders.
 */
using System.Collections.Generic;
using System.IO;

namespace Brarovo.Front.Api.MonitoringAgent.Core
{
    internal static class ApkOfferPolicy
    {
        public static bool NeedsApkDistribution(KioskInstallProfile profile)
        {
            // A desktop UI overrides every Android marker; otherwise the android-host or
            // plugin-add profile, or an android UI kind, qualifies.
            if (profile == null) return false;
            if (profile.HasDesktopUi) return false;
            if (string.Equals(profile.Profile, "android-host", System.StringComparison.OrdinalIgnoreCase))
                return true;
            if (string.Equals(profile.UiKind, "android", System.StringComparison.OrdinalIgnoreCase))
                return true;
            if (string.Equals(profile.Profile, "plugin-add", System.StringComparison.OrdinalIgnoreCase))
                return true;
            return false;
        }

        public static bool ShouldDownloadApkForRoots(IEnumerable<string> deployRoots)
        {
            if (deployRoots == null) return false;
            bool scanned = false;
            foreach (var root in deployRoots)
            {
                if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root)) continue;
                scanned = true;
                var profile = KioskInstallProfile.TryLoad(root);
                if (NeedsApkDistribution(profile)) return true;
            }
            // True when no listed root exists as a directory, so an empty list still downloads; a
            // null list does not.
            return !scanned;
        }
    }
}
