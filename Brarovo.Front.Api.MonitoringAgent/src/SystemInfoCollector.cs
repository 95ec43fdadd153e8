/*
 * Builds a one-shot hardware and OS snapshot of the local Windows machine from WMI queries. It
 * starts from Environment values and overwrites them field by field wherever WMI supplies
 * something. Each query runs through TryQuery, which turns any failure into a "key: message" entry
 * in a shared warnings list and returns no rows, so one broken WMI class leaves its fields empty
 * instead of aborting the whole snapshot. Query copies the requested properties of each instance
 * into a detached WmiRow, whose typed getters map missing, null, blank or unconvertible values to
 * null. GPU rows are read before the display list because displays are derived from their current
 * resolutions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Management;
using Brarovo.Front.Api.MonitoringAgent.Contracts;

namespace Brarovo.Front.Api.MonitoringAgent.Core
{
    /// <summary>Сбор спецификации ПК для панели (WMI с наилучшими усилиями).</summary>
    internal static class SystemInfoCollector
    {
        /// <summary>
        /// Callers go through this field, which points at DefaultCollect; being a writable internal
        /// field, it can be reassigned by other code in the assembly.
        /// </summary>
        internal static Func<SystemInfoResponse> Collect = DefaultCollect;

        private static SystemInfoResponse DefaultCollect()
        {
            // Shared by every Fill and Read step below; if no whole query throws, it stays empty
            // and the response carries null instead of an empty array.
            var warnings = new List<string>();
            var machine = new SystemMachineInfo
            {
                HostName = Environment.MachineName
            };
            var os = new SystemOsInfo
            {
                Architecture = Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit",
                Version = Environment.OSVersion.VersionString
            };
            var memory = new SystemMemoryInfo();
            var cpu = new SystemCpuInfo
            {
                LogicalProcessors = Environment.ProcessorCount
            };

            // Byte total from Win32_ComputerSystem, held aside and used only when the OS query
            // yields no visible-memory size.
            long? physicalTotalBytes = null;
            FillComputerSystem(machine, out physicalTotalBytes, warnings);
            FillBaseBoard(machine, warnings);
            FillBios(machine, warnings);
            // Runs after FillComputerSystem so the OS figure takes precedence; the fallback below
            // applies only when the OS row was missing or had no TotalVisibleMemorySize.
            FillOperatingSystem(os, memory, warnings);
            if (!memory.TotalBytes.HasValue)
            {
                memory.TotalBytes = physicalTotalBytes;
            }

            FillCpu(cpu, warnings);
            var gpus = ReadGpus(warnings);
            var disks = ReadDisks(warnings);
            // Uses the GPU array from ReadGpus; displays are not queried on their own.
            var displays = BuildDisplaysFromGpus(gpus);

            // At is the collection time in UTC as an ISO 8601 round-trip string.
            return new SystemInfoResponse
            {
                At = DateTimeOffset.UtcNow.ToString("o"),
                Machine = machine,
                Os = os,
                Cpu = cpu,
                Memory = memory,
                Gpus = gpus,
                Disks = disks,
                Displays = displays,
                Warnings = warnings.Count == 0 ? null : warnings.ToArray()
            };
        }

        private static void FillComputerSystem(SystemMachineInfo machine, out long? physicalTotalBytes,
            List<string> warnings)
        {
            physicalTotalBytes = null;
            var row = TryQueryFirst(
                "SELECT Manufacturer, Model, Name, TotalPhysicalMemory FROM Win32_ComputerSystem",
                "computer", warnings,
                "Manufacturer", "Model", "Name", "TotalPhysicalMemory");
            if (row == null)
            {
                return;
            }

            machine.Manufacturer = row.Get("Manufacturer");
            machine.Model = row.Get("Model");
            // HostName already holds Environment.MachineName, so the WMI Name is used only when
            // that came back blank.
            if (string.IsNullOrWhiteSpace(machine.HostName))
            {
                machine.HostName = row.Get("Name");
            }

            // TotalPhysicalMemory is already in bytes, unlike the kilobyte counters read in
            // FillOperatingSystem.
            physicalTotalBytes = row.GetLong("TotalPhysicalMemory");
        }

        private static void FillBaseBoard(SystemMachineInfo machine, List<string> warnings)
        {
            var row = TryQueryFirst(
                "SELECT Manufacturer, Product FROM Win32_BaseBoard",
                "board", warnings,
                "Manufacturer", "Product");
            if (row == null)
            {
                return;
            }

            machine.BoardManufacturer = row.Get("Manufacturer");
            machine.BoardProduct = row.Get("Product");
        }

        private static void FillBios(SystemMachineInfo machine, List<string> warnings)
        {
            var row = TryQueryFirst(
                "SELECT SMBIOSBIOSVersion FROM Win32_BIOS",
                "bios", warnings,
                "SMBIOSBIOSVersion");
            if (row == null)
            {
                return;
            }

            machine.BiosVersion = row.Get("SMBIOSBIOSVersion");
        }

        private static void FillOperatingSystem(SystemOsInfo os, SystemMemoryInfo memory, List<string> warnings)
        {
            var row = TryQueryFirst(
                "SELECT Caption, Version, BuildNumber, OSArchitecture, LastBootUpTime, TotalVisibleMemorySize, FreePhysicalMemory FROM Win32_OperatingSystem",
                "os", warnings,
                "Caption", "Version", "BuildNumber", "OSArchitecture", "LastBootUpTime", "TotalVisibleMemorySize",
                "FreePhysicalMemory");
            if (row == null)
            {
                return;
            }

            os.Caption = row.Get("Caption");
            // Version and Architecture keep their Environment-based defaults when WMI returns
            // nothing; Caption and Build have no default and stay null.
            os.Version = row.Get("Version") ?? os.Version;
            os.Build = row.Get("BuildNumber");
            os.Architecture = row.Get("OSArchitecture") ?? os.Architecture;
            // LastBootUpTime arrives as a WMI datetime string, which FormatWmiDate converts to ISO
            // 8601 or passes through unchanged.
            os.LastBootUpTime = FormatWmiDate(row.Get("LastBootUpTime"));

            var visibleKb = row.GetLong("TotalVisibleMemorySize");
            var freeKb = row.GetLong("FreePhysicalMemory");
            // Both WMI counters are in kilobytes; for example 16777216 KB becomes 16777216 * 1024
            // = 17179869184 bytes. Each field is set only when its counter is present, so a
            // missing one leaves the field as it was.
            if (visibleKb.HasValue)
            {
                memory.TotalBytes = visibleKb.Value * 1024L;
            }

            if (freeKb.HasValue)
            {
                memory.FreeBytes = freeKb.Value * 1024L;
            }
        }

        private static void FillCpu(SystemCpuInfo cpu, List<string> warnings)
        {
            // Only the first Win32_Processor row is read, so name, cores and clock speed come from
            // that single row.
            var row = TryQueryFirst(
                "SELECT Name, NumberOfCores, NumberOfLogicalProcessors, MaxClockSpeed FROM Win32_Processor",
                "cpu", warnings,
                "Name", "NumberOfCores", "NumberOfLogicalProcessors", "MaxClockSpeed");
            if (row == null)
            {
                return;
            }

            cpu.Name = row.Get("Name");
            cpu.Cores = row.GetInt("NumberOfCores");
            // Replaces Environment.ProcessorCount only when WMI reports a convertible value.
            cpu.LogicalProcessors = row.GetInt("NumberOfLogicalProcessors") ?? cpu.LogicalProcessors;
            cpu.MaxClockMhz = row.GetInt("MaxClockSpeed");
        }

        private static SystemGpuInfo[] ReadGpus(List<string> warnings)
        {
            var list = new List<SystemGpuInfo>();
            foreach (var row in TryQuery(
                         "SELECT Name, AdapterRAM, DriverVersion, VideoModeDescription, CurrentHorizontalResolution, CurrentVerticalResolution FROM Win32_VideoController",
                         "gpu", warnings,
                         "Name", "AdapterRAM", "DriverVersion", "VideoModeDescription", "CurrentHorizontalResolution",
                         "CurrentVerticalResolution"))
            {
                var name = row.Get("Name");
                // Controllers without a usable name are dropped, so they also take no part in
                // BuildDisplaysFromGpus.
                if (string.IsNullOrWhiteSpace(name))
                {
                    continue;
                }

                // The resolutions come back null when absent or unconvertible, which later
                // excludes this controller from the display list.
                list.Add(new SystemGpuInfo
                {
                    Name = name,
                    AdapterRamBytes = row.GetLong("AdapterRAM"),
                    DriverVersion = row.Get("DriverVersion"),
                    VideoMode = row.Get("VideoModeDescription"),
                    CurrentWidth = row.GetInt("CurrentHorizontalResolution"),
                    CurrentHeight = row.GetInt("CurrentVerticalResolution")
                });
            }

            return list.ToArray();
        }

        private static SystemDiskInfo[] ReadDisks(List<string> warnings)
        {
            var list = new List<SystemDiskInfo>();
            // DriveType=3 limits logical entries to local fixed disks; these are kept even when
            // DeviceID is blank.
            foreach (var row in TryQuery(
                         "SELECT DeviceID, VolumeName, FileSystem, Size, FreeSpace FROM Win32_LogicalDisk WHERE DriveType=3",
                         "logical-disk", warnings,
                         "DeviceID", "VolumeName", "FileSystem", "Size", "FreeSpace"))
            {
                list.Add(new SystemDiskInfo
                {
                    Kind = "logical",
                    Name = row.Get("DeviceID"),
                    Label = row.Get("VolumeName"),
                    FileSystem = row.Get("FileSystem"),
                    SizeBytes = row.GetLong("Size"),
                    FreeBytes = row.GetLong("FreeSpace")
                });
            }

            // Physical drives are appended after all logical volumes in the same array and are
            // told apart by Kind; drives without a Model are skipped.
            foreach (var row in TryQuery(
                         "SELECT Model, Size, InterfaceType, MediaType FROM Win32_DiskDrive",
                         "physical-disk", warnings,
                         "Model", "Size", "InterfaceType", "MediaType"))
            {
                var name = row.Get("Model");
                if (string.IsNullOrWhiteSpace(name))
                {
                    continue;
                }

                // Label and FileSystem stay unset for physical entries; InterfaceType falls back
                // to MediaType when it is missing or blank.
                list.Add(new SystemDiskInfo
                {
                    Kind = "physical",
                    Name = name,
                    SizeBytes = row.GetLong("Size"),
                    InterfaceType = row.Get("InterfaceType") ?? row.Get("MediaType")
                });
            }

            return list.ToArray();
        }

        /// <summary>
        /// Makes one display per GPU that reports a positive current width and height, in GPU
        /// order, and marks the first such entry Primary. For GPUs [A without resolution, B
        /// 1920x1080, C 2560x1440], the result is B (primary) followed by C.
        /// </summary>
        private static SystemDisplayInfo[] BuildDisplaysFromGpus(SystemGpuInfo[] gpus)
        {
            if (gpus == null || gpus.Length == 0)
            {
                // Returns an empty array rather than null when there are no GPUs.
                return new SystemDisplayInfo[0];
            }

            var list = new List<SystemDisplayInfo>();
            var primaryAssigned = false;
            foreach (var g in gpus)
            {
                if (!g.CurrentWidth.HasValue || !g.CurrentHeight.HasValue)
                {
                    continue;
                }

                if (g.CurrentWidth.Value <= 0 || g.CurrentHeight.Value <= 0)
                {
                    continue;
                }

                list.Add(new SystemDisplayInfo
                {
                    DeviceName = g.Name,
                    Width = g.CurrentWidth.Value,
                    Height = g.CurrentHeight.Value,
                    BitsPerPixel = 0,
                    Primary = !primaryAssigned
                });
                // Set after the first added entry, so every later entry gets Primary = false.
                primaryAssigned = true;
            }

            return list.ToArray();
        }

        /// <summary>
        /// Returns null both when a query has no instances and when it failed; only a failure has
        /// already been recorded in warnings.
        /// </summary>
        private static WmiRow TryQueryFirst(string wql, string warningKey, List<string> warnings, params string[] props)
        {
            var rows = TryQuery(wql, warningKey, warnings, props);
            return rows.Count > 0 ? rows[0] : null;
        }

        /// <summary>
        /// The whole Query call, including enumeration, sits inside the try, so an error at any
        /// point discards rows already read and returns an empty list.
        /// </summary>
        private static List<WmiRow> TryQuery(string wql, string warningKey, List<string> warnings, params string[] props)
        {
            try
            {
                return Query(wql, props);
            }
            catch (Exception ex)
            {
                warnings.Add(warningKey + ": " + ex.Message);
                return new List<WmiRow>();
            }
        }

        /// <summary>
        /// Rows hold plain values copied out of each ManagementBaseObject, which is disposed
        /// straight afterwards, so the result stays usable after the searcher and collection are
        /// disposed.
        /// </summary>
        private static List<WmiRow> Query(string wql, params string[] props)
        {
            var rows = new List<WmiRow>();
            using (var searcher = new ManagementObjectSearcher(wql))
            using (var col = searcher.Get())
            {
                foreach (ManagementBaseObject item in col)
                {
                    using (item)
                    {
                        // Case-insensitive keys let the getters match property names whatever
                        // their casing.
                        var map = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                        foreach (var p in props)
                        {
                            try
                            {
                                // A property that cannot be read is stored as null without a
                                // warning, so the row is still returned with that value absent.
                                map[p] = item[p];
                            }
                            catch
                            {
                                map[p] = null;
                            }
                        }

                        rows.Add(new WmiRow(map));
                    }
                }
            }

            return rows;
        }

        /// <summary>
        /// Read-only view over one copied WMI instance; only the properties named in the query are
        /// present.
        /// </summary>
        private sealed class WmiRow
        {
            private readonly Dictionary<string, object> _map;

            public WmiRow(Dictionary<string, object> map)
            {
                _map = map;
            }

            public string Get(string prop)
            {
                object v;
                // Missing keys, null and DBNull all read as null, whitespace-only text is also
                // null, and any other text is trimmed.
                if (!_map.TryGetValue(prop, out v) || v == null || v == DBNull.Value)
                {
                    return null;
                }

                var s = Convert.ToString(v, CultureInfo.InvariantCulture);
                return string.IsNullOrWhiteSpace(s) ? null : s.Trim();
            }

            public int? GetInt(string prop)
            {
                object v;
                if (!_map.TryGetValue(prop, out v) || v == null || v == DBNull.Value)
                {
                    return null;
                }

                // Conversion failures, such as a value above int.MaxValue or non-numeric text,
                // give null instead of throwing.
                try
                {
                    return Convert.ToInt32(v, CultureInfo.InvariantCulture);
                }
                catch
                {
                    return null;
                }
            }

            public long? GetLong(string prop)
            {
                object v;
                if (!_map.TryGetValue(prop, out v) || v == null || v == DBNull.Value)
                {
                    return null;
                }

                // Same rules as GetInt, but over the Int64 range.
                try
                {
                    return Convert.ToInt64(v, CultureInfo.InvariantCulture);
                }
                catch
                {
                    return null;
                }
            }
        }

        internal static string FormatWmiDate(string raw)
        {
            // WMI datetimes carry at least 14 characters of date and time, so blank or shorter
            // input is returned as is.
            if (string.IsNullOrWhiteSpace(raw) || raw.Length < 14)
            {
                return raw;
            }

            try
            {
                // ManagementDateTimeConverter yields a local DateTime, so the output carries the
                // local UTC offset; any parse failure returns the raw string.
                var dt = ManagementDateTimeConverter.ToDateTime(raw);
                return new DateTimeOffset(dt).ToString("o");
            }
            catch
            {
                return raw;
            }
        }
    }
}
