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

    public static bool IsRootDevice(string firmware) => RootFw != null && RootFw.Any(root => firmware.StartsWith(root, StringComparison.OrdinalIgnoreCase));
    public static bool HasUnsignedInstall(string firmware) => UnsignedInstall != null && UnsignedInstall.Any(fw => firmware.StartsWith(fw, StringComparison.OrdinalIgnoreCase));
}
