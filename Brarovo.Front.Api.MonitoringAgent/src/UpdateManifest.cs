/*
 * Checks an unpacked update package against its manifest file, where each data line holds a
 * relative file path, the expected byte length and a SHA-256 hash, separated by '|'.
 * VerifyDirectory walks the lines and counts every bad line, missing file, size mismatch and hash
 * mismatch. It keeps at most maxDetailErrors messages and throws if anything failed or if no file
 * was ever hashed. It returns only when every listed file matched. Size is compared before
 * hashing, so a file of the wrong length is never read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Brarovo.Front.Api.MonitoringAgent.Core
{
    /// <summary>Проверка распакованного пакета по update-manifest.txt (SHA256 + размер).</summary>
    internal static class UpdateManifest
    {
        public sealed class VerifyResult
        {
            /// <summary>
            /// Counts the files whose hash was computed, including ones that then mismatched. On a
            /// normal return all of them matched.
            /// </summary>
            public int Checked { get; set; }
            /// <summary>
            /// On a normal return this list is always empty, because any recorded error makes
            /// VerifyDirectory throw before it returns.
            /// </summary>
            public List<string> Errors { get; set; } = new List<string>();
        }

        public static VerifyResult VerifyDirectory(string packageRoot, int maxDetailErrors, Action<string> log)
        {
            string manifestPath = Path.Combine(packageRoot, "update-manifest.txt");
            if (!File.Exists(manifestPath))
                throw new InvalidDataException("После распаковки нет update-manifest.txt");

            string text = File.ReadAllText(manifestPath, Encoding.UTF8);
            var errors = new List<string>();
            int checkedOk = 0;
            int bad = 0;

            foreach (string line in EnumerateDataLines(text))
            {
                string rel;
                long size;
                string hash;
                if (!TryParseLine(line, out rel, out size, out hash))
                {
                    bad++;
                    AddDetail(errors, maxDetailErrors, "manifest: битая строка — " + Truncate(line));
                    continue;
                }

                // Manifest paths use '/'. They are converted to the local separator before being
                // joined with the package root.
                string full = Path.Combine(packageRoot, rel.Replace('/', Path.DirectorySeparatorChar));
                if (!File.Exists(full))
                {
                    bad++;
                    AddDetail(errors, maxDetailErrors, "manifest: нет файла " + rel);
                    if (log != null) log("manifest: нет файла " + rel);
                    continue;
                }

                FileInfo fi = new FileInfo(full);
                if (fi.Length != size)
                {
                    bad++;
                    AddDetail(errors, maxDetailErrors, "manifest: размер не совпал — " + rel);
                    continue;
                }

                string actual;
                using (FileStream fs = File.OpenRead(full))
                using (SHA256 sha = SHA256.Create())
                    actual = ToHex(sha.ComputeHash(fs));

                // The file is counted as checked before the hash comparison, so a package whose
                // only entries mismatch on hash still passes the empty-manifest test below and
                // fails on the bad count instead.
                checkedOk++;
                if (!actual.Equals(hash, StringComparison.OrdinalIgnoreCase))
                {
                    bad++;
                    AddDetail(errors, maxDetailErrors, "manifest: SHA256 не совпал — " + rel);
                    if (log != null) log("manifest: хэш не совпал — " + rel);
                }
            }

            // This is reached when the manifest has only comments or blank lines, or when every
            // line failed before hashing (broken, missing or wrong size). In that case it takes
            // priority over the bad-count error.
            if (checkedOk == 0)
                throw new InvalidDataException("update-manifest.txt пуст или без файлов");
            // The count covers every failure, while the text joins at most maxDetailErrors
            // details. For example, 15 failures with a cap of 10 report "15" but list only ten
            // messages.
            if (bad > 0)
                throw new InvalidDataException("Целостность update-manifest.txt не пройдена (" + bad + " ошибок): " + string.Join("; ", errors));

            return new VerifyResult { Checked = checkedOk, Errors = errors };
        }

        private static IEnumerable<string> EnumerateDataLines(string manifestText)
        {
            // Splitting on both CR and LF and dropping empty entries handles CRLF and LF files
            // alike and skips blank lines. Only lines whose very first character is '#' are
            // treated as comments.
            foreach (string raw in (manifestText ?? string.Empty).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (raw.StartsWith("#", StringComparison.Ordinal))
                    continue;
                yield return raw;
            }
        }

        internal static bool TryParseLine(string line, out string relative, out long size, out string hash)
        {
            relative = "";
            size = 0;
            hash = "";
            // Fields after the third are ignored. For example, "bin/app.dll|1024|<hash>" yields
            // relative "bin/app.dll", size 1024 and the hash text. Fewer than three fields, a
            // blank path, a non-numeric size or a blank hash all fail.
            string[] parts = (line ?? string.Empty).Split('|');
            if (parts.Length < 3)
                return false;
            relative = parts[0].Trim();
            if (string.IsNullOrWhiteSpace(relative))
                return false;
            if (!long.TryParse(parts[1].Trim(), out size))
                return false;
            hash = parts[2].Trim();
            return !string.IsNullOrWhiteSpace(hash);
        }

        private static void AddDetail(List<string> errors, int maxDetailErrors, string message)
        {
            // Only the stored messages are capped; callers count failures separately.
            if (errors.Count < maxDetailErrors)
                errors.Add(message);
        }

        private static string Truncate(string line)
        {
            // A 100-character line becomes its first 77 characters plus "...", which is 80
            // characters in total. Null becomes an empty string.
            if (!string.IsNullOrEmpty(line) && line.Length > 80)
                return line.Substring(0, 77) + "...";
            return line ?? "";
        }

        private static string ToHex(byte[] bytes)
        {
            // Produces uppercase hex, two characters per byte. The hash comparison ignores case,
            // so lowercase hashes in the manifest match too.
            var sb = new StringBuilder(bytes.Length * 2);
            foreach (byte b in bytes)
                sb.Append(b.ToString("X2"));
            return sb.ToString();
        }
    }
}
