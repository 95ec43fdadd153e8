/*
 * Builds the folder, file paths and read/write helpers that the agent and the update worker use to
 * pass JSON state files to each other. Root resolves one writable base folder and caches it; the
 * path helpers only combine names under whatever root they are given, and Write and Read serialize
 * those files with Newtonsoft.Json. SameVersion, IsKept and MergeConfig help decide whether a
 * package is already installed, which top-level folders survive replacement, and how the installed
 * appSettings carry into the new config.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Newtonsoft.Json;

namespace Brarovo.Front.Api.MonitoringAgent.Core.SelfUpdate
{
    // Shared contract for the self-update worker: the file-drop protocol
    // (alive, pending and result files, per-job work folders) used between the
    // agent and the worker that replaces Brarovo.Front.Api.MonitoringAgent.dll.
    static class SelfUpdateFiles
    {
        public const string AgentDllName = "Brarovo.Front.Api.MonitoringAgent.dll";
        public const string AgentConfigName = "Brarovo.Front.Api.MonitoringAgent.dll.config";

        public const int DefaultWaitAliveSeconds = 420;

        // Prefer the machine-wide location; fall back to the per-user profile,
        // and to TEMP when neither is writable.
        static string _root;

        public static string Root
        {
            get
            {
                // Once set, the cached path is returned for the rest of the process, including the
                // TEMP fallback, so the probe below runs only until one root has been chosen.
                if (_root != null)
                {
                    return _root;
                }

                var candidates = new[]
                {
                    Environment.SpecialFolder.CommonApplicationData,
                    Environment.SpecialFolder.LocalApplicationData
                };

                foreach (var special in candidates)
                {
                    try
                    {
                        var path = Path.Combine(Environment.GetFolderPath(special), "MonitoringAgent", "self-update");
                        Directory.CreateDirectory(path);

                        // CreateDirectory does not fail on an existing folder that cannot be
                        // written to, so a uniquely named file is written and deleted to prove the
                        // folder is really writable.
                        var probe = Path.Combine(path, ".probe-" + Guid.NewGuid().ToString("N"));
                        File.WriteAllText(probe, string.Empty);
                        File.Delete(probe);

                        return _root = path;
                    }
                    catch
                    {
                        // fall through to the next candidate
                    }
                }

                // This fallback is neither created nor probed here; Write creates the target
                // directory itself before writing.
                return _root = Path.Combine(Path.GetTempPath(), "MonitoringAgent", "self-update");
            }
        }

        public static string AlivePath(string root)
        {
            return Path.Combine(root, "alive.json");
        }

        public static string PendingPath(string root)
        {
            return Path.Combine(root, "pending.json");
        }

        public static string ResultPath(string root)
        {
            return Path.Combine(root, "result.json");
        }

        public static string WorkDir(string root, long commandId)
        {
            return Path.Combine(root, "job-" + commandId);
        }

        public static void Write<T>(string path, T value)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path) ?? ".");

            // The JSON goes to a sibling ".tmp" file first, so the target never holds half-written
            // content; the old target is then deleted because File.Move will not overwrite, and a
            // Read in that short gap returns null.
            var temp = path + ".tmp";
            File.WriteAllText(temp, JsonConvert.SerializeObject(value, Formatting.Indented));

            if (File.Exists(path))
            {
                File.Delete(path);
            }

            File.Move(temp, path);
        }

        public static T Read<T>(string path) where T : class
        {
            try
            {
                // A missing file, an unreadable file, invalid JSON and a literal JSON null all
                // give null, so callers cannot tell these cases apart.
                return File.Exists(path) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(path)) : null;
            }
            catch
            {
                return null;
            }
        }

        public static void TryDelete(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
                else if (Directory.Exists(path))
                {
                    // Recursive, so a job work folder is removed together with its contents.
                    Directory.Delete(path, true);
                }
            }
            catch
            {
                // best-effort cleanup
            }
        }

        // Equivalent versions ("1.0" == "1.0.0"); false when either side is not a plain
        // version, so callers can refuse a confusable-but-different build instead of
        // treating it as already installed.
        public static bool SameVersion(string a, string b)
        {
            int[] Parse(string value)
            {
                // Example: "v1.2.0" loses its leading "v", splits into [1, 2, 0] and is trimmed to
                // [1, 2], which matches "1.2"; "1.2-beta" fails TryParse, so the whole value is
                // null and the comparison is false, as is an empty string.
                var parts = (value ?? string.Empty).Trim().TrimStart('v', 'V').Split('.');
                var numbers = new List<int>();

                foreach (var part in parts)
                {
                    if (!int.TryParse(part, out var n))
                    {
                        return null;
                    }

                    numbers.Add(n);
                }

                // At least one number is kept, so "0" and "0.0" both reduce to [0] and compare
                // equal.
                while (numbers.Count > 1 && numbers[numbers.Count - 1] == 0)
                {
                    numbers.RemoveAt(numbers.Count - 1);
                }

                return numbers.Count != 0 ? numbers.ToArray() : null;
            }

            var left = Parse(a);
            var right = Parse(b);
            return left != null && right != null && left.SequenceEqual(right);
        }

        readonly static string[] KeptFolders = { "data", "Logs" };

        // Top level only: a nested folder of the same name inside the package
        // has nothing to do with the agent's own folders.
        public static bool IsKept(string relativePath)
        {
            // Example: "/data/x.db" becomes "data\x.db" with first segment "data", which is kept,
            // while "lib\data\y" yields "lib" and is not; matching ignores case, so "logs" counts
            // as well.
            var first = (relativePath ?? string.Empty).Replace('/', '\\').TrimStart('\\').Split('\\')[0];
            return KeptFolders.Any(k => string.Equals(k, first, StringComparison.OrdinalIgnoreCase));
        }

        // The installed appSettings values are carried over into the package config,
        // overriding or adding keys. If the installed config can't be read the package
        // config wins unchanged.
        public static string MergeConfig(string installedXml, string packageXml)
        {
            // The package XML is parsed outside the try, so a malformed package config throws to
            // the caller instead of being tolerated like the installed one.
            var package = System.Xml.Linq.XDocument.Parse(packageXml);

            System.Xml.Linq.XDocument installed;
            try
            {
                installed = System.Xml.Linq.XDocument.Parse(installedXml);
            }
            catch
            {
                return packageXml;
            }

            var root = package.Root;
            if (root == null)
            {
                return packageXml;
            }

            // A new appSettings element goes right after configSections, or first when there is
            // none, because .NET config files require configSections to be the first child of the
            // root.
            var appSettings = root.Element("appSettings");
            if (appSettings == null)
            {
                appSettings = new System.Xml.Linq.XElement("appSettings");
                var sections = root.Element("configSections");
                if (sections != null)
                {
                    sections.AddAfterSelf(appSettings);
                }
                else
                {
                    root.AddFirst(appSettings);
                }
            }

            // Installed entries are found at any depth but are written only into the package's
            // root-level appSettings; keys match case-insensitively, a missing value becomes an
            // empty string, and with duplicate installed keys the last one wins.
            foreach (var add in installed.Descendants("appSettings").Elements("add"))
            {
                var key = (string)add.Attribute("key");
                if (string.IsNullOrEmpty(key))
                {
                    continue;
                }

                var existing = appSettings.Elements("add").FirstOrDefault(
                    e => string.Equals((string)e.Attribute("key"), key, StringComparison.OrdinalIgnoreCase));
                if (existing == null)
                {
                    appSettings.Add(new System.Xml.Linq.XElement("add",
                        new System.Xml.Linq.XAttribute("key", key),
                        new System.Xml.Linq.XAttribute("value", (string)add.Attribute("value") ?? string.Empty)));
                }
                else
                {
                    existing.SetAttributeValue("value", (string)add.Attribute("value") ?? string.Empty);
                }
            }

            // XDocument's string form leaves out the XML declaration, so it is added back in front
            // when the package had one.
            var declaration = package.Declaration == null ? string.Empty : package.Declaration + Environment.NewLine;
            return declaration + package;
        }
    }
}
