using System.Diagnostics;
using System.Runtime.InteropServices;
using PelvoVo.Helpers;
using PelvoVo.Models;

namespace PelvoVo.Services;

/// <summary>
/// Local state and updates: stored credentials, the EULA flag, and version checks that can hand
/// over to the Updater and end this process.
/// </summary>
public class AppService(App app, Paths paths, LogHelper log, ApiClient apiClient)
{
    public string AppVersion;
    private string _updaterVersion;


    public void SetAppVersion(string version)
    {
        AppVersion = version;
    }

    public (string Email, string Password, string Token)? LoadCredentials()
    {
        try
        {
            if (!File.Exists(paths.TokenFilePath))
                return null;

            var credentials = File.ReadAllText(paths.TokenFilePath).Trim();
            if (string.IsNullOrWhiteSpace(credentials))
                return null;

            // Почта до первого двоеточия, токен после последнего: пароль может содержать двоеточие
            var parts = credentials.Split(":");
            // Fewer than three parts is treated as no saved credentials. Example: "a@b:p:q:t"
            // gives 4 parts, password "p:q" and token "t".
            if (parts.Length < 3)
                return null;

            return (parts[0], string.Join(":", parts[1..^1]), parts[^1]);
        }
        catch (IOException e)
        {
            ConsoleHelper.Error($"Невозможно прочитать данные пользователя. Ошибка: {e.Message}", ConsoleColor.Red,
                ConsoleColor.Black);
            return null;
        }
    }

