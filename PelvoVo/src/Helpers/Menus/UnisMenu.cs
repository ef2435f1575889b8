/*
 * Console menus for the CS 55 / UNI-S headunit. BaseMenu and ModMenu each show a numbered menu,
 * run the chosen install or service action, then call themselves again, so only "0" returns.
 * Installs go through HeadunitService.InstallMod with the shared model and "pm" method. Some
 * choices then run su shell commands that create or delete folders under Partition. The service
 * menu reboots the unit or copies a file-manager folder into /system/app with root.
 */
using PelvoVo.Cars;
using PelvoVo.Models;
using PelvoVo.Services;

namespace PelvoVo.Helpers.Menus;

public class UnisMenu(
    LogHelper logHelper,
    HeadunitService headunitService,
    AdbService adbService,
    Car car,
    Apk apk,
    EllanoUnis unis,
    Paths paths,
    ApiClient apiClient
) : Menu(adbService)
{
    private readonly HeadunitService _headunitService = headunitService;
    private readonly AdbService _adbService = adbService;
    private readonly Car _car = car;
    private readonly Apk _apk = apk;
    private readonly EllanoUnis _unis = unis;
    private readonly Paths _paths = paths;
    private readonly ApiClient _apiClient = apiClient;
    /// <summary>
    /// Passed as the install method to every InstallMod call in this class.
    /// </summary>
    private const string InstallMethod = "pm";
    private const string Model = "UNIS";
    /// <summary>
    /// Data root on the headunit where package folders are created or removed after mod installs.
    /// </summary>
    private const string Partition = "/resources/dadao";

    public void BaseMenu()
    {
        var menuItems = new Dictionary<string, string>();
        // Runs again on every pass of the menu loop, because BaseMenu re-enters itself after each
        // choice.
        if (UserData.Master == 1)
        {
            _car.CreateSecurityPatch(CarData);
        }
        menuItems["1"] = Tp.Submenu + "::green::Установка модов::/::";
        menuItems["2"] = "Установить RuStore";
        menuItems["3"] = "Ellano Tweaker (@tuning_app_channel)";
        menuItems["4"] = "SeatHeat v2 (@heat_dev)";
        menuItems["5"] = "HUD Speed";
        menuItems["6"] = "VIA браузер";
        menuItems["7"] = "Poweramp Equalizer " + Tp.Premium;
        menuItems["8"] = "Яндекс клавиатура" + Tp.Mod;
        // "00" and "0" are separate keys: "00" opens the service menu and "0" leaves.
        menuItems["00"] = Tp.Submenu + " ::yellow::Сервисное меню::/::";
        menuItems["0"] = "Вернуться в главное меню";
        var selectedItem = CreateMenu("CS 55 / UNI-S", menuItems);

        // A key that matches no case falls through to the recursive call and just redraws the
        // menu.
        switch (selectedItem)
        {
            case "0":
                return;

            case "1":
                ModMenu();
                break;
            case "2":
                Console.WriteLine("Установка Rustore...");
                _unis.InstallRustore(CarData);
                RebootMenu();
                break;
            case "3":
                // Turns on ADB over Wi-Fi on port 5555 before this install.
                _headunitService.EnableAdbOverWifi(5555, true);
                ConsoleHelper.WriteColored("Приложение Ellano Tweaker создано сторонними разработчиками.\nПо всем вопросам по работе с приложением обращаться\nв телеграм ::green::https://t.me/tuning_app_channel::/::");
                ConsoleHelper.ContinueOnAnyKey();
                Console.WriteLine("Установка Ellano Tweaker...");
                _headunitService.InstallMod("ellano_tweaker", CarData.HeadunitUid, 0, Model, InstallMethod, 1);
                RebootMenu();
                break;
            case "4":
                ConsoleHelper.WriteColored("Приложение SeatHeat v.2 создано сторонними разработчиками.\nПо всем вопросам по работе с приложением обращаться\nв телеграм ::green::https://t.me/heat_dev::/::.\nИнструкция: ::green::https://mods.example/seatheat-v2::/::");
                ConsoleHelper.ContinueOnAnyKey();
                _headunitService.InstallMod("seatheat_2", CarData.HeadunitUid, 0, Model, InstallMethod, 1);
                break;
            case "5":
                Console.WriteLine("Установка HUD Speed Антирадар...");
                // These two items pass "none" instead of Model as the model argument.
                _headunitService.InstallMod("hud_speed", CarData.HeadunitUid, 0, "none", InstallMethod, 1);
                break;
            case "6":
                Console.WriteLine("Установка VIA браузера...");
                _headunitService.InstallMod("via_latest", CarData.HeadunitUid, 0, "none", InstallMethod, 1);
                break;
            case "7":
                Console.WriteLine("Poweramp Equalizer...");
                _headunitService.InstallMod("powerampeq_latest", CarData.HeadunitUid, 0, "none", InstallMethod, 1);
                // The permission grant must follow the install, because the package has to exist
                // before it can receive the grant.
                _adbService.Shell("echo 'pm grant com.maxmpz.equalizer android.permission.DUMP' | su");
                break;
            case "8":
                Console.WriteLine("Установка Яндекс клавиатуры...");
                _headunitService.InstallMod("ya_keyboard", CarData.HeadunitUid, 0, Model, InstallMethod, 1);
                break;
            case "00":
                ServiceMenu();
                break;
        }

        // Each choice other than "0" adds a stack frame, and "0" unwinds them one by one back to
        // the caller.
        BaseMenu();
    }

    public void ModMenu()
    {
        var menuItems = new Dictionary<string, string>();
        if (UserData.Master == 1)
        {
            _car.CreateSecurityPatch(CarData);
        }
        // Every paid entry starts with PaidIcon, and item 1 opens a version submenu instead of
        // installing directly.
        menuItems["1"] = PaidIcon + Tp.Submenu + " Яндекс навигатор";
        menuItems["2"] = PaidIcon + "Яндекс музыка" + Tp.Mod;
        menuItems["3"] = PaidIcon + "Navitel" + Tp.Mod;
        menuItems["4"] = PaidIcon + "LazyMedia Deluxe" + Tp.Mod;
        menuItems["5"] = PaidIcon + "Лайт HD TV" + Tp.Mod + Tp.Premium;
        menuItems["6"] = PaidIcon + "Rutube" + Tp.Mod;
        menuItems["7"] = PaidIcon + "VK музыка" + Tp.Mod;
        menuItems["8"] = PaidIcon + "Кинопоиск" + Tp.Mod;
        menuItems["0"] = "Назад";
        var selectedItem = CreateMenu("CS 55 / UNI-S | Установка модов", menuItems);

        switch (selectedItem)
        {
            case "0":
                return;
            case "1":
                YandexNaviMenu();
                break;
            case "2":
                Console.WriteLine("Установка яндекс музыки... v.25.04.2");
                _headunitService.InstallMod("yamusic_25.04.2", CarData.HeadunitUid, 0, Model, InstallMethod, 0);
                // After the install, the package folder under Partition is removed through su,
                // then only the app's cache is cleared and its data is kept.
                _adbService.Shell("echo 'rm -rf " + Partition + "/ru.yandex.music' | su");
                _adbService.Shell("pm clear ru.yandex.music --cache-only");
                break;
            case "3":
                Console.WriteLine("Установка Navitel...");
                _headunitService.InstallMod("navitel_latest", CarData.HeadunitUid, 0, Model, InstallMethod, 0);
                break;
            case "4":
                Console.WriteLine("Установка LazyMedia Deluxe...");
                _headunitService.InstallMod("lazymedia_latest", CarData.HeadunitUid, 0, Model, InstallMethod, 0);
                // Cases 4 to 8 call CreateBaseApkFolders for the package right after its install,
                // with Partition as the root.
                _apk.CreateBaseApkFolders("com.lazycatsoftware.lmd", Partition);
                break;
            case "5":
                Console.WriteLine("Установка Лайт HD TV...");
                _headunitService.InstallMod("litetv_latest", CarData.HeadunitUid, 0, Model, InstallMethod, 0);
                _apk.CreateBaseApkFolders("limehd.ru.lite", Partition);
                break;
            case "6":
                Console.WriteLine("Установка Rutube...");
                _headunitService.InstallMod("rutube_latest", CarData.HeadunitUid, 0, Model, InstallMethod, 0);
                _apk.CreateBaseApkFolders("ru.rutube.app", Partition);
                break;
            case "7":
                Console.WriteLine("Установка VK музыки...");
                // Cases 7 and 8 pass 1 as the third InstallMod argument, where the other mods pass
                // 0.
                _headunitService.InstallMod("vkmusic_latest", CarData.HeadunitUid, 1, Model, InstallMethod, 0);
                _apk.CreateBaseApkFolders("com.uma.musicvk", Partition);
                break;
            case "8":
                Console.WriteLine("Установка Кинопоиска...");
                _headunitService.InstallMod("kinopoisk_latest", CarData.HeadunitUid, 1, Model, InstallMethod, 0);
                _apk.CreateBaseApkFolders("ru.kinopoisk", Partition);
                break;
        }

        // Same loop as BaseMenu: only "0" returns to the caller.
        ModMenu();
    }

    private void YandexNaviMenu()
    {
        var menuItems = new Dictionary<string, string>
        {
            ["1"] = "v15.9.2 " + Tp.Mod + Tp.Paid,
            ["2"] = "v21.4.1 " + Tp.Mod + Tp.Paid,
            ["0"] = "Назад"
        };

        var menu = CreateMenu("Установка яндекс навигатора", menuItems);
        switch (menu)
        {
            case "1":
                Console.WriteLine("Установка яндекс навигатора... v.15.9.2");
                // The mapkit folder is created under Partition through su before the install, for
                // either version.
                _adbService.Shell("echo 'mkdir -p " + Partition + "/ru.yandex.yandexnavi/files/mapkit' | su");
                _headunitService.InstallMod("yanavi_15.9.2", CarData.HeadunitUid, 0,
                    Model, InstallMethod, 0);
                break;
            case "2":
                Console.WriteLine("Установка яндекс навигатора... v.21.4.1");
                _adbService.Shell("echo 'mkdir -p " + Partition + "/ru.yandex.yandexnavi/files/mapkit' | su");
                _headunitService.InstallMod("yanavi_21.4.1", CarData.HeadunitUid, 0,
                    Model, InstallMethod, 0);
                break;
            case "0":
                break;
        }

        // Runs after every choice, including "0" and unknown keys. Control then returns to
        // ModMenu, which redraws itself.
        _adbService.Shell("echo 'rm -rf /user_data/tencent/ru.yandex.yandexnavi' | su");

    }

    private void SpotifyMenu()
    {
        var menuItems = new Dictionary<string, string>
        {
            ["1"] = "v8.9.84.594 " + Tp.Mod + " " + Tp.Premium,
            ["2"] = "Lite v1.9.0.31697 " + Tp.Mod + " " + Tp.Premium,
            ["0"] = "Назад"
        };

        var menu = CreateMenu("Установка Spotify", menuItems);
        switch (menu)
        {
            case "1":
                Console.WriteLine("Установка Spotify...");
                // Both versions pass 1 as the third argument. "0" and unknown keys return without
                // installing.
                _headunitService.InstallMod("spoty8984", CarData.HeadunitUid, 1, Model, InstallMethod, 0);
                break;
            case "2":
                Console.WriteLine("Установка Spotify Lite...");
                _headunitService.InstallMod("spotylite19031", CarData.HeadunitUid, 1, Model,
                    InstallMethod, 0);
                break;
            case "0":
                return;
        }
    }

    private void ServiceMenu()
    {
        var menuItems = new Dictionary<string, string>();
        // Waits for the status query on the headunit UID to finish before the menu is built.
        _car.ServiceStatus(CarData.HeadunitUid).GetAwaiter().GetResult();
        menuItems["1"] = "Перезагрузка ГУ";
        menuItems["2"] = "Установить ES проводник как системное приложение " + Tp.Root;
        menuItems["0"] = "Назад";

        var menu = CreateMenu("Сервис CS55 | UNI-S", menuItems);
        switch (menu)
        {
            case "0":
                return;
            case "1":
                // After the reboot command, the program goes to ExitOnAnyKey, matching the message
                // that it must be started again.
                _adbService.Shell("reboot");
                Console.Clear();
                Console.WriteLine(
                    "Устройство перезагружается. Программу будет закрыта. Запустите ее снова, после повторного подключения к ГУ");
                ConsoleHelper.ExitOnAnyKey();
                return;
            case "2":
                var zipFilename = "ES.zip";
                string esSource =
                    Config.GetValue<string>("Server:URL") + "/ellano/preinstall/UNIS/root/" + zipFilename;
                string esFolderPath = System.IO.Path.Combine(_paths.TempPath, "ES");
                // ES counts as installed when the listing returns output that lacks "No such file
                // or directory". A null result goes on to install.
                var packageExists = _adbService.Shell("ls /system/app/ES", false, false, true);
                if (packageExists != null && !packageExists.Contains("No such file or directory"))
                {
                    ConsoleHelper.WriteColored("::green::ES проводник уже установлен::/::");
                    ConsoleHelper.ContinueOnAnyKey();
                    return;
                }

                // The temp folder must exist before the ZIP is downloaded into it.
                if (!Path.Exists(_paths.TempPath))
                {
                    Directory.CreateDirectory(_paths.TempPath);
                }

                _apiClient.DownloadFileAsync(esSource,
                    Path.Combine(_paths.TempPath, zipFilename)).GetAwaiter().GetResult();
                // The archive unpacks to TempPath/ES, which is esFolderPath. Files left there by an
                // interrupted run are overwritten.
                System.IO.Compression.ZipFile.ExtractToDirectory(Path.Combine(_paths.TempPath, zipFilename),
                    _paths.TempPath, true);
                // Root and remount status are checked before anything is written under
                // /system/app.
                _adbService.RootStatus();
                _adbService.RemountStatus();
                // The folder is pushed to the Android temp path, then moved into /system/app, and
                // the copy left in temp is removed.
                _adbService.Execute("push \"" + esFolderPath + "\" " + _paths.AndroidTempPath);
                _adbService.Shell("mv " + _paths.AndroidTempPath + "/ES /system/app/");
                _adbService.Shell("rm -rf " + _paths.AndroidTempPath + "/ES");
                // The recursive 755 must come first; the 644 calls after it narrow the APK and
                // both native libraries, and running them in the other order would undo the 644.
                _adbService.Shell("chmod 755 -R /system/app/ES");
                _adbService.Shell("chmod 644 /system/app/ES/ES.apk");
                _adbService.Shell("chmod 644 /system/app/ES/lib/arm/libmyaes.so");
                _adbService.Shell("chmod 644 /system/app/ES/lib/x86/libmyaes.so");
                // Local cleanup runs only on this success path, removing the extracted folder and
                // the ZIP.
                Directory.Delete(esFolderPath, true);
                File.Delete(Path.Combine(_paths.TempPath, zipFilename));
                ConsoleHelper.ContextWindow("Готово");
                break;
        }
    }
}
