/*
 * Drives the console menus for a connected head unit. There is a car-model picker, a main menu,
 * and submenus for installing APKs, hiding the status and navigation bars, extra tools and speed
 * compilation. Each choice is passed to HeadunitService, AdbService, Car or Payment, and async
 * calls are waited on synchronously. The inherited CarData and UserData are read throughout: the
 * firmware prefix decides which model submenu is offered, and buying access replaces CarData.
 * MainMenu, AdditionalMenu and ImmersiveMenu call themselves again after each action instead of
 * looping, so control only leaves them through a return path or Environment.Exit.
 */
using PelvoVo.Cars;
using PelvoVo.Models;
using PelvoVo.Services;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using static PelvoVo.Helpers.ConsoleHelper;

namespace PelvoVo.Helpers.Menus
{
    /// <summary>
    /// Main console menu for one identified car, reached after CarData and UserData have been set
    /// on the base Menu.
    /// </summary>
    public class GeneralMenu : Menu
    {
        private readonly LogHelper _logHelper;
        private readonly Car _car;
        private readonly Payment _payment;
        private readonly AppService _appService;
        private readonly HeadunitService _headunitService;
        private readonly Cs35Menu _cs35Menu;
        private readonly UnisMenu _unisMenu;
        /// <summary>
        /// Kept here as well as passed to the base constructor, so this class can call Shell,
        /// Execute and the root checks directly.
        /// </summary>
        private readonly AdbService _adb;

        public GeneralMenu(
            Car car,
            LogHelper logHelper,
            Payment payment,
            AppService appService,
            HeadunitService headunitService,
            Cs35Menu cs35Menu,
            UnisMenu unisMenu,
            AdbService adb
        ) : base(adb) 
        {
            _logHelper = logHelper;
            _car = car;
            _payment = payment;
            _appService = appService;
            _headunitService = headunitService;
            _cs35Menu = cs35Menu;
            _unisMenu = unisMenu;
            _adb = adb;
        }

        /// <summary>
        /// Asks which car model is connected and records the answer against both the head unit UID
        /// and the firmware string.
        /// </summary>
        public void CarModelMenu()
        {
            try
            {
                var models = new Dictionary<string, string>
                {
                    { "1", "Ellano Alsvin" },
                    { "2", "Ellano EADO Plus" },
                    { "3", "Ellano Lamore" },
                    { "4", "Ellano CS35 Plus New" },
                    { "5", "Ellano CS55 / UNI-S" },
                    { "6", "Ellano CS75 Plus" },
                    { "7", "Ellano CS75 Plus New" },
                    { "8", "Ellano CS95" },
                    { "9", "Ellano CS95 New" },
                    { "10", "Ellano UNI-T" },
                    { "11", "Ellano UNI-V" },
                    { "12", "Ellano UNI-K" },
                    { "13", "Ellano HUNTER Plus" },
                    { "14", "Я тестирую приложение через телефон" },
                    { "15", "ДРУГОЕ" }
                };

                string? resultModel = null;

                // CreateMenu returns the chosen key as a string, so the int.Parse calls below
                // throw on a non-numeric key, and the catch turns that into an error message and
                // an exit.
                var carNameIndex = CreateMenu("Выберите ваш автомобиль", models,
                "Если автомобиля нет в списке, укажите его вручную\n" +
                "Для улучшения сервиса указывайте реальные марку и модель.");

                // Keys 1–13 record their listed names; 14 records "Phone test" rather than its
                // menu text; 15 asks for free text. Any other number leaves resultModel null, so
                // nothing is recorded.
                if (int.Parse(carNameIndex) < 14)
                    resultModel = models[carNameIndex];

                else if (int.Parse(carNameIndex) == 14)
                    resultModel = "Phone test";

                else if (int.Parse(carNameIndex) == 15)
                    resultModel = InputMenu("Укажите модель вашего автомобиля", ConsoleColor.DarkCyan);

                if (resultModel != null)
                {
                    _logHelper.Log($"Модель выбрана", "D");
                    _logHelper.Log($"Добавление модели к данным автомобиля", "D");
                    // The model name is attached to this head unit's UID before the per-firmware
                    // lookup runs.
                    _car.AddModelName(CarData.HeadunitUid, resultModel).GetAwaiter().GetResult();
                    _logHelper.Log($"Поиск модели привязанной к прошивке авто", "D");
                    // A firmware-to-model link is only added when none exists yet, so the first
                    // model recorded for a firmware is kept and later answers do not replace it.
                    if (!_car.GetCarModelByFirmware(CarData.Firmware).GetAwaiter().GetResult())
                        _car.AddCarModelByFirmware(CarData.Firmware, resultModel).GetAwaiter().GetResult();
                }

            }
            catch (Exception)
            {
                // Any exception in the block ends up here, including one from the Car calls, and
                // the program then waits for a key and exits.
                ConsoleHelper.Error("Ошибка создания меню: CarModelMenu");
                ConsoleHelper.ExitOnAnyKey();
            }
        }

