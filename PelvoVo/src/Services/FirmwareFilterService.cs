namespace PelvoVo.Services;

public class FirmwareFilterService
{
    static readonly List<string> RootFw =
    [
        "OS_S111MCA_CA1.0_001045_20220908",
        "OS_S111MCA_CA1.0_001045_20211030",
        "SWC.203",
        "SWC.569"
    ];

    static readonly List<string> UnsignedInstall = [
        "SWC.203",
        "SWC.569",
    ];

    // Прошивки, для которых сервер разрешает установку неподписанных APK
    private HashSet<string> _unsignedFirmwares = new(StringComparer.OrdinalIgnoreCase);

    public void PrepareHashSet(IEnumerable<Models.Firmware.FirmwareData> firmwareData)
    {
        _unsignedFirmwares = firmwareData
            .Where(fw => fw.InstallMode == "unsigned")
            .Select(fw => fw.Firmware)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>"unsigned" — ГУ принимает неподписанные APK, иначе "signed".</summary>
    public string ResolveInstallMode(string firmware)
    {
        return _unsignedFirmwares.Any(fw => firmware.StartsWith(fw, StringComparison.OrdinalIgnoreCase)) || HasUnsignedInstall(firmware)
            ? "unsigned"
            : "signed";
    }

    public static bool IsRootDevice(string firmware) => RootFw != null && RootFw.Any(root => firmware.StartsWith(root, StringComparison.OrdinalIgnoreCase));
    public static bool HasUnsignedInstall(string firmware) => UnsignedInstall != null && UnsignedInstall.Any(fw => firmware.StartsWith(fw, StringComparison.OrdinalIgnoreCase));
}
