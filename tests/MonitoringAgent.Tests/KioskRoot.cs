/*
 * Builds a throwaway kiosk deploy folder laid out as front/Plugins/Kiosk, holding an install
 * descriptor and a first plug-in dll, and produces update package zips for it in memory. Package
 * puts each file under the top folder "pkg/". It adds an update-manifest.txt line per file with
 * the relative path, byte length and upper-case hex SHA-256. It can replace one file's hash with
 * zeros so that only the hash check fails. Dispose deletes the whole front folder, not only Root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace MonitoringAgent.Tests
{
    /// <summary>A kiosk deploy root under a temporary front folder, and update packages for it.</summary>
    internal sealed class KioskRoot : IDisposable
    {
        public const string PluginDll = "Brarovo.Front.Api.BraratroKioskPlugin.dll";

        public KioskRoot(string profile = "plugin-add")
        {
            Front = Path.Combine(Path.GetTempPath(), "front-" + Guid.NewGuid().ToString("N"));
            Root = Path.Combine(Front, "Plugins", "Kiosk");
            Directory.CreateDirectory(Root);
            // The profile argument is written into the descriptor as given. The components are
            // always plugin and kioskops.
            File.WriteAllText(Path.Combine(Root, "kiosk.install.json"), "{\"profile\":\"" + profile + "\",\"components\":[\"plugin\",\"kioskops\"]}");
            // The dll holds plain text instead of an assembly, so Read can tell whether an update
            // replaced it by comparing its text.
            File.WriteAllText(Path.Combine(Root, PluginDll), "plugin v1");
        }

        /// <summary>The front folder two levels above the root, where the Updater looks for the front exe.</summary>
        public string Front { get; }

        public string Root { get; }

        public string Read(string name) => File.ReadAllText(Path.Combine(Root, name));

        /// <summary>A package zip: a top folder with the files and update-manifest.txt (path|size|sha256).</summary>
        public static byte[] Package(IDictionary<string, string> files, string corruptHashOf = null)
        {
            using (var buffer = new MemoryStream())
            {
                // leaveOpen is true because disposing the archive writes the rest of the zip, and
                // buffer must still be open for ToArray afterward.
                using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, true))
                {
                    var manifest = new StringBuilder();
                    foreach (var file in files)
                    {
                        // Length and hash are both taken over the UTF-8 bytes that are actually
                        // stored, so the manifest matches the entry. For example, "abc" gives
                        // length 3.
                        var bytes = Encoding.UTF8.GetBytes(file.Value);
                        using (var entry = zip.CreateEntry("pkg/" + file.Key).Open())
                            entry.Write(bytes, 0, bytes.Length);
                        string hash;
                        using (var sha = SHA256.Create())
                            hash = BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", string.Empty);
                        // Each line has the form name|length|hash and ends in \n. corruptHashOf
                        // swaps in 64 zeros, the length of a SHA-256 hex string, so the size still
                        // matches and only the hash differs.
                        manifest.Append(file.Key).Append('|').Append(bytes.Length).Append('|')
                            .Append(file.Key == corruptHashOf ? new string('0', 64) : hash).Append('\n');
                    }

                    using (var writer = new StreamWriter(zip.CreateEntry("pkg/update-manifest.txt").Open()))
                        writer.Write(manifest.ToString());
                }

                // The buffer is read only after the archive's using block ends, because the zip is
                // complete only once the archive is disposed.
                return buffer.ToArray();
            }
        }

        public void Dispose()
        {
            try { Directory.Delete(Front, true); } catch { }
        }
    }
}
