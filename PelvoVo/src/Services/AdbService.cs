using System.Diagnostics;
using PelvoVo.Helpers;

namespace PelvoVo.Services;

/// <summary>
/// Runs adb as a child process, targeting the selected device with -s when one is set. Failures
/// come back as null rather than as exceptions.
/// </summary>
public class AdbService
{
    private readonly LogHelper _logHelper;
    private readonly Paths _path;
    /// <summary>
    /// Read when the instance is created, before the constructor's null check runs.
    /// </summary>
    private readonly string _adbPassword = Config.GetValue("Adb:password")!;
    // Устройство, выбранное пользователем: все команды adb идут на него через -s
    private string _selectedDevice;

    public AdbService(LogHelper logHelper, Paths path)
    {
        // Only a missing value is reported. An empty value passes and turns off the password step
        // in Execute.
        if (_adbPassword is null)
        {
            ConsoleHelper.Error("Ошибка adb пароля. Проверьте config.ini", ConsoleColor.Red, ConsoleColor.Black);
            ConsoleHelper.ExitOnAnyKey();
        }

        _logHelper = logHelper;
        _path = path;
    }

    public void SetAdbPath(string path)
    {
        var currentPath = Environment.GetEnvironmentVariable("PATH", EnvironmentVariableTarget.Process);
        // Appends with ";", the Windows PATH separator. Each call appends again.
        var newPath = currentPath + ";" + path;
        Environment.SetEnvironmentVariable("PATH", newPath, EnvironmentVariableTarget.Process);
    }


    public string Execute(string command, bool debug = false, bool root = false,
        bool returnErrors = false)
    {
        // Each of these calls Execute itself without root, so a root command runs two extra adb
        // processes first. Their results are ignored.
        if (root)
        {
            RootStatus();
            RemountStatus();
        }

        try
        {
            _logHelper.Log("Command: " + command, "D");

            using var process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = _path.AdbPath,
                    Arguments = _selectedDevice == null ? command : $"-s {_selectedDevice} {command}",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    RedirectStandardInput = !string.IsNullOrEmpty(_adbPassword),
                    UseShellExecute = false,
                    CreateNoWindow = true
                }
            };

            process.Start();

            // Only commands containing "shell" get the password. Closing stdin afterwards gives
            // adb end of input instead of leaving it waiting.
            if (!string.IsNullOrEmpty(_adbPassword) && command.Contains("shell"))
            {
                process.StandardInput.WriteLine(_adbPassword);
                process.StandardInput.Flush();
                process.StandardInput.Close();
            }

            // stderr читается параллельно: иначе adb, заполнив его буфер, ждет вечно
            var errorTask = process.StandardError.ReadToEndAsync();
            var output = process.StandardOutput.ReadToEnd();
            var error = errorTask.GetAwaiter().GetResult();
            process.WaitForExit();
            _logHelper.Log(output, "D");
            _logHelper.Log(error, "D");

            if (debug)
            {
                Console.WriteLine("Output: " + output);
                Console.WriteLine("Error: " + error);
            }

            if (process.ExitCode != 0)
            {
                if (returnErrors)
                {
                    // With returnErrors, a failure returns both streams joined by " + " instead of
                    // null.
                    return output + " + " + error;
                }

                // The verify-password prompt is never reported. Other failures are shown only when
                // debug is set.
                if (!error.Contains("please input verify password")
                    && !output.Contains("please input verify password")
                    && debug)
                {
                    ConsoleHelper.Error(output + error, ConsoleColor.Red, ConsoleColor.Black);
                    ConsoleHelper.ContinueOnAnyKey();
                }
            }