        /// <summary>
        /// Builds the main menu from the current CarData and UserData, runs the chosen action, then
        /// calls itself to show the menu again.
        /// </summary>
        public void MainMenu()
        {
            if (CarData.Uid != null)
            {
                // Because MainMenu re-enters itself after every action, this patch is re-created
                // each time the menu is redrawn while the car has a Uid.
                _car.CreateSecurityPatch(CarData);
            }

            var menuItems = new Dictionary<string, string>();
            string notice = "";

            // The purchase prompt and the B item are only shown when the car has no Uid and the
            // user is not a master (Master == 0).
            if (CarData.Uid == null && UserData.Master == 0)
            {
                notice += "::orange::Для установки модов приложений необходимо приобрести доступ.\n" +
                          "Выберите соответствующий пункт в меню.\n" +
                          "Доступ приобретается для одного автомобиля.\n::/::";
                menuItems["B"] = "::orange::Приобрести доступ::/::";
            }

            menuItems["1"] = "Установить из папки apk";
            menuItems["2"] = $"{PaidIcon}Установить HUR {Tp.Mod}";

            // Key 3 opens a model-specific submenu, and only these two firmware prefixes get it;
            // on any other firmware no key 3 is listed.
            if (CarData.Firmware.StartsWith("OS_S111MCA"))
            {
                menuItems["3"] = Tp.Submenu + " ::green::CS 35 Plus NEW::/::";
            }
            else if (CarData.Firmware.StartsWith("SWC.203"))
            {
                menuItems["3"] = Tp.Submenu + " ::green::CS 55 / UNI-S::/::";
            }
            menuItems["F"] = $"Показать свободное место";
            menuItems["H"] = Tp.Submenu + " Скрыть статус бар и панель навигации";
            if (CarData.Firmware.StartsWith("OS_S111MCA"))
                menuItems["M"] = $"Зеркалировать экран ГУ в отдельном окне";
            menuItems["HA"] = $"Скрыть установленные приложения";
            menuItems["SA"] = $"Вернуть установленные приложения";
            menuItems["CC"] = $"Очистить кэш лаунчеров";
            menuItems["00"] = Tp.Submenu + " Дополнительно";
            menuItems["X"] = $"Выход";


            // Both warnings are added on every pass, whatever the access state.
            notice += $"{Tp.Warning} Установленные приложения нельзя удалить обычным способом. Для удаления вам необходимо выполнить сброс до заводских настроек. \n" +
                $"{Tp.Warning} Не делайте сброс через системные настройки Android. Это может привести к удалению TUID автомобиля! Вам потребуется обратиться к официальному представителю для его восстановления\n";

            if (UserData.Master == 1)
                notice += $"::darkblue::Тип доступа: ::green::Мастер::/::\n";
            else
                notice += $"::darkblue::Тип доступа: ::green::Пользователь::/::\n";

            notice += $"::darkblue::Firmware: ::green::{CarData.Firmware}::/::\n" +
                      $"::darkblue::Android version: ::green::{CarData.AndroidVersion}::/::\n" +
                      $"::darkblue::CPUABI: ::green::{CarData.CpuAbi}::/::\n" +
                      $"::darkblue::TUID: ::green::{CarData.Tuid}::/::";

            // The notice strings use ::colour:: … ::/:: markers that CreateMenu renders, and the
            // app version is shown in the header.
            var menu = CreateMenu($"Главное меню", menuItems,
                notice,
                version: _appService.AppVersion);
            Console.Clear();

            // Letter keys are matched in both cases. For exit, 0 and Cyrillic Х, Ч, х and ч are
            // also accepted; Ч sits on the X key of the Russian layout.
            switch (menu)
            {
                case "B":
                case "b":
                    _payment.BuyAccess(UserData.Id, CarData).GetAwaiter().GetResult();
                    // After a purchase the car is identified again, so the next pass sees the
                    // updated Uid and hides the purchase item.
                    CarData = _car.CarIdentifyAsync(false).GetAwaiter().GetResult();
                    break;
                case "1":
                    InstallFromApkMenu();
                    break;
                case "2":
                    Console.WriteLine($"Установка Headunit Reloaded...");
                    _headunitService.InstallMod("hur", CarData.HeadunitUid, 1, "none", "pm", 0);
                    break;

                case "3":
                    // The two prefix checks are separate ifs, but no firmware string can start
                    // with both, so at most one submenu opens.
                    if (CarData.Firmware.StartsWith("OS_S111MCA"))
                    {
                        _cs35Menu.SetData(UserData, CarData);
                        _cs35Menu.BaseMenu();
                    }
                    if (CarData.Firmware.StartsWith("SWC.203"))
                    {
                        _unisMenu.SetData(UserData, CarData);
                        _unisMenu.BaseMenu();
                    }
                    break;
                case "F":
                case "f":
                    _headunitService.ShowFreeSpace();
                    break;
                case "H":
                case "h":
                    ImmersiveMenu();
                    break;
                case "M":
                case "m":
                    _headunitService.MirrorScreen();
                    break;
                case "CC":
                case "cc":
                    _headunitService.ClearLauncherData();
                    break;
                case "HA":
                case "ha":
                    _headunitService.HideInstalledApks();
                    break;
                case "SA":
                case "sa":
                    _headunitService.ShowInstalledApks();
                    break;
                case "00":
                    AdditionalMenu();
                    break;
                case "0":
                case "X":
                case "x":
                case "Х":
                case "Ч":
                case "х":
                case "ч":
                    Environment.Exit(0);
                    break;
            }
            // Every choice except exit ends up here, so sub-actions return to a freshly built main
            // menu.
            MainMenu();
        }

