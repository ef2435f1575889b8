using System.Runtime.InteropServices;

namespace PelvoVo.Helpers;

/// <summary>
/// Пути программы. Настройки пользователя лежат в SettingsPath (ClearCredentials удаляет эту
/// папку целиком), старые версии хранили их в общей папке CommonApplicationData/CalteVo.
/// </summary>
public class Paths
{
    private static readonly string Exe = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? ".exe" : "";

    public static string SettingsPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), "CalteVo");

    public static string ToolsPath => Path.Combine(AppContext.BaseDirectory, "tools");

    /// <summary>UID подключенного ГУ, известен после идентификации.</summary>
    public static string HuId { get; set; }

    private static string OldSettingsPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData, Environment.SpecialFolderOption.DoNotVerify), "CalteVo");

    public string AdbPath => Path.Combine(ToolsPath, "adb" + Exe);
    public string TempPath => Path.Combine(Path.GetTempPath(), "CalteVo");
    public string AndroidTempPath => "/data/local/tmp";
    /// <summary>Папка apk рядом с программой: APK для установки из меню.</summary>
    public string ApkFolderPath => Path.Combine(AppContext.BaseDirectory, "apk");
    public string AppPath => Path.Combine(AppContext.BaseDirectory, "CalteVo" + Exe);
    public string UpdaterPath => Path.Combine(AppContext.BaseDirectory, "Updater" + Exe);
    public string TokenFilePath => Path.Combine(SettingsPath, "token");
    public string EulaPath => Path.Combine(SettingsPath, "eula");
    public string UserSettingsPath => Path.Combine(SettingsPath, "settings.json");
    public string OldTokenPath => Path.Combine(OldSettingsPath, "token");
    public string OldEulaPath => Path.Combine(OldSettingsPath, "eula");
    public static string LogPath => Path.Combine(SettingsPath, "log.txt");
}
