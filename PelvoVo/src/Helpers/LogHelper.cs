namespace PelvoVo.Helpers;

/// <summary>
/// Пишет журнал в файл в папке настроек. Уровни: "I" — информация, "D" — отладка, "EX" — исключение.
/// </summary>
public class LogHelper
{
    private const long MaxLogSize = 5 * 1024 * 1024;
    private static readonly object Sync = new();

    public void Log(string message, string level = "I")
    {
        lock (Sync)
        {
            try
            {
                Directory.CreateDirectory(Paths.SettingsPath);
                File.AppendAllText(Paths.LogPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [{level}] {message}{Environment.NewLine}");
            }
            catch (IOException)
            {
                // Журнал не должен останавливать работу программы
            }
        }
    }

    /// <summary>При старте: журнал больше MaxLogSize переносится в log.old.txt, и новый начинается с нуля.</summary>
    public static void ManageLogFile()
    {
        var log = Paths.LogPath;
        if (!File.Exists(log) || new FileInfo(log).Length < MaxLogSize) return;
        File.Move(log, Path.ChangeExtension(log, ".old.txt"), true);
    }
}
