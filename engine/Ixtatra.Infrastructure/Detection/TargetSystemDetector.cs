using Ixtatra.Core.Configuration;

namespace Ixtatra.Infrastructure.Detection;

/// <summary>
/// Tells what kind of storage a target path lives on and turns that into the run's tuning.
/// Detection is cheap and never throws (the editor calls it on every read, paths may be blank or
/// not exist yet); when the system can't tell, a local SSD is assumed.
/// </summary>
public static class TargetSystemDetector
{
    private const TargetSystemType Fallback = TargetSystemType.LocalSsd;

    private static readonly string[] NetworkFileSystems =
        ["nfs", "nfs4", "cifs", "smb3", "smbfs", "9p", "fuse.sshfs", "sshfs", "davfs", "fuse.rclone", "afs", "ceph", "glusterfs"];

    /// <summary>The preset per type: larger buffers and fewer parallel files for spinning disks, more retries for USB and network.</summary>
    public static TargetTuning Preset(TargetSystemType type) => type switch
    {
        TargetSystemType.LocalHdd => new(4 * 1024 * 1024, 1, 2, 200),
        TargetSystemType.Usb => new(1024 * 1024, 2, 3, 500),
        TargetSystemType.Network => new(512 * 1024, 4, 5, 1000),
        _ => new(1024 * 1024, 4, 2, 200), // LocalSsd, and Custom before its overrides
    };

    /// <summary>The spec's chosen type, else the one detected from its path.</summary>
    public static TargetSystemType ResolveSystemType(TargetSpec spec) =>
        spec.SystemType != TargetSystemType.Auto ? spec.SystemType : Detect(spec.Path);

    /// <summary>The type's preset with the spec's overrides applied (-1 = none; block size and parallelism ignore 0 or less).</summary>
    public static TargetTuning Resolve(TargetSpec spec)
    {
        var t = Preset(ResolveSystemType(spec));
        return new TargetTuning(
            spec.BlockSizeKBOverride > 0 ? (int)Math.Min(spec.BlockSizeKBOverride * 1024L, int.MaxValue) : t.BufferSizeBytes,
            spec.ParallelismOverride > 0 ? spec.ParallelismOverride : t.Parallelism,
            spec.MaxRetriesOverride >= 0 ? spec.MaxRetriesOverride : t.MaxRetries,
            spec.RetryDelayMsOverride >= 0 ? spec.RetryDelayMsOverride : t.RetryInitialDelayMs);
    }

    public static TargetSystemType Detect(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return Fallback;
        if (path.StartsWith(@"\\", StringComparison.Ordinal) || path.StartsWith("//", StringComparison.Ordinal))
            return TargetSystemType.Network;
        try
        {
            var full = Path.GetFullPath(path);
            return OperatingSystem.IsLinux() ? DetectLinux(full) : DetectByDrive(full);
        }
        catch (Exception)
        {
            return Fallback;
        }
    }

    private static TargetSystemType DetectByDrive(string fullPath)
    {
        var root = Path.GetPathRoot(fullPath);
        if (string.IsNullOrEmpty(root)) return Fallback;
        return new DriveInfo(root).DriveType switch
        {
            DriveType.Network => TargetSystemType.Network,
            DriveType.Removable => TargetSystemType.Usb,
            _ => Fallback,
        };
    }

    /// <summary>The mount holding the path (longest mount point prefix), then its block device in /sys.</summary>
    private static TargetSystemType DetectLinux(string fullPath)
    {
        string? device = null, fsType = null;
        var best = -1;
        foreach (var line in File.ReadLines("/proc/mounts"))
        {
            var f = line.Split(' ');
            if (f.Length < 3) continue;
            var mount = f[1].Replace("\\040", " ");
            var under = mount == "/" || fullPath == mount || fullPath.StartsWith(mount + "/", StringComparison.Ordinal);
            if (!under || mount.Length <= best) continue;
            best = mount.Length;
            device = f[0];
            fsType = f[2];
        }
        if (fsType is null || device is null) return Fallback;
        if (NetworkFileSystems.Contains(fsType) || device.StartsWith("//", StringComparison.Ordinal)) return TargetSystemType.Network;
        if (!device.StartsWith("/dev/", StringComparison.Ordinal)) return Fallback;

        var sys = "/sys/class/block/" + Path.GetFileName(device);
        // A partition's queue/removable entries sit on its parent disk.
        var disk = File.Exists(sys + "/queue/rotational") ? sys : sys + "/..";
        if (!File.Exists(disk + "/queue/rotational")) return Fallback;
        var link = Directory.ResolveLinkTarget(sys, returnFinalTarget: true)?.FullName ?? "";
        if (link.Contains("/usb", StringComparison.Ordinal) || ReadFlag(disk + "/removable")) return TargetSystemType.Usb;
        return ReadFlag(disk + "/queue/rotational") ? TargetSystemType.LocalHdd : TargetSystemType.LocalSsd;
    }

    private static bool ReadFlag(string file) => File.Exists(file) && File.ReadAllText(file).Trim() == "1";
}
