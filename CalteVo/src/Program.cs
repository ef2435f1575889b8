using PelvoVo.Helpers;
using PelvoVo.Models;
using PelvoVo.Services;
using PelvoVo.Helpers.Menus;
using PelvoVo.Cars;
using CalteVo.Services;
using Microsoft.Extensions.DependencyInjection;
using Spectre.Console;
using System.CommandLine;

namespace CalteVo
{
    static class Program
    {
        public static async Task Main(string[] args)
        {
            // This must run before any console output, including the icon set and error rendering
            // below.
            ConsoleHelper.FixConsoleEncoding();
            // Icons are picked from the raw arguments before command-line parsing, so they apply
            // to every mode and to the error path.
            UiTheme.ApplyIconSet(UiTheme.ResolveIconSet(args));
            try
            {
                await RunAsync(args);
            }
            catch (Exception ex)
            {
                // Any exception from any mode ends up here. Waiting for a key keeps the message
                // visible before the process exits.
                AnsiConsole.WriteException(ex, ExceptionFormats.ShortenPaths | ExceptionFormats.ShortenTypes);
                ConsoleHelper.ExitOnAnyKey();
            }
        }

        private static async Task RunAsync(string[] args)
        {
            var services = new ServiceCollection();
            ConfigureServices(services);

            var rootCommand = new RootCommand("CalteVo App")
            {
                new Option<bool>(aliases: ["--clear", "-c"], "Удалить данные пользователя. Выполните, если вы хотите сменить пользователя."),
                new Option<bool>(aliases: ["--root", "-r"], "Запуск приложения с поддержкой root функций (Если root доступен в ГУ)"),
                new Option<bool>(aliases: ["--master", "-m"], "Вход в мастер-аккаунт"),
            };

            // Options are fetched by position, so this order must match the initializer above:
            // clear, root, master. Reordering the list without updating these indices would bind
            // the wrong switch.
            var clearOption = (Option<bool>)rootCommand.Options[0];
            var rootOption = (Option<bool>)rootCommand.Options[1];
            var masterOption = (Option<bool>)rootCommand.Options[2];

            // Only one branch runs. When switches are combined, clear wins over root, and root
            // wins over master.
            rootCommand.SetHandler(async (clear, root, master) =>
            {
                if (clear)
                {
                    AnsiConsole.MarkupLine("[orange3]Удаление данных пользователя…[/]");
                    // Each branch builds its own provider. Only one runs per invocation, so every
                    // singleton is created once per run.
                    await services.BuildServiceProvider().GetRequiredService<CalteVoApp>().ClearCredentials();
                }
                else if (root)
                {
                    AnsiConsole.MarkupLine("[orange3]Запуск с root-правами…[/]");
                }
                else if (master)
                {
                    AnsiConsole.MarkupLine("[orange3]Вход в мастер-аккаунт…[/]");
                    await services.BuildServiceProvider().GetRequiredService<CalteVoApp>().MasterRunAsync();
                }
                else
                {
                    await services.BuildServiceProvider().GetRequiredService<CalteVoApp>().RunAsync();
                }
            }, clearOption, rootOption, masterOption);

            // Parses the arguments and invokes the handler above. Its result code is not used.
            await rootCommand.InvokeAsync(args);
        }

        private static void ConfigureServices(IServiceCollection services)
        {
            // Core helpers and services
            services.AddSingleton<Paths>();
            services.AddSingleton<LogHelper>();
            services.AddSingleton<AdbService>();
            services.AddSingleton<AppService>();
            services.AddSingleton<CarService>();
            services.AddSingleton<HeadunitService>();
            services.AddSingleton<NetworkService>();
            services.AddSingleton<RedisVectorService>();
            services.AddSingleton<HybridFirmwareService>();
            services.AddSingleton<Menu>();
            services.AddSingleton(TimeProvider.System);
            services.AddSingleton<ISessionDataSource, ApiSessionDataSource>();
            services.AddSingleton<SessionDataService>();

            // Models
            services.AddTransient<ApiClient>();
            // Models are singletons, so menus and services share one instance of each for the
            // whole run.
            services.AddSingleton<User>();
            services.AddSingleton<Master>();
            services.AddSingleton<App>();
            services.AddSingleton<Car>();
            services.AddSingleton<Certificate>();
            services.AddSingleton<Job>();
            services.AddSingleton<Payment>();
            services.AddSingleton<Apk>();
            services.AddSingleton<Hardware>();
            services.AddSingleton<FirmwareFilterService>();
            services.AddSingleton<MasterAccountService>();
            services.AddSingleton<Firmware>();

            // Menus
            services.AddTransient<GeneralMenu>();
            services.AddTransient<Cs35Menu>();
            services.AddTransient<UnisMenu>();
            services.AddTransient<MasterMenu>();

            // Vehicles
            services.AddTransient<EllanoBaseCar>();
            services.AddTransient<EllanoCS35>();
            services.AddTransient<EllanoUnis>();

            services.AddSingleton<CalteVoApp>();
        }
    }
}
