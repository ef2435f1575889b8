/*
 * Entry point that registers the program's services in a dependency-injection container and
 * defines three boolean command-line flags. Depending on which flag is set, it builds a provider
 * and starts CalteVoApp on the normal or master path. Flags are tested in a fixed order, so clear
 * wins over root and root over master, and with none set the normal run starts. Any exception
 * escaping the command is printed and then rethrown.
 */
using PelvoVo.Cars;
using System.CommandLine;
using PelvoVo.Helpers;
using PelvoVo.Helpers.Menus;
using PelvoVo.Models;
using Microsoft.Extensions.DependencyInjection;
using PelvoVo.Services;
using CalteVo.Services;

namespace CalteVo.Legacy;

static class Program
{
    public static async Task Main(string[] args)
    {
        try
        {
            var services = new ServiceCollection();
            ConfigureServices(services);

            var rootCommand = new RootCommand("CalteVo App");

            // Each option accepts a long and a short alias, and a bool option is true when
            // present.
            var clearOption = new Option<bool>(
                new[] { "--clear", "-c" },
                 "Удалить кэш приложение. Выполните перед удалением папки с программой. Так же полезно, если вы хотите сменить пользователя.");
            
            var rootOption = new Option<bool>(
                new[] { "--root", "-r" },
                "Запуск приложения с поддержкой root функций (Если root доступен в ГУ)");
            
            var masterOption = new Option<bool>(
                new[] { "--master", "-m" },
                "Вход в мастер-аккаунт");

            rootCommand.AddOption(clearOption);
            rootCommand.AddOption(rootOption);
            rootCommand.AddOption(masterOption);

            // The lambda parameters bind by position to the options listed after it, so that list
            // must stay in the order clear, root, master.
            rootCommand.SetHandler(async (clear, root, master) =>
            {
                if (clear)
                {
                    Console.WriteLine("Очистка кэша...");
                }
                else if (root)
                {
                    Console.WriteLine("Запуск с root-правами...");
                }
                else if (master)
                {
                    Console.WriteLine("Вход в мастер-аккаунт...");
                    // The provider is built inside the branch, so only the master and default
                    // branches create any services, and each build gets its own singletons.
                    var app = services.BuildServiceProvider().GetRequiredService<CalteVoApp>();
                    await app.MasterRunAsync();
                }
                else
                {
                    var app = services.BuildServiceProvider().GetRequiredService<CalteVoApp>();
                    await app.RunAsync();
                }
            }, clearOption, rootOption, masterOption);

            await rootCommand.InvokeAsync(args);
        }
        catch (Exception err)
        {
            Console.WriteLine(err);
            // A bare throw keeps the original stack trace after the message is printed.
            throw;
        }
    }

    private static void ConfigureServices(IServiceCollection services)
    {
        // Регистрация утилитных классов
        services.AddSingleton<Paths>();
        services.AddSingleton<LogHelper>();
        services.AddSingleton<AdbService>();
        services.AddSingleton<AppService>();
        services.AddSingleton<CarService>();
        services.AddSingleton<HeadunitService>();
        services.AddSingleton<NetworkService>();
        services.AddSingleton<Menu>();

        // ApiClient is transient, so every consumer gets a separate instance.
        services.AddTransient<ApiClient>();

        // Регистрация моделей
        services.AddSingleton<User>();
        services.AddSingleton<Master>();
        services.AddSingleton<App>();
        services.AddSingleton<Car>();
        services.AddSingleton<Certificate>();
        services.AddSingleton<Job>();
        services.AddSingleton<Payment>();
        services.AddSingleton<Apk>();
        services.AddSingleton<FirmwareFilterService>();
        services.AddSingleton<MasterAccountService>();

        // The menus are transient but CalteVoApp is a singleton, so the GeneralMenu and MasterMenu
        // it receives live as long as the app does.
        services.AddTransient<GeneralMenu>();
        services.AddTransient<Cs35Menu>();
        services.AddTransient<UnisMenu>();
        services.AddTransient<MasterMenu>();

        services.AddTransient<EllanoBaseCar>();
        services.AddTransient<EllanoCS35>();
        services.AddTransient<EllanoUnis>();

        // Регистрация основного приложения
        services.AddSingleton<CalteVoApp>();
    }
}
