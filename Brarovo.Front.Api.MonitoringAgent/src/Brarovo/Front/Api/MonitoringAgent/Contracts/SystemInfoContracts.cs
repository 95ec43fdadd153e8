namespace Brarovo.Front.Api.MonitoringAgent.Contracts
{
    /// <summary>resultJson команды system_info.</summary>
    internal sealed class SystemInfoResponse
    {
        public string At { get; set; }
        public SystemMachineInfo Machine { get; set; }
        public SystemOsInfo Os { get; set; }
        public SystemCpuInfo Cpu { get; set; }
        public SystemMemoryInfo Memory { get; set; }
        public SystemGpuInfo[] Gpus { get; set; }
        public SystemDiskInfo[] Disks { get; set; }
        public SystemDisplayInfo[] Displays { get; set; }
        public string[] Warnings { get; set; }
    }

    internal sealed class SystemMachineInfo
    {
        public string HostName { get; set; }
        public string Manufacturer { get; set; }
        public string Model { get; set; }
        public string BoardManufacturer { get; set; }
        public string BoardProduct { get; set; }
        public string BiosVersion { get; set; }
    }

    internal sealed class SystemOsInfo
    {
        public string Caption { get; set; }
        public string Version { get; set; }
        public string Build { get; set; }
        public string Architecture { get; set; }
        public string LastBootUpTime { get; set; }
    }

    internal sealed class SystemCpuInfo
    {
        public string Name { get; set; }
        public int? Cores { get; set; }
        public int? LogicalProcessors { get; set; }
        public int? MaxClockMhz { get; set; }
    }

    internal sealed class SystemMemoryInfo
    {
        public long? TotalBytes { get; set; }
        public long? FreeBytes { get; set; }
    }

    internal sealed class SystemGpuInfo
    {
        public string Name { get; set; }
        public long? AdapterRamBytes { get; set; }
        public string DriverVersion { get; set; }
        public string VideoMode { get; set; }
        public int? CurrentWidth { get; set; }
        public int? CurrentHeight { get; set; }
    }

    internal sealed class SystemDiskInfo
    {
        public string Kind { get; set; }
        public string Name { get; set; }
        public string Label { get; set; }
        public string FileSystem { get; set; }
        public long? SizeBytes { get; set; }
        public long? FreeBytes { get; set; }
        public string InterfaceType { get; set; }
    }

    internal sealed class SystemDisplayInfo
    {
        public string DeviceName { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public int BitsPerPixel { get; set; }
        public bool Primary { get; set; }
    }
}