        /// <summary>
        /// Extra tools menu. It re-enters itself after each action, and 0 leaves it by calling
        /// MainMenu.
        /// </summary>
        private void AdditionalMenu()
        {
            var menuItems = new Dictionary<string, string>();
            menuItems["1"] = "Открыть терминал с поддержкой ADB";
            menuItems["2"] = "Включить ADB через Wi-Fi";
            menuItems["3"] = "Компиляция \"speed\"";
            // The restore item is listed only for cars with a Uid, and the case below checks Uid
            // again, so typing A without one does nothing.
            if (CarData.Uid != null)
                menuItems["A"] = "Восстановить доступ к платному контенту";
            menuItems["0"] = "Назад";
            var menu = CreateMenu($"Дополнительные возможности", menuItems);

            switch (menu)
            {
                case "1":
                    if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                    {
                        // Windows
                        Process.Start("powershell", "-Command Start-Process powershell -ArgumentList '-NoExit'");
                    }
                    else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                    {
                        // Linux
                        string[] terminals = { "gnome-terminal", "konsole", "xfce4-terminal", "lxterminal", "mate-terminal", "tilix", "terminator", "kitty", "alacritty", "xterm", "bash", "sh" };
                        // Set only after Process.Start returns without throwing.
                        bool opened = false;
                        // Terminals are tried in order. Process.Start throws when a program cannot
                        // be started, which moves on to the next one, and the first successful
                        // start ends the loop. opened stays false only if every start threw.
                        foreach (var term in terminals)
                        {
                            try
                            {
                                Process.Start(term);
                                opened = true;
                            }
                            catch
                            {
                                continue;
                            }
                            break;
                        }
                        if (opened == false)
                            Console.WriteLine("Не удалось открыть терминал. Установите один из поддерживаемых терминалов.");
                    }
                    else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                    {
                        // macOS
                        Process.Start("open", "-a Terminal");
                    }
                    else
                    {
                        Console.WriteLine("Неподдерживаемая операционная система.");
                    }
                    break;
                case "2":
                    // ADB over Wi-Fi on port 5555 is enabled only when both the root check and the
                    // remount check report success; otherwise nothing happens.
                    if(_adb.RootStatus() && _adb.RemountStatus())
                    {
                        _headunitService.EnableAdbOverWifi(5555, true);
                    }
                    break;
                case "3":
                    SpeedCompileMenu();
                    break;
                // The guard compares A without regard to case and also requires a Uid, matching
                // the condition under which the item was listed.
                case string s when s.Equals("A", StringComparison.CurrentCultureIgnoreCase) && CarData.Uid != null:
                    _car.CreateSecurityPatch(CarData);
                    // Random.Next excludes its upper bound, so the pause lasts 500 to 999 ms
                    // before "Готово" is shown.
                    Task.Delay(new Random().Next(500, 1000)).Wait();
                    ConsoleHelper.ContextWindow("Готово", ConsoleColor.White);
                    break;
                case string s when s == "0":
                    MainMenu();
                    break;
            }
            // Reached after every case except Back, and Back has already moved on to MainMenu.
            AdditionalMenu();
        }

