/*
 * Replaces a stock launcher on the CS35_PLUS_NEW headunit. It downloads the launcher APK from the
 * server, pushes it into /system/app, sets its permissions and wipes the data of two known
 * launchers.
 */
using PelvoVo.Helpers;
using PelvoVo.Models;
using PelvoVo.Services;

namespace PelvoVo.Cars;

/// <summary>
/// CS 35 (NEW)
/// </summary>
public class EllanoCS35(
    AdbService adbService,
    Paths paths,
    LogHelper logHelper,
    ApiClient apiClient)
    : EllanoBaseCar(adbService, paths, logHelper, apiClient)
{
    private readonly string _carModel = "CS35_PLUS_NEW";

    public void StockLauncherMod(string launcher)
    {
        string fileName = launcher + ".apk";
        // For launcher "IncallLauncherSport" this is
        // {PublicUrl}/ellano/fixes/CS35_PLUS_NEW/IncallLauncherSport.apk, saved as
        // IncallLauncherSport.apk in the system temp folder.
        string url = $"{PublicUrl}/ellano/fixes/{_carModel}/{fileName}";
        string destinationPath = Path.Combine(Path.GetTempPath(), fileName);

        // Blocks until the download ends, so the push below never sees a partial file.
        ApiClient.DownloadFileAsync(url, destinationPath).GetAwaiter().GetResult();
        string androidPath = "/system/app/" + launcher + "/" + fileName;
        AdbService.Execute($"push \"{destinationPath}\" {androidPath}", false, true, false);
        AdbService.Shell("chmod 644 " + androidPath);
        File.Delete(destinationPath);
        // Only these two file names trigger a data wipe; any other launcher keeps its data.
        switch (fileName)
        {
            case "IncallLauncherSport.apk":
                AdbService.Shell("rm -rf /data/data/com.incall.apps.launcher");
                break;
            case "IncallLauncherTech.apk":
                AdbService.Shell("rm -rf /data/data/com.incall.apps.launchertechnology");
                break;
        }
    }
}