            // Success returns trimmed output, so an empty reply is "" and only failure gives null.
            return process.ExitCode == 0 ? output.Trim() : null;
        }
        catch (Exception e)
        {
            Console.WriteLine("Error executing ADB: " + e.Message);
            return null;
        }
    }

    public string Shell(string command, bool debug = false, bool root = false, bool returnErrors = false)
    {
        command = "shell " + command;
        if (debug)
        {
            Console.WriteLine("Shell Command: " + command);
        }

        return Execute(command, debug, root, returnErrors);
    }

    public string Devices()
    {
        var result = Execute("devices");
        if (result != null)
        {
            var lines = result.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries);
            if (lines.Length == 1)
            {
                return null;
            }

            return lines[1];
        }

        return null;
    }

    /// <summary>Строки "serial<TAB>state" из вывода adb devices.</summary>
    public List<string> ListDevices()
    {
        var result = Execute("devices");
        if (result == null) return new List<string>();
        // Skip(1) drops the header, and requiring a tab keeps only "serial<TAB>state" lines.
        return result.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries)
            .Skip(1)
            .Where(line => line.Contains('\t'))
            .ToList();
    }

    public void SetSelectedDevice(string id)
    {
        _selectedDevice = id;
    }

    public string SelectedDevice => _selectedDevice;

    public static string GetDeviceState(string device)
    {
        if (string.IsNullOrEmpty(device)) return null;
        var parts = device.Split('\t');
        return parts.Length > 1 ? parts[1].Trim() : null;
    }

    public static string FormatDeviceLabel(string device)
    {
        var state = GetDeviceState(device) switch
        {
            "device" => "готово к работе",
            "unauthorized" => "не авторизовано",
            "offline" => "не в сети",
            var other => other ?? "неизвестно"
        };
        // GetDeviceId returns null for offline lines, so the label falls back to the text before
        // the first tab.
        return $"{GetDeviceId(device) ?? device.Split('\t')[0]} — {state}";
    }

    public static string GetDeviceId(string device)
    {
        if (string.IsNullOrEmpty(device)) return null;
        // Any line containing "offline", even within the serial, yields null.
        if (device.Contains("offline")) return null;
        return device.Split('\t')[0];
    }


    /// <summary>
    /// timeout counts one-second sleeps and does not include adb call time. The default gives about
    /// 30 polls.
    /// </summary>
    public void WaitForDevice(int timeout = 30)
    {
        var timer = 0;
        // Devices() uses the first listed device, not the one set with SetSelectedDevice.
        var device = GetDeviceId(Devices());
        _logHelper.Log(device, "D");
        while (device == null)
        {
            device = GetDeviceId(Devices());
            Thread.Sleep(1000);
            timer++;
            if (timer >= timeout)
            {
                Console.Clear();
                ConsoleHelper.Error("Невозможно подключиться к устройству! Проверьте, установлен ли драйвер и обнаружено ли устройство \nв диспетчере устройств. Затем попробуйте подключиться снова.", ConsoleColor.Red, ConsoleColor.Black);
                ConsoleHelper.ExitOnAnyKey();
            }
            else
            {
                Console.Write($"\rОжидание устройства... ({timer})");
            }
        }

        Console.Clear();
    }

    public bool RootStatus()
    {
        var result = Execute("root");
        if (result == null) return false;
        // Success is detected only from these adb message texts.
        return result.Contains("adbd is already running as root") || result.Contains("restarting adbd as root");
    }

    public bool RemountStatus()
    {
        var result = Execute("remount");
        if (result == null) return false;
        return result.Contains("remount succeeded");
    }

    public bool Push(string from, string to)
    {
        if (!to.StartsWith('/'))
        {
            ConsoleHelper.Error("[_to] Неверный путь. Путь должен начинатсья с \"/\"", ConsoleColor.Red, ConsoleColor.Black);
            return false;
        }
        var result = Execute($"push \"{from}\" \"{to}\"");
        if (result != null)
        {
            return true;
        }

        return false;
    }

    public void MkDir(string directory, bool su = false)
    {
        // returnErrors makes a failed mkdir return its text so that "File exists" can be found.
        // Any other error is dropped.
        var result = Shell((su) ? $"echo 'mkdir {directory}' | su" : $"mkdir {directory}", false, false, true);
        if (result == null) return;
        if (!result.Contains("File exists")) return;
        var dirName = directory.Split('/').Last();
        Console.WriteLine($"Папка {dirName} уже существует. Рекомендуется после установки перезагрузить ГУ");
    }
}