        /// <summary>
        /// Offers an install from the apk folder with re-signing, and on some firmwares also an
        /// install that keeps the original signature.
        /// </summary>
        private void InstallFromApkMenu()
        {
            var menuItems = new Dictionary<string, string>();
            menuItems["1"] = "Продолжить установку";
            // FirmwareFilterService decides from the firmware string whether installing without
            // re-signing is offered.
            if (FirmwareFilterService.HasUnsignedInstall(CarData.Firmware))
                menuItems["2"] = "Установить без смены подписи";
            menuItems["0"] = "Назад";
            var menu = CreateMenu($"Установка приложений из папки apk", menuItems);

            if (menu == "1")
            {
                // After the install the method returns to MainMenu, which then redraws itself.
                _headunitService.InstallFromApkFolder(CarData.HeadunitUid, 0).GetAwaiter().GetResult();
                return;
            }
            else if (menu == "2")
            {
                // The firmware is checked again, so typing 2 on a firmware without the option
                // falls through and simply returns.
                if (FirmwareFilterService.HasUnsignedInstall(CarData.Firmware))
                {
                    _headunitService.InstallWithoutSigning(CarData.HeadunitUid).GetAwaiter().GetResult();
                    return;
                }
            }
            else
                MainMenu();
            
        }

        /// <summary>
        /// Chooses between hiding or showing the status bar or the navigation bar; 0 returns, and
        /// any other key shows this menu again.
        /// </summary>
        private  void ImmersiveMenu()
        {
            var menuItems = new Dictionary<string, string>();
            menuItems["1"] = "Скрыть статусбар";
            menuItems["2"] = "Отобразить статусбар";
            menuItems["3"] = "Скрыть панель навигации";
            menuItems["4"] = "Отобразить панель навигации";
            menuItems["0"] = "Назад";
            var menu = CreateMenu($"Скрыть статус бар и панель навигации", menuItems);
            switch (menu)
            {
                case "0":
                    return;
                case "1":
                    HideImmersiveStatusBarMenu();
                    break;
                case "2":
                    // settings put replaces the whole global policy_control value, so every write
                    // below also drops the rule the other bar's menu wrote earlier.
                    ShowImmersiveStatusBarMenu();
                    break;
                case "3":
                    HideImmersiveNavigationBarMenu();
                    break;
                case "4":
                    ShowImmersiveNavigationBarMenu();
                    break;
            }
            ImmersiveMenu();
        }
        
