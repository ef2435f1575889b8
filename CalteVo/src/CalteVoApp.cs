/*
 * Runs the console program's start-up and hands control to a menu. RunAsync checks for updates and
 * shows the EULA, then logs the user in and gives the session token to each model client. It then
 * waits for an ADB head unit, identifies the car, registers the hardware, checks access, loads
 * firmware data and refreshes prices and balance before opening the main menu. MasterRunAsync is a
 * shorter path that logs in a master account and opens the master menu. Most network steps run
 * inside Silence, and any exception is logged, passed to ErrorHandler and ends with a wait for a
 * key.
 */
using System.Reflection;
using Spectre.Console;
using PelvoVo.Helpers;
using PelvoVo.Helpers.Menus;
using PelvoVo.Models;
using PelvoVo.Services;
using static PelvoVo.Models.Car;
using static PelvoVo.Models.User;

namespace CalteVo;

public class CalteVoApp(
    Paths paths,
    LogHelper logger,
    AdbService adbService,
    AppService updaterService,
    CarService carService,
    MasterAccountService masterAccountService,
    FirmwareFilterService firmwareFilterService,
    GeneralMenu generalMenu,
    MasterMenu masterMenu,
    Car car,
    User user,
    Master master,
    Job job,
    Apk apk,
    Hardware hardware,
    Payment payment,
    Certificate certificate,
    Firmware firmware,
    HeadunitService headunitService,
    HybridFirmwareService hybridFirmwareService,
    RedisVectorService redisVectorService,
    SessionDataService sessionData
    )
{
    /// <summary>
    /// Each field only holds the matching primary-constructor argument.
    /// </summary>
    private Paths _paths = paths;
    private LogHelper _logger = logger;
    private AdbService _adbService = adbService;
    private AppService _updaterService = updaterService;
    private CarService _carService = carService;
    private MasterAccountService _masterAccountService = masterAccountService;
    private FirmwareFilterService _firmwareFilterService = firmwareFilterService;

    private GeneralMenu _generalMenu = generalMenu;
    private MasterMenu _masterMenu = masterMenu;

    private Car _car = car;
    private User _user = user;
    private Master _master = master;
    private Job _job = job;
    private Apk _apk = apk;
    private Hardware _hardware = hardware;
    private Payment _payment = payment;
    private Certificate _certificate = certificate;
    private Firmware _firmware = firmware;
    private HeadunitService _headunitService = headunitService;
    private HybridFirmwareService _hybridFirmwareService = hybridFirmwareService;
    private RedisVectorService _redisVectorService = redisVectorService;
    private SessionDataService _sessionData = sessionData;

    /// <summary>
    /// Stays null until car identification succeeds. RunAsync stops if it is still null after that
    /// phase, and a later prepaid-access grant may replace it.
    /// </summary>
    private CarData? _carData;
    /// <summary>
    /// Set from the auth result in either run method and passed on to the menus.
    /// </summary>
    private UserData? _userData;

    public async Task RunAsync()
    {
        try
        {
            ConsoleHelper.FixConsoleEncoding();
            LogHelper.ManageLogFile();
            _logger.Log("проверка всех обновлений", "D");
            _updaterService.UpdaterUpdate();

            // Null when the assembly has no informational version attribute; it is passed on
            // unchanged.
            var infoVersion = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            // The version is set before CheckUpdates runs and before the window title below reads
            // AppVersion.
            _updaterService.SetAppVersion(infoVersion);

            _updaterService.CheckUpdates();
            _updaterService.ShowEula();
            AnsiConsole.Clear();
            ConsoleHelper.ContextWindow("CalteVo v." + _updaterService.AppVersion, ConsoleColor.DarkGreen, ConsoleColor.Green);

            await Ui.StatusAsync(Phase("Миграция токенов"), async ctx =>
            {
                // Silence takes a Func<Task>, so this synchronous call is wrapped and returns
                // Task.CompletedTask.
                await Silence(() => { _updaterService.RestoreOldTokenData(); return Task.CompletedTask; });
            });

            UserAuthData? auth = await _user.MakeUserAuth();
            // With no auth result the run ends here, after the error message, and no token is
            // handed out.
            if (auth is null)
            {
                _logger.Log("MakeUserAuth вернул null — вход не выполнен", "D");
                Helper.ErrorInformer("Не удалось войти в аккаунт. Проверьте интернет и данные аккаунта, затем запустите программу снова.\nЕсли пароль утерян — восстановите его на сайте.", true);
                return;
            }
            _userData = auth.User;
            string token = auth.Token;
            // The same token goes to all eight clients before any of their calls below.
            _hardware.SetToken(token);
            _car.SetToken(token);
            _master.SetToken(token);
            _certificate.SetToken(token);
            _payment.SetToken(token);
            _apk.SetToken(token);
            _job.SetToken(token);
            _firmware.SetToken(token);

            // Declared outside the lambda so the value read inside it is still available for the
            // blacklist check after the status phase.
            string? headunitUid = null;

            await Ui.StatusAsync(Phase("Ожидание подключения ГУ"), async ctx =>
            {
                await Silence(() =>
                {
                    // The tool path is set before WaitForDevice uses ADB.
                    _adbService.SetAdbPath("tools");
                    _adbService.WaitForDevice();
                    return Task.CompletedTask;
                });
            });

            // Runs outside any status spinner because it may show an interactive menu.
            PromptDeviceSelectionIfNeeded();

            await Ui.StatusAsync(Phase("Идентификация автомобиля"), async ctx =>
            {
                await Silence(async () =>
                {
                    _logger.Log("Car Identify", "D");
                    headunitUid = _headunitService.GetHeadunitUid();
                    // The UID is stored statically and in session data before CarIdentifyAsync
                    // runs.
                    Paths.HuId = headunitUid;
                    _sessionData.SetHeadunitUid(headunitUid);

                    _carData = await _car.CarIdentifyAsync();
                    if (_carData != null)
                    {
                        _sessionData.SetCarData(_carData);
                        _headunitService.GatherHuData(_carData);
                        UpdateModPath(_carData);
                        await _redisVectorService.CheckAndReportAsync(_carData);
                    }
                });
                // This leaves only the status lambda and skips registration; the null check after
                // the phase reports the error.
                if (_carData is null) return;

                ctx.Status(Phase("Регистрация устройства"));
                await Silence(async () =>
                {
                    // Registration uses the HeadunitUid from the identified car data, not the
                    // local headunitUid.
                    var (uniqueId, hwInfo) = HwHelper.GetUniqueId();
                    await _hardware.AddDataAsync(uniqueId, hwInfo, _carData.HeadunitUid);
                });
            });

            // The check uses the UID read from the device, so it runs even when car identification
            // returned null.
            if (headunitUid != null && HuLists.BlacklistedValues.Contains(headunitUid))
            {
                Helper.ErrorInformer("Установка на данный автомобиль не доступна.", true);
            }

            // Without car data nothing below can run, so the program waits for a key and returns.
            if (_carData is null)
            {
                AnsiConsole.MarkupLine("[red3]Неизвестная ошибка: [[main car identify error]][/]");
                ConsoleHelper.ExitOnAnyKey();
                return;
            }

            _generalMenu.SetData(_userData, _carData);

            // When the server has no model name for this head unit, the user picks one in the car
            // model menu before continuing.
            if (!await _car.HasModelName(_carData.HeadunitUid))
            {
                AnsiConsole.Clear();
                _generalMenu.CarModelMenu();
            }

            // Master == 1 marks a master account; the credential prompt comes before the access
            // check.
            if (_userData.Master == 1)
            {
                await HandleMasterCredentials();
                await _master.MasterAccessCheck(_carData.HeadunitUid);
            }

            await Ui.StatusAsync(Phase("Проверка доступа"), async ctx =>
            {
                // Access applied here is missing from the car data identified above, so the car is
                // identified again and the menus of this run show it.
                await Silence(async () =>
                {
                    // If the repeated identification returns null, the earlier car data is kept.
                    // The result is written to both the field and the menu.
                    if (await _car.GrantPrepaidAccess(_carData!.HeadunitUid))
                        _generalMenu.CarData = _carData = await _car.CarIdentifyAsync(false) ?? _carData;
                });

                await Silence(() => _hybridFirmwareService.EnsureLoadedAsync(token));

                await Silence(async () =>
                {
                    var fws = await _firmware.LoadFirmwareDataAsync();
                    if (fws != null)
                    {
                        // With a null filter service, hashing is skipped but the firmware data is
                        // still stored.
                        _firmwareFilterService?.PrepareHashSet(fws);
                        _sessionData.SetFirmwareData(fws);
                    }
                });

                bool isHybrid = _hybridFirmwareService.IsHybrid(_carData.Firmware);
                // The certificate is skipped only when the install mode is "unsigned" and the
                // firmware is not hybrid. For example, "unsigned" with hybrid firmware prepares
                // it, and any other mode, or a null filter service, also prepares it.
                if (!(_firmwareFilterService?.ResolveInstallMode(_carData.Firmware) == "unsigned") || isHybrid)
                {
                    ctx.Status(Phase("Подготовка сертификата"));
                    await Silence(() => _certificate.PrepareCertificate(_carData));
                }

                ctx.Status(Phase("Загрузка цен и баланса"));
                // Both scopes are combined as flags and refreshed in one call.
                await Silence(() => _sessionData.RefreshAsync(SessionDataScope.Prices | SessionDataScope.Balance));
            });

            AnsiConsole.Clear();
            // The main menu opens only after all the data above is loaded.
            _generalMenu.MainMenu();
        }
        catch (Exception e)
        {
            _logger.Log(e.ToString(), "EX");
            ErrorHandler.Handle(e);
            ConsoleHelper.ExitOnAnyKey();
        }
    }

    /// <summary>Если к ПК подключён не только целевой ГУ (телефон, эмулятор), просим выбрать устройство.</summary>
    private void PromptDeviceSelectionIfNeeded()
    {
        while (true)
        {
            // Re-read on every pass, so a refresh or a device that is not ready shows the current
            // list again.
            var ids = _adbService.ListDevices();
            if (ids.Count <= 1)
            {
                // With zero or one listed device, the raw Devices() output is parsed as a
                // fallback. If no ID comes out, nothing is selected and the method simply returns.
                var only = AdbService.GetDeviceId(ids.FirstOrDefault() ?? _adbService.Devices());
                if (only != null)
                {
                    _adbService.SetSelectedDevice(only);
                }
                return;
            }

            var items = new List<(string Value, string Key, string Description)>();
            for (var i = 0; i < ids.Count; i++)
            {
                // The menu key is the 1-based position, and the raw list line is the returned
                // value.
                items.Add((ids[i], (i + 1).ToString(), AdbService.FormatDeviceLabel(ids[i])));
            }
            // A sentinel value that cannot be a device line; choosing it restarts the loop.
            items.Add(("<refresh>", "R", "Обновить список"));

            var selectedRaw = Ui.Menu(
                "Обнаружено несколько ADB-устройств",
                items,
                "Выберите ГУ для работы. Лишнее устройство (телефон, эмулятор) — отключите или выберите нужный пункт.");

            if (selectedRaw == "<refresh>") continue;

            // State and ID are both parsed from the same raw line that was chosen.
            var state = AdbService.GetDeviceState(selectedRaw);
            var selectedId = AdbService.GetDeviceId(selectedRaw);

            // Only the "device" state is accepted. Any other state, such as "unauthorized", shows
            // a message, waits for a key and rebuilds the list.
            if (state == "device")
            {
                _adbService.SetSelectedDevice(selectedId);
                AnsiConsole.MarkupLine($"[springgreen3]Выбрано устройство: {Markup.Escape(selectedId!)}[/]");
                return;
            }

            AnsiConsole.MarkupLine($"[orange3]Устройство {Markup.Escape(selectedId ?? "?")}: состояние «{Markup.Escape(state ?? "?")}».[/]");
            if (state == "unauthorized")
            {
                AnsiConsole.MarkupLine("[grey70]Подтвердите отладку по USB на экране устройства и повторите выбор.[/]");
            }
            ConsoleHelper.ContinueOnAnyKey();
        }
    }

    /// <summary>
    /// Skips updates, the EULA and all device steps. Only the payment and master clients get the
    /// token, and an auth whose user is not a master is rejected.
    /// </summary>
    public async Task MasterRunAsync()
    {
        try
        {
            ConsoleHelper.FixConsoleEncoding();
            var infoVersion = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            _updaterService.SetAppVersion(infoVersion);

            UserAuthData? auth = await _masterAccountService.MakeMasterAuth();
            if (auth is null)
            {
                Helper.ErrorInformer("Неизвестная ошибка: [main auth error]", true);
                return;
            }
            if (auth.User.Master != 1)
            {
                Helper.ErrorInformer("У вас недостаточно прав для авторизации.", true);
                return;
            }
            string token = auth.Token;
            _userData = auth.User;
            _payment.SetToken(token);
            _master.SetToken(token);
            _masterMenu.SetData(_userData);
            _masterMenu.BaseMenu(token);
        }
        catch (Exception e)
        {
            _logger.Log(e.ToString(), "EX");
            ErrorHandler.Handle(e);
            ConsoleHelper.ExitOnAnyKey();
        }
    }

    /// <summary>
    /// Deletes the settings directory and the CalteVo folder under common application data, each
    /// recursively. Only the second delete catches an access error. The method has no awaits, so it
    /// runs synchronously.
    /// </summary>
    public async Task ClearCredentials()
    {
        ConsoleHelper.FixConsoleEncoding();
        if (Directory.Exists(Paths.SettingsPath)) { Directory.Delete(Paths.SettingsPath, true); }

        string commonSettings = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "CalteVo");
        if (Directory.Exists(commonSettings))
        {
            try { Directory.Delete(commonSettings, true); }
            catch (UnauthorizedAccessException)
            {
                AnsiConsole.MarkupLine($"[orange3]Не удалось удалить {commonSettings} — нужны права администратора.[/]");
            }
        }
    }

    private async Task HandleMasterCredentials()
    {
        var settings = UserSettings.Load(_paths.UserSettingsPath);
        // Once the flag is saved, the question is never asked again.
        if (settings.KeepCredentials) return;

        if (Ui.Confirm("[yellow]Удалить данные пользователя на этом устройстве?[/] [grey](Нет — не спрашивать больше)[/]", defaultTo: false))
        {
            // After clearing, the method returns without saving the flag, so the question can come
            // up again on a later run.
            await ClearCredentials();
            return;
        }

        settings.KeepCredentials = true;
        settings.Save(_paths.UserSettingsPath);
    }

    /// <summary>
    /// Appends an ellipsis, so "X" becomes "X…".
    /// </summary>
    internal static string Phase(string phase) => phase + "…";

    /// <summary>Скрыть простыню "GET ... → HTTP 200" из PelvoVo: редирект консоли в буфер.</summary>
    internal static async Task Silence(Func<Task> action)
    {
        // Both original writers are captured first, so the finally block restores them even when
        // the action throws; the exception still propagates to the caller.
        var origOut = Console.Out;
        var origErr = Console.Error;
        // Standard output and error both go to this single writer, and its contents are never
        // read.
        var sink = new StringWriter();
        Console.SetOut(sink);
        Console.SetError(sink);
        try { await action(); }
        finally
        {
            Console.SetOut(origOut);
            Console.SetError(origErr);
        }
    }
}
