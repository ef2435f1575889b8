/*
 * Installs an app store on the CS 55 / UNI-S headunit through HeadunitService. It then clears a
 * launcher package's data and tells the user to reboot before the icon shows.
 */
using PelvoVo.Helpers;
using PelvoVo.Models;
using PelvoVo.Services;

namespace PelvoVo.Cars;

/// <summary>
/// CS 55 / UNI-S
/// </summary>
public class EllanoUnis(
    AdbService adbService,
    Paths paths,
    LogHelper logHelper,
    ApiClient apiClient,
    HeadunitService headunitService)
    : EllanoBaseCar(adbService, paths, logHelper, apiClient)
{
    private readonly HeadunitService _headunitService = headunitService;
    private readonly string _carModel = "UNIS";
    private readonly AdbService _adbService = adbService;

    public void InstallRustore(Car.CarData carData)
    {
        string destinationPath = Path.Combine(Paths.ToolsPath, "rustore.apk");
        string url = "https://www.rustore.ru/download";

        _headunitService.InstallProcess(url, destinationPath, carData.HeadunitUid, "pm").GetAwaiter().GetResult();
        // Runs after the install finishes, because the message below asks for a reboot before the
        // new icon appears in the menu.
        _adbService.Shell("pm clear com.iflytek.autofly.launcher");
        ConsoleHelper.ContextWindow("Установка завершена. Перезагрузите устройство, чтобы значок появился в меню.");
    }
}