        /// <summary>
        /// Writes immersive.status into the global policy_control setting, either for all apps or
        /// for packages picked from the installed list.
        /// </summary>
        private void HideImmersiveStatusBarMenu()
        {
            var menuItems = new Dictionary<string, string>();
            menuItems["1"] = "Скрыть для всех";
            var apks = _headunitService.GetInstalledApks();
            // Package keys start at 2 because 1 means all apps, so package i is listed as i + 2.
            for (int i = 0; i < apks.Count; i++)
                menuItems[$"{i + 2}"] = apks[i];
            menuItems["0"] = "Назад";
            var menu = CreateMenu($"Скрыть статус-бар", menuItems);
            if (menu == "0") return;

            if (menu == "1")
            {
                // The * value applies immersive status-bar hiding to every app.
                _adb.Shell("settings put global policy_control immersive.status=*");
                return;
            }
            var str = "";
            // Several packages can be chosen as space-separated keys. With packages [a, b, c],
            // entering "2 4" gives indices 0 and 2, and the value becomes "a,c," with a trailing
            // comma.
            var rawMenuIndices = menu.Trim().Split(" ");
            foreach (var rawIndex in rawMenuIndices)
            {
                if (int.TryParse(rawIndex, out _))
                {
                    var menuIndex = int.Parse(rawIndex) - 2;
                    // A single out-of-range key cancels the whole selection, and nothing is
                    // written.
                    if (menuIndex < 0 || menuIndex >= apks.Count)
                    {
                        Console.Clear();
                        WriteLine("Присутствует недействительный пункт меню");
                        ContinueOnAnyKey();
                        return;
                    }

                    str += apks[menuIndex] + ",";
                }
                else
                {
                    // A non-numeric token cancels too. Splitting on one space leaves empty tokens
                    // when keys are separated by two spaces, and those also land here.
                    Console.WriteLine("Недопустимое значение. Попробуйте еще.");
                    ContinueOnAnyKey();
                    return;
                }
            }

            // The setting is written only when every token was valid.
            _adb.Shell($"settings put global policy_control immersive.status={str}");
            return;
        }

        /// <summary>
        /// Clears or narrows the status-bar rule until 0 is entered; unrecognised input just
        /// redraws the list.
        /// </summary>
        private void ShowImmersiveStatusBarMenu()
        {
            while (true)
            {
                var menuItems = new Dictionary<string, string>();
                menuItems["1"] = "Для всех приложений";
                var apks = _headunitService.GetInstalledApks();
                for (int i = 0; i < apks.Count; i++)
                    menuItems[$"{i + 2}"] = apks[i];
                menuItems["0"] = "Назад";
                var menu = CreateMenu($"Отобразить статус-бар", menuItems);

                if (menu == "1")
                {
                    // Writing null resets the status-bar part of policy_control for all apps; the
                    // loop then shows the menu again.
                    _adb.Shell($"settings put global policy_control immersive.status=null");
                    
                    continue;
                }

                if (int.TryParse(menu, out int parsedMenu) && parsedMenu >= 2 && parsedMenu <= apks.Count + 1)
                {
                    // Only one key is accepted here, and the leading minus marks that package as
                    // an exclusion in the written value.
                    _adb.Shell($"settings put global policy_control immersive.status=-{apks[parsedMenu - 2]}");
                }

                else if (menu == "0")
                    break;
            }
        }

