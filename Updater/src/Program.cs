using PelvoVo.Cars;
using PelvoVo.Helpers;
using PelvoVo.Helpers.Menus;
using PelvoVo.Models;
using PelvoVo.Services;
using Microsoft.Extensions.DependencyInjection;
using System.CommandLine;
using System.Diagnostics;
using System.Runtime.InteropServices;

internal static class UpdaterProgram {

    public static async Task Main(string[] args) {
        try {
            var services = new ServiceCollection();
            ConfigureServices(services);
            var rootCommand = new RootCommand("CalteVo Updater");
            var forceUpdateOption = new Option<bool>(
                ["--force", "-f"],
                "Force update to the latest version");

            rootCommand.AddOption(forceUpdateOption);
            rootCommand.SetHandler(async (force) => {
                if (force) {
                    var app = services.BuildServiceProvider().GetRequiredService<UpdaterApp>();
                    app.ForceUpdate();
                } else {
                    var app = services.BuildServiceProvider().GetRequiredService<UpdaterApp>();
                    app.RunApp();
                }
            }, forceUpdateOption);

            await rootCommand.InvokeAsync(args);
        } catch (Exception e) {
            Console.WriteLine(e);
            throw;
        }
    }

    private static void ConfigureServices(IServiceCollection services) {
        services.AddSingleton<Paths>();
        services.AddSingleton<LogHelper>();
        // сервисы подключения
        services.AddSingleton<AdbService>();
        services.AddSingleton<AppService>();
        services.AddSingleton<CarService>();
        services.AddSingleton<HeadunitService>();

        // Меню
        services.AddSingleton<Menu>();

        // Модели команд
        services.AddTransient<ApiClient>();

        // Информация/договор
        services.AddSingleton<User>();

        // Функции Мастера
        services.AddSingleton<Master>();

        // Подменю
        services.AddSingleton<App>();
        services.AddSingleton<Car>();
        services.AddSingleton<Certificate>();
        services.AddSingleton<Job>();
        services.AddSingleton<Payment>();
        services.AddSingleton<Apk>();

        // Главные меню
        services.AddTransient<GeneralMenu>();
        services.AddTransient<Cs35Menu>();

        // Функции машины
        services.AddTransient<EllanoBaseCar>();
        services.AddTransient<EllanoCS35>();


        services.AddSingleton<UpdaterApp>();
    }
}

public class UpdaterApp {
    private Paths _paths;
    private readonly ApiClient _apiClient;

    public UpdaterApp(ApiClient apiClient, Paths paths) {
        _paths = paths;
        _apiClient = apiClient;
    }

    public void RunApp() {
        ConsoleHelper.ContextWindow("Программа обновления", ConsoleColor.White, ConsoleColor.White, centerTitle: true, includeMargins: true);
    }

    public void ForceUpdate() {
        ConsoleHelper.WriteColored("Старт обновления.", true);
        var serverUrl = Config.GetValue<string>("Server:URL");
        // Определяем платформу, на которой запущено приложение
        string platform = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "win" :
                          RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? "osx" :
                          RuntimeInformation.IsOSPlatform(OSPlatform.Linux) ? "linux" : "unknown";

        // Определяем архитектуру (x64, arm64 и т.д.)
        string arch = RuntimeInformation.ProcessArchitecture.ToString().ToLower();
        string exeExtension = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? ".exe" : "";
        // Формируем URL
        var appUrl = $"{serverUrl}/client/updates/application/app_latest_{platform}_{arch}{exeExtension}";
        Console.WriteLine(appUrl);
        // Программа заменяется только скачанным файлом: если загрузка не удалась, остается прежняя
        var newAppPath = _paths.AppPath + ".new";
        if (!_apiClient.DownloadFileAsync(appUrl, newAppPath).GetAwaiter().GetResult()) return;
        File.Delete(_paths.AppPath);
        File.Move(newAppPath, _paths.AppPath);
        // Скачанный файл на Linux/macOS без бита запуска не стартует
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(_paths.AppPath, File.GetUnixFileMode(_paths.AppPath) | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute);
        Process.Start(_paths.AppPath);
    }
}
