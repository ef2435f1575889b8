/*
 * Drives the console session for a head-unit tool. RunAsync runs the update and EULA steps,
 * authenticates the user, hands the resulting token to the model objects, waits for an ADB device,
 * identifies the car and then opens the general menu. MasterRunAsync is a shorter path that
 * authenticates a master account and opens the master menu. Both paths store the authenticated
 * user in _userData, and only RunAsync fills _carData. Every model and menu arrives already built,
 * so the class only sets tokens and data on them and decides the order of calls.
 */
using PelvoVo.Helpers;
using PelvoVo.Helpers.Menus;
using PelvoVo.Models;
using PelvoVo.Services;
using System.Reflection;
using static PelvoVo.Models.Car;
using static PelvoVo.Models.User;
using CalteVo.Services;
using static CalteVo.Services.NetworkService;

namespace CalteVo.Legacy;

public class CalteVoApp
{
    private readonly LogHelper _logger;
    private readonly AdbService _adbService;
    private readonly AppService _appService;
    private readonly MasterAccountService _masterAccountService;
    private readonly GeneralMenu _generalMenu;
    private readonly MasterMenu _masterMenu;

    private readonly Car _car;
    private readonly User _user;
    private readonly Master _master;
    private readonly Job _job;
    private readonly Apk _apk;
    private readonly Payment _payment;
    private readonly Certificate _certificate;

    /// <summary>
    /// Set by RunAsync after car identification, and by both run methods for the user; both stay
    /// null until that step succeeds.
    /// </summary>
    private CarData _carData;
    private UserData _userData;

    public CalteVoApp(
        Paths paths,
        LogHelper logger,
        AdbService adbService,
        AppService appService,
        CarService carService,
        MasterAccountService masterAccountService,
        GeneralMenu generalMenu,
        MasterMenu masterMenu,
        Car car,
        User user,
        Master master,
        Job job,
        Apk apk,
        Payment payment,
        Certificate certificate,
        HeadunitService headunitService,
        NetworkService networkService)
    {
        _logger = logger;
        _adbService = adbService;
        _appService = appService;
        _masterAccountService = masterAccountService;

        _generalMenu = generalMenu;
        _masterMenu = masterMenu;

        _car = car;
        _user = user;
        _master = master;
        _job = job;
        _apk = apk;
        _payment = payment;
        _certificate = certificate;
    }

    public async Task RunAsync()
    {
        ConsoleHelper.FixConsoleEncoding();
        _logger.Log("проверка всех обновлений", "D");
        _appService.UpdaterUpdate();
        // If the informational version attribute is absent, the null-conditional yields null and
        // null is passed on to SetAppVersion.
        var appVersion = Assembly
            .GetExecutingAssembly()
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion;
        _appService.SetAppVersion(appVersion);
        _appService.CheckUpdates();
        _appService.ShowEula();
        // The window title reads the version back from the app service, so SetAppVersion must run
        // first.
        ConsoleHelper.ContextWindow("CalteVo v." + _appService.AppVersion, ConsoleColor.DarkGreen, ConsoleColor.Green);

        // User auth
        _appService.RestoreOldTokenData();

        var auth = await _user.MakeUserAuth();
        // A null result ends the run before any token is set, so no model is called without one.
        if (auth == null)
        {
            Helper.HandleError("Неизвестная ошибка: [main auth error]");
            return;
        }

        _userData = auth.User;
        var token = auth.Token;
        // Each of the six models gets the same token here, before any of them is used below.
        _car.SetToken(token);
        _master.SetToken(token);
        _certificate.SetToken(token);
        _payment.SetToken(token);
        _apk.SetToken(token);
        _job.SetToken(token);

        _adbService.SetAdbPath(Paths.ToolsPath);
        // Car identification comes after this wait, so it runs only once a device is present.
        _adbService.WaitForDevice();

        _logger.Log("Car Identify", "D");
        _carData = await _car.CarIdentifyAsync();
        if (_carData == null)
        {
            Console.WriteLine("Неизвестная ошибка: [main car identify error]");
            ConsoleHelper.ExitOnAnyKey();
            return;
        }

        // The menu receives user and car data before CarModelMenu or MainMenu is called.
        _generalMenu.SetData(_userData, _carData);

        // Запросить имя автомобиля, если его нет
        if (await _car.HasModelName(_carData.HeadunitUid) == false)
        {
            _generalMenu.CarModelMenu();
        }

        // Проверить мастер-доступ
        if (_userData.Master == 1)
        {
            await _master.MasterAccessCheck(_carData.HeadunitUid);
        }

        // Проверить и подготовить сертификат
        await _certificate.PrepareCertificate(_carData);
        _generalMenu.MainMenu();
    }

    public async Task MasterRunAsync()
    {
        ConsoleHelper.FixConsoleEncoding();
        var appVersion = Assembly
            .GetExecutingAssembly()
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion;

        _appService.SetAppVersion(appVersion);

        // User auth
        var auth = await _masterAccountService.MakeMasterAuth();
        // Master login skips the updater, update check and EULA that RunAsync performs.
        if (auth == null)
        {
            Helper.HandleError("Неизвестная ошибка: [main auth error]");
            return;
        }

        // A successful login is still rejected unless the account's Master flag is 1.
        if (auth.User.Master != 1)
        {
            Helper.HandleError("У вас недостаточно прав для авторизации.");
            return;
        }
        var token = auth.Token;
        _userData = auth.User;

        // Only the payment model receives the token on this path; the menu gets it directly as an
        // argument.
        _payment.SetToken(token);

        _masterMenu.SetData(_userData);
        _masterMenu.BaseMenu(token);
    }
}