    public (string Email, string Password, string Token)? SaveCredentials(string email, string password, string token)
    {
        try
        {
            // Stored as plain "email:password:token", the layout LoadCredentials splits.
            string credentials = $"{email}:{password}:{token}";
            // Файл с паролем доступен только владельцу: права ставятся до записи данных (в Windows
            // папка настроек и так лежит в профиле пользователя)
            if (!OperatingSystem.IsWindows())
            {
                File.WriteAllText(paths.TokenFilePath, "");
                File.SetUnixFileMode(paths.TokenFilePath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            }
            File.WriteAllText(paths.TokenFilePath, credentials);
            return (email, password, token);
        }
        catch (Exception e)
        {
            ConsoleHelper.Error($"Невозможно сохранить данные пользователя. Ошибка: {e.Message}", ConsoleColor.Red,
                ConsoleColor.Black);
            return null;
        }
    }

    public void CheckUpdates()
    {
        // Blocks on the async call.
        var versions = app.GetVersionAsync().GetAwaiter().GetResult();
        var appMinCode = versions.Application.MinCode;
        var appLatestCode = versions.Application.LatestCode;
        // An unset AppVersion yields 0, which is below any positive MinCode and forces the update.
        var appVersionCode = GenerateVersionCode(AppVersion);

        //! критический
        if (appVersionCode < appMinCode)
        {
            ConsoleHelper.ContextWindow($"Ваша версия v.{AppVersion} устарела. Сейчас начнется обновление до v.{versions.Application.LatestVersion}", ConsoleColor.DarkRed, ConsoleColor.Red);
            
            //! Файл Updater не найден
            if (!File.Exists(paths.UpdaterPath))
            {
                ConsoleHelper.Error($"Файл {paths.UpdaterPath} не найден", ConsoleColor.Red, ConsoleColor.Black);
                ConsoleHelper.ExitOnAnyKey();
            }

            StartUpdateProcess();
            return;
        }

        //! Не критический
        if (appVersionCode < appLatestCode)
        {
            string menuTitle = $"Вышла новая версия v.{versions.Application.LatestVersion}. Ваша версия v{AppVersion}";
            var menu = new Dictionary<string, string>
            {
                ["1"] = "Обновить",
                ["2"] = "Отложить"
            };
            // Any answer other than "1" postpones the update until the next CheckUpdates call.
            if (Menu.CreateMenu(menuTitle, menu) == "1")
            {
                StartUpdateProcess();
            }
        }
    }

    private void StartUpdateProcess()
    {
        if (!File.Exists(paths.UpdaterPath))
        {
            ConsoleHelper.Error($"Файл {paths.UpdaterPath} не найден", ConsoleColor.Red, ConsoleColor.Black);
            ConsoleHelper.ExitOnAnyKey();
        }
        // This process exits right after starting the Updater, without waiting for it.
        Process.Start(paths.UpdaterPath, "-f");
        Environment.Exit(0);
    }

    private int GenerateVersionCode(string version)
    {
        // Непрочитанная версия (Updater не запустился или ничего не вывел) считается самой старой
        if (string.IsNullOrEmpty(version)) return 0;
        string versionCode = "";
        var versionPart = version.Split('.');
        for (int i = 0; i < versionPart.Length; i++)
        {
            if (i == 0)
            {
                versionCode = versionPart[i];
                continue;
            }

            switch (versionPart[i].Length)
            {
                case 1:
                    versionCode += "00" + versionPart[i];
                    break;
                case 2:
                    versionCode += "0" + versionPart[i];
                    break;
                case 3:
                    versionCode += versionPart[i];
                    break;
            }
        }

        return int.Parse(versionCode);
    }

    public void RestoreOldTokenData()
    {
        if (File.Exists(paths.OldTokenPath))
        {
            // Overwrite is true, so data from the old locations replaces any current file.
            File.Copy(paths.OldTokenPath, paths.TokenFilePath, true);
        }

        if (File.Exists(paths.OldEulaPath))
        {
            File.Copy(paths.OldEulaPath, paths.EulaPath, true);
        }
    }

    public void ShowEula()
    {
        string eulaText = @"### 1. Общие положения
Настоящее Пользовательское соглашение (далее – «Соглашение») регулирует условия использования программы, позволяющей устанавливать приложения в головное устройство автомобилей марки Ellano, а также запускать скрытые приложения, скрывать установленные приложения или отображать их вновь (далее – «Программа»). Используя Программу, Вы соглашаетесь с условиями данного Соглашения.

### 2. Цели использования
Программа создана исключительно для исследования и демонстрации скрытых возможностей головных устройств автомобилей Ellano. Разработчик не несет ответственности за любые последствия, возникающие в результате использования Программы.

### 3. Платное использование
##  3.1. Программа предоставляется бесплатно, однако содержит дополнительный платный функционал. Оплата за использование платных возможностей осуществляется добровольно в соответствии с предложенными методами платежа. Оплата не гарантирует бесперебойную работу всех платных функций и не предоставляет права на возврат средств за неполную или неудовлетворительную функциональность.
##  3.2. Разработчик оставляет за собой право изменять стоимость Программы и условия оплаты в любое время без предварительного уведомления.

### 4. Ограничения и риски
##  4.1. Использование Программы может привести к отмене гарантии на головное устройство вашего автомобиля. Вы признаете, что использование Программы осуществляется на Ваш страх и риск.
##  4.2. Пользователь принимает и осознает риски, связанные с установкой приложений через Программу, включая, но не ограничиваясь, следующими: переполнение памяти устройства, отказ загрузки головного устройства, обновление прошивки с установленными сторонними приложениями, а также установка приложений иными способами поверх предложенного метода через Программу.
##  4.3. Разработчик не несет ответственности за любой ущерб, причиненный в результате неправильного использования Программы, включая, но не ограничиваясь, повреждением программного обеспечения, аппаратного обеспечения, утратой данных или иными убытками, вызванными нарушением инструкции по эксплуатации или некорректной установкой приложений.

### 5. Отказ от ответственности
##  5.1. Разработчик настоящей Программы не имеет отношения к компании Ellano Auto или ее филиалам. Все права на товарные знаки, логотипы и другую интеллектуальную собственность, связанную с автомобилями Ellano, принадлежат соответствующим владельцам.
##  5.2. Программа предоставляется «как есть», и разработчик не дает никаких гарантий, явных или подразумеваемых, относительно ее функциональности или пригодности для конкретных целей.

### 6. Изменения в Соглашении
Разработчик оставляет за собой право в любое время изменять условия настоящего Соглашения. Изменения вступают в силу с момента публикации обновленной версии Соглашения на сайте или в Программе.

### 7. Контактная информация
Все вопросы, касающиеся использования Программы, Вы можете направить на электронную почту support@appsupport.example.

### 8. Применимое право
Используя Программу, Вы подтверждаете, что прочитали, поняли и согласны с условиями данного Соглашения.

Дата последнего обновления: 22.04.2025
::green::Y: Согласен::/:: | ::red::Любая клавиша: Закрыть приложение::/::";
        
        if (File.Exists(paths.EulaPath))
        {
            // Only a first line of exactly "1", after trimming, counts as accepted. First() throws
            // on an empty file.
            if (File.ReadLines(paths.EulaPath).First().Trim() == "1")
                return;
        }
        else
        {
            Directory.CreateDirectory(Paths.SettingsPath);
        }

        // The option list is empty because the choices are written into the prompt text itself.
        var menu = new Dictionary<string, string>();

        var choose = Menu.CreateMenu("Условие соглашения", menu, eulaText);
        // Only "y", "yes" or "Y" accept. "Yes" or "YES" close the app.
        if (choose is "y" or "yes" or "Y")
        {
            File.WriteAllText(paths.EulaPath, "1");
        }
        else
        {
            Environment.Exit(0);
        }
    }

    /// <summary>
    /// Replaces the Updater binary only when its version is below the server's MinCode. Versions
    /// between MinCode and LatestCode are kept.
    /// </summary>
    public void UpdaterUpdate()
    {
        if(!File.Exists(paths.UpdaterPath))
        {
            ConsoleHelper.Error("Updater удален. Программа не будет обновляться.", ConsoleColor.Red, ConsoleColor.Black);
            ConsoleHelper.ContinueOnAnyKey();
            return;
        }
        
        log.Log("UpdaterUpdate запущен", "D");
        var versions = app.GetVersionAsync().GetAwaiter().GetResult();
        var serverMinCode = versions.Updater.MinCode;
        var serverLatestCode = versions.Updater.LatestCode;
        log.Log($"Server Version: {serverMinCode} - {serverLatestCode}", "D");

        
        _updaterVersion = GetUpdaterVersion();
        // A null version from GetUpdaterVersion maps to 0, so an Updater that cannot report its
        // version is replaced whenever MinCode is positive.
        int updaterVersionCode = GenerateVersionCode(_updaterVersion);
        log.Log($"Version: {updaterVersionCode} - {_updaterVersion}", "D");

        if (updaterVersionCode < serverMinCode)
        {
            ConsoleHelper.ContextWindow($"Версия Апдейтера v.{_updaterVersion} устарела. Сейчас начнется обновление до v.{versions.Updater.LatestVersion}", ConsoleColor.DarkRed, ConsoleColor.Red);
            
            if (!File.Exists(paths.UpdaterPath))
            {
                ConsoleHelper.Error($"Файл {paths.UpdaterPath} не найден", ConsoleColor.Red, ConsoleColor.Black);
                ConsoleHelper.ExitOnAnyKey();
            }
            ConsoleHelper.WriteColored("Старт обновления.", true);
            
            var serverUrl = Config.GetValue<string>("Server:URL");
            var os = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "win" :
                RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? "osx" :
                RuntimeInformation.IsOSPlatform(OSPlatform.Linux) ? "linux" : "unknown";
            log.Log("Get Erchitecture", "D");
            // The enum name is lowercased, for example X64 gives "x64" and Arm64 gives "arm64".
            var architecture = RuntimeInformation.ProcessArchitecture.ToString().ToLower();
            var exe = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? ".exe" : "";
            log.Log("Gen file name", "D");
            // Example: on Windows x64 the URL ends in "updater_latest_win_x64.exe".
            var updaterUrl = $"{serverUrl}/client/updates/updater/updater_latest_{os}_{architecture}{exe}";
            // Прежний Updater заменяется только скачанным файлом: если загрузка не удалась, он остается
            var newUpdaterPath = paths.UpdaterPath + ".new";
            if (!apiClient.DownloadFileAsync(updaterUrl, newUpdaterPath).GetAwaiter().GetResult()) return;
            // File.Move without overwrite throws when the target exists, so the old file is
            // deleted first.
            File.Delete(paths.UpdaterPath);
            File.Move(newUpdaterPath, paths.UpdaterPath);
            // Скачанный файл на Linux/macOS без бита запуска не стартует
            if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(paths.UpdaterPath, File.GetUnixFileMode(paths.UpdaterPath) | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute);
            ConsoleHelper.ContextWindow("Готово", ConsoleColor.Green, ConsoleColor.Green);
        }
    }
    public string GetUpdaterVersion()
    {
        try
        {
            using Process process = new Process();
            ProcessStartInfo startInfo = new ProcessStartInfo
            {
                FileName = paths.UpdaterPath,
                Arguments = "--version",
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };

            process.StartInfo = startInfo;
            process.Start();

            // Reading stdout to the end before WaitForExit keeps a full output pipe from blocking
            // both processes.
            string output = process.StandardOutput.ReadToEnd();
        
            process.WaitForExit();
            // This sets this application's exit code, not the Updater's. The Updater's own result
            // is not checked.
            Environment.ExitCode = 0;
            return output.Trim();
        }
        catch (Exception e)
        {
            Console.WriteLine($"Ошибка: {e.Message}");
        }
        // Reached when the Updater cannot be started, and callers get null.
        return null;
    }
}
