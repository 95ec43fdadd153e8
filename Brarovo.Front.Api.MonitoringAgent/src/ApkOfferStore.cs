/*
 * Keeps one offered APK at apk-offer/current.apk under the agent's data directory, next to a
 * meta.json that records its hash, version, token, port, public URL, length and last-write ticks.
 * SaveFrom installs an APK whose hash the caller already knows. TrySyncFromDroppedApk adopts the
 * newest *.apk placed in the folder by hand and rehashes only when the file's length or write time
 * no longer match the meta. Both paths copy through a .part file, stamp the write time, carry the
 * token, port and URL over from TryLoadMeta, and finish with WriteMeta.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Newtonsoft.Json;

namespace Brarovo.Front.Api.MonitoringAgent.Core
{
    /// <summary>
    /// APK для пира + <c>meta.json</c>.
    /// Ручное перетаскивание APK: после записи нового файла имя/дата могут не совпадать с meta — см.
    /// <see cref="TrySyncFromDroppedApk"/>.
    /// </summary>
    internal static class ApkOfferStore
    {
        /// <summary>
        /// All three names are fixed, and every path property joins them to the agent's default
        /// data directory, so the offer moves only when that directory does.
        /// </summary>
        public const string FolderName = "apk-offer";
        public const string ApkFileName = "current.apk";
        public const string MetaFileName = "meta.json";

        public static string DirectoryPath
        {
            get { return Path.Combine(AgentDatabase.DefaultDataDirectory, FolderName); }
        }

        public static string ApkPath
        {
            get { return Path.Combine(DirectoryPath, ApkFileName); }
        }

        public static string MetaPath
        {
            get { return Path.Combine(DirectoryPath, MetaFileName); }
        }

        /// <summary>
        /// Копия на диск (<paramref name="sourceApkPath" /> может быть в другой папке — тогда только копируем),
        /// SHA-256 и версия передаются готовыми; <see cref="ApkOfferMeta.ApkWriteTicks" />
        /// пишем в meta — чтобы пиры видели согласованность. Ручное положение APK в ту же папку без записи meta
        /// подхватывается в <see cref="TrySyncFromDroppedApk" />.
        /// </summary>
        public static ApkOfferMeta SaveFrom(string sourceApkPath, string sha256Hex, string version)
        {
            // Throws before the offer folder is touched, so a missing source leaves the current
            // APK and meta as they were.
            if (string.IsNullOrWhiteSpace(sourceApkPath) || !File.Exists(sourceApkPath))
                throw new FileNotFoundException("Исходный APK не найден", sourceApkPath);

            // The hash is stored as given after trimming; nothing here checks it against the
            // file's contents.
            var fixedSha = (sha256Hex ?? "").Trim();
            if (fixedSha.Length == 0)
                throw new ArgumentException("sha256 обязателен", nameof(sha256Hex));

            Directory.CreateDirectory(DirectoryPath);
            var dest = ApkPath;

            // When the caller passes current.apk itself, the copy is skipped and only meta is
            // rebuilt from the file as it stands.
            if (!PathsEqual(sourceApkPath, dest))
            {
                // Copying to a .part name first means a failed copy leaves the existing
                // current.apk in place; FindDroppedApkPath also excludes .part names.
                var temp = dest + ".part";
                File.Copy(sourceApkPath, temp, overwrite: true);
                if (File.Exists(dest))
                    File.Delete(dest);
                File.Move(temp, dest);
                // File.Copy keeps the source's write time; stamping "now" keeps an older dropped
                // APK in the folder from being taken as newer on the next sync.
                try { File.SetLastWriteTimeUtc(dest, DateTime.UtcNow); } catch { }
            }

            // Length and write ticks are read after the stamp above, so they match what a later
            // TrySyncFromDroppedApk sees and let it return this meta without rehashing.
            var fi = new FileInfo(dest);
            // The token is kept across saves and a new 32-character GUID in "N" format is made
            // only when none exists; a missing or non-positive previous port becomes 0.
            var prev = TryLoadMeta();
            var meta = new ApkOfferMeta
            {
                Version = (version ?? "").Trim(),
                Sha256 = fixedSha,
                Token = !string.IsNullOrWhiteSpace(prev?.Token) ? prev!.Token.Trim() : Guid.NewGuid().ToString("N"),
                Port = prev?.Port > 0 ? prev.Port : 0,
                PublicUrl = prev?.PublicUrl,
                UpdatedAtUtc = DateTime.UtcNow.ToString("o"),
                ApkWriteTicks = fi.LastWriteTimeUtc.Ticks,
                ApkLength = fi.Length
            };
            WriteMeta(meta);
            return meta;
        }

        /// <summary>
        /// Ручное обновление: скопировать свежий APK в <c>apk-offer/current.apk</c> (затирая старый) — meta
        /// пересчитывается, SHA-256 и длина — из диска.
        /// </summary>
        public static ApkOfferMeta TrySyncFromDroppedApk()
        {
            // Any failure in copying, hashing or writing meta is swallowed and reported as null,
            // the same result as having nothing to sync.
            try
            {
                Directory.CreateDirectory(DirectoryPath);
                // The newest file may be current.apk itself, in which case nothing is copied
                // below.
                var best = FindDroppedApkPath();
                if (best == null)
                    return null;

                if (!PathsEqual(best, ApkPath))
                {
                    var temp = ApkPath + ".part";
                    File.Copy(best, temp, overwrite: true);
                    if (File.Exists(ApkPath))
                        File.Delete(ApkPath);
                    File.Move(temp, ApkPath);
                    try
                    {
                        File.SetLastWriteTimeUtc(ApkPath, DateTime.UtcNow);
                    }
                    catch
                    {
                        // допустимо
                    }
                }

                if (!File.Exists(ApkPath))
                    return null;

                var fi = new FileInfo(ApkPath);
                fi.Refresh();

                var prev = TryLoadMeta();
                // Fast path: matching length and ticks mean the file is taken as unchanged and the
                // stored hash is reused. For example, meta holding 5,000,000 bytes at tick T still
                // matches only if current.apk is exactly that size and was last written at T; a
                // freshly copied file gets a new stamp and fails this test.
                if (prev != null
                    && !string.IsNullOrWhiteSpace(prev.Sha256)
                    && prev.ApkLength == fi.Length
                    && prev.ApkWriteTicks == fi.LastWriteTimeUtc.Ticks)
                    return prev;

                var hash = ComputeSha256Hex(ApkPath);
                var meta = new ApkOfferMeta
                {
                    Version = prev?.Version ?? "",
                    Sha256 = hash,
                    Token = !string.IsNullOrWhiteSpace(prev?.Token) ? prev!.Token.Trim() : Guid.NewGuid().ToString("N"),
                    Port = prev?.Port > 0 ? prev.Port : 0,
                    PublicUrl = prev?.PublicUrl,
                    UpdatedAtUtc = DateTime.UtcNow.ToString("o"),
                    ApkWriteTicks = fi.LastWriteTimeUtc.Ticks,
                    ApkLength = fi.Length
                };
                WriteMeta(meta);
                return meta;
            }
            catch
            {
                return null;
            }
        }

        public static ApkOfferMeta TryLoadMeta()
        {
            try
            {
                // Meta counts as absent when the APK it describes is gone, so callers never get a
                // hash for a missing file.
                if (!File.Exists(MetaPath) || !File.Exists(ApkPath))
                    return null;
                var json = File.ReadAllText(MetaPath);
                if (string.IsNullOrWhiteSpace(json))
                    return null;
                var meta = JsonConvert.DeserializeObject<ApkOfferMeta>(json);
                // A meta without a hash is treated as missing, which makes the callers above
                // generate a fresh token.
                if (meta == null || string.IsNullOrWhiteSpace(meta.Sha256))
                    return null;
                return meta;
            }
            catch
            {
                return null;
            }
        }

        public static void WriteMeta(ApkOfferMeta meta)
        {
            // A null meta is ignored rather than written out as JSON.
            if (meta == null)
                return;
            Directory.CreateDirectory(DirectoryPath);
            var json = JsonConvert.SerializeObject(meta, Newtonsoft.Json.Formatting.Indented);
            File.WriteAllText(MetaPath, json);
        }

        public static string ComputeSha256Hex(string filePath)
        {
            using var sha = SHA256.Create();
            using var fs = File.OpenRead(filePath);
            var hash = sha.ComputeHash(fs);
            // Each byte becomes two lowercase hex characters, so the 32-byte SHA-256 yields 64
            // characters; byte 0xA7 becomes 'a' then '7'.
            var chars = new char[hash.Length * 2];
            for (var i = 0; i < hash.Length; i++)
            {
                var b = hash[i];
                chars[i * 2] = GetHex(b >> 4 & 0xF);
                chars[i * 2 + 1] = GetHex(b & 0xF);
            }

            return new string(chars);
        }

        private static char GetHex(int v)
        {
            // Maps 0-9 to '0'-'9' and 10-15 to 'a'-'f'; the nibble masks in the caller keep v
            // within 0-15.
            return (char)(v < 10 ? '0' + v : 'a' + (v - 10));
        }

        /// <summary>
        /// Самый свежий *.apk в папке (кроме .part, длиной больше 64 байт).
        /// </summary>
        private static string FindDroppedApkPath()
        {
            if (!Directory.Exists(DirectoryPath))
                return null;
            // When two files share the latest write time, the larger one wins.
            return Directory.EnumerateFiles(DirectoryPath, "*.apk")
                .Where(p => !p.EndsWith(".part", StringComparison.OrdinalIgnoreCase))
                .Select(p => new FileInfo(p))
                .Where(f => f.Exists && f.Length > 64)
                .OrderByDescending(f => f.LastWriteTimeUtc)
                .ThenByDescending(f => f.Length)
                .FirstOrDefault()
                ?.FullName;
        }

        private static bool PathsEqual(string a, string b)
        {
            try
            {
                // Compares full paths ignoring case and trailing separators, so a relative or
                // differently cased spelling of current.apk counts as the same file; a path that
                // cannot be resolved counts as different, which leads to a copy.
                return string.Equals(Path.GetFullPath(a).TrimEnd('\\', '/'), Path.GetFullPath(b).TrimEnd('\\', '/'),
                    StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }
    }
}
