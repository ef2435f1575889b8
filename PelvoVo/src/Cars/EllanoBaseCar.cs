/*
 * Shared ADB helpers for the car classes: checking the device link, testing a headunit path and
 * pulling a file into the local temp folder. Subclasses reach ADB, the API client and the server
 * URL through the protected fields.
 */
using PelvoVo.Helpers;
using PelvoVo.Models;
using PelvoVo.Services;

namespace PelvoVo.Cars;

public class EllanoBaseCar(
    AdbService adbService,
    Paths paths,
    LogHelper logHelper,
    ApiClient apiClient)
{
    protected readonly AdbService AdbService = adbService;
    private readonly LogHelper _logHelper = logHelper;
    private readonly Paths _paths = paths;
    protected readonly string PublicUrl = Config.GetValue<string>("Server:URL");
    protected readonly ApiClient ApiClient = apiClient;

    public void CheckConnect()
    {
        var deviceId = AdbService.GetDeviceId(AdbService.Devices());
        if (deviceId == null)
        {
            ConsoleHelper.Error("Соединение с устройством потеряно");
            ConsoleHelper.ExitOnAnyKey();
        }
    }

    public bool PathExists(string path)
    {
        // The path counts as present whenever Shell returns non-null output, whatever that text
        // says.
        var result = AdbService.Shell("ls -la " + path);
        return result != null;
    }

    public string PullAppFromHeadunit(string path)
    {
        // Example: "/system/app/Foo/Foo.apk" gives "Foo.apk", pulled to TempPath/Foo.apk; a path
        // ending in '/' gives an empty name and localPath equals TempPath.
        var file = path.Split('/').Last();

        var localPath = Path.Combine(_paths.TempPath, file);
        if (!Directory.Exists(_paths.TempPath))
        {
            Directory.CreateDirectory(_paths.TempPath);
        }
        _logHelper.Log(localPath);
        AdbService.Execute($"pull \"{path}\" \"{localPath}\"");

        return localPath;
    }

    public void InstallFromApkFolder()
    {
    }
}