        /// <summary>
        /// Hides the navigation bar for all apps or for a chosen set. Unlike the status-bar
        /// version, it stays in its loop after writing a selection, and only 0 or 1 leave it.
        /// </summary>
        private void HideImmersiveNavigationBarMenu()
        {
            while (true)
            {
                var menuItems = new Dictionary<string, string>();
                menuItems["1"] = "Скрыть для всех";
                var apks = _headunitService.GetInstalledApks();
                for (int i = 0; i < apks.Count; i++)
                    menuItems[$"{i + 2}"] = apks[i];
                menuItems["0"] = "Назад";
                var menu = CreateMenu($"Скрыть панель навигации", menuItems);
                if (menu == "0")
                    return;
                if (menu == "1")
                {
                    _adb.Shell($"settings put global policy_control immersive.navigation=*");
                    return;
                }
                string str = "";
                string[] rawMenuIndices = menu.Trim().Split(" ");
                foreach (var rawIndex in rawMenuIndices)
                {
                    // Non-numeric or out-of-range tokens are skipped silently rather than
                    // cancelling, so if every token is invalid an empty value is written.
                    if (!int.TryParse(rawIndex, out int menuIndex) || menuIndex < 2 || menuIndex - 2 >= apks.Count)
                        continue;
                    str += apks[menuIndex - 2] + ",";
                }

                _adb.Shell($"settings put global policy_control immersive.navigation={str}");
            }
        }

        /// <summary>
        /// Mirrors ShowImmersiveStatusBarMenu for the navigation bar: 1 resets it for all apps, and
        /// a single package key writes it as an exclusion.
        /// </summary>
        private void ShowImmersiveNavigationBarMenu()
        {
            while (true)
            {
                var menuItems = new Dictionary<string, string>();
                menuItems["1"] = "Для всех приложений";
                var apks = _headunitService.GetInstalledApks();
                for (int i = 0; i < apks.Count; i++)
                    menuItems[$"{i + 2}"] = apks[i];
                menuItems["0"] = "Назад";
                var menu = CreateMenu($"Отобразить панель навигации", menuItems);

                if (menu == "1")
                {
                    _adb.Shell($"settings put global policy_control immersive.navigation=null");

                    continue;
                }

                if (int.TryParse(menu, out int parsedMenu) && parsedMenu >= 2 && parsedMenu <= apks.Count + 1)
                {
                    _adb.Shell($"settings put global policy_control immersive.navigation=-{apks[parsedMenu - 2]}");
                }

                else if (menu == "0")
                    break;
            }
        }

        /// <summary>
        /// Runs ART speed compilation for one chosen package after checking free space on /data.
        /// </summary>
        private void SpeedCompileMenu()
        {
            var freespace = _headunitService.GetPartitionSpace("/data");
            // When no space information can be read for /data, the method returns without any
            // message.
            if (freespace == null)
                return;
            // 307200 bytes is 300 × 1024, so at least 300 KiB must be free before the package list
            // is shown.
            if (freespace.AvailableBytes < 307200)
            {
                Console.Clear();
                ConsoleHelper.WriteColored($"Недостаточно места для выполнения компиляции.", true);
                ConsoleHelper.ContinueOnAnyKey();
                return;
            }
            var menuItems = new Dictionary<string, string>();
            var apks = _headunitService.GetApks(true);
            // Unlike the immersive menus, keys start at 1 here, so key n maps to apks[n - 1], and
            // Item2 serves as both the label and the package name.
            for (int i = 0; i < apks.Count; i++)
                menuItems[$"{i + 1}"] = apks[i].Item2;
            menuItems["0"] = "Назад";
            var resultMenu = CreateMenu($"Компиляция speed", menuItems, $"Не применяйте, если вы не уверены, что вам это нужно. Размер приложения возрастет примерно на 80%!", System.ConsoleColor.Red);
            if (resultMenu != "0")
            {
                if (int.TryParse(resultMenu, out int resultInt))
                {
                    if (resultInt <= apks.Count && resultInt >= 1)
                    {
                        var package = apks[resultInt - 1].Item2;
                        Console.Clear();
                        Console.WriteLine("Дождитесь окончания. Процесс займёт от 1 до 10 минут в зависимости от размера приложения.");
                        // cmd package compile with -f -m speed forces the package to be recompiled
                        // with the speed filter; the warning above states the expected size
                        // growth.
                        _adb.Execute($"shell cmd package compile -f -m speed {package.Trim()}", true);
                    }
                }
            }
        }
    }
}
