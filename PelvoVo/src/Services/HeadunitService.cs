using System.Diagnostics;
using System.Runtime.InteropServices;
using PelvoVo.Helpers;
using PelvoVo.Models;

namespace PelvoVo.Services;

/// <summary>
/// Работа с головным устройством: установка модов и APK, место на разделах, скрытие
/// приложений, зеркалирование экрана, ADB по Wi-Fi.
/// </summary>
public class HeadunitService(AdbService adbService, Apk apk, Job job, ApiClient apiClient, Paths paths, LogHelper logHelper)
{
    public record PartitionSpace(string Path, long TotalBytes, long UsedBytes, long AvailableBytes);

    private static readonly string[] Launchers =
    [
        "com.incall.apps.launcher",
        "com.incall.apps.launchertechnology",
        "com.iflytek.autofly.launcher",
    ];

    public string? GetHeadunitUid()
    {
        var uid = adbService.Shell("getprop ro.serialno")?.Trim();
        return string.IsNullOrEmpty(uid) ? null : uid;
    }

    /// <summary>Записывает в журнал сведения о ГУ для поддержки.</summary>
    public void GatherHuData(Car.CarData carData)
    {
        var model = adbService.Shell("getprop ro.product.model")?.Trim();
        logHelper.Log($"ГУ {carData.HeadunitUid}: модель {model}, прошивка {carData.Firmware}, " +
                      $"Android {carData.AndroidVersion}, CPU ABI {carData.CpuAbi}, TUID {carData.Tuid}, доступ: {carData.Uid ?? "нет"}", "D");
    }

    /// <summary>
    /// Устанавливает мод. model "none" — папка модов автомобиля (Car.ModPath). Бесплатный мод
    /// (free = 1) скачивается из публичной папки сервера, платный — по ссылке, которую сервер
    /// выдает только ГУ с доступом.
    /// </summary>
    public void InstallMod(string name, string headunitUid, int root, string model, string method, int free)
    {
        var folder = model == "none" ? Car.ModPath : model;
        var url = free == 1
            ? $"{Config.GetValue<string>("Server:URL")}/ellano/mods/{folder}/{name}.apk"
            : apk.GetModUrl(name, folder, headunitUid).GetAwaiter().GetResult();
        if (url == null) return;

        InstallProcess(url, Path.Combine(paths.TempPath, name + ".apk"), headunitUid, method, root).GetAwaiter().GetResult();
    }

    /// <summary>Скачивает APK по ссылке, устанавливает его и сохраняет запись об установке.</summary>
    public async Task InstallProcess(string url, string path, string headunitUid, string method, int root = 0)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        if (!await apiClient.DownloadFileAsync(url, path))
            return;
        Console.WriteLine();
        await InstallLocal(path, headunitUid, method, root);
        File.Delete(path);
    }

    /// <summary>
    /// APK из папки apk загружаются на сервер, сервер переподписывает их сертификатом ГУ,
    /// затем готовые файлы скачиваются и устанавливаются.
    /// </summary>
    public async Task InstallFromApkFolder(string headunitUid, int root)
    {
        var files = ApkFolderFiles();
        if (files.Length == 0) return;

        var streams = new Dictionary<string, Stream>();
        for (var i = 0; i < files.Length; i++)
            streams[$"apk{i}"] = File.OpenRead(files[i]);

        Console.WriteLine($"Загрузка APK на сервер: {files.Length}");
        var uploaded = await apk.Upload(streams, headunitUid);
        if (uploaded == null)
        {
            ConsoleHelper.Error("Не удалось загрузить APK на сервер");
            ConsoleHelper.ContinueOnAnyKey();
            return;
        }

        var result = uploaded;
        for (var attempt = 0; attempt < 120 && result is { Status: "pending" or "processing" }; attempt++)
        {
            await Task.Delay(1000);
            result = await job.GetJob(uploaded.JobId);
        }

        if (result is not { Status: "done" } || result.Files == null)
        {
            ConsoleHelper.Error($"Ошибка обработки APK на сервере: {result?.Message ?? "нет ответа"}");
            ConsoleHelper.ContinueOnAnyKey();
            return;
        }

        foreach (var url in result.Files)
            await InstallProcess(url, Path.Combine(paths.TempPath, Path.GetFileName(new Uri(url).LocalPath)), headunitUid, "pm", root);
        ConsoleHelper.ContextWindow("Готово");
        ConsoleHelper.ContinueOnAnyKey();
    }

    /// <summary>Прошивки, которые принимают неподписанные APK: установка из папки apk как есть.</summary>
    public async Task InstallWithoutSigning(string headunitUid)
    {
        var files = ApkFolderFiles();
        if (files.Length == 0) return;
        foreach (var file in files)
            await InstallLocal(file, headunitUid, "pm", 0);
        ConsoleHelper.ContextWindow("Готово");
        ConsoleHelper.ContinueOnAnyKey();
    }

    public void ShowFreeSpace()
    {
        var space = GetPartitionSpace("/data");
        if (space == null)
        {
            ConsoleHelper.Error("Не удалось получить свободное место на ГУ");
        }
        else
        {
            ConsoleHelper.ContextWindow("Свободное место\n" +
                                        $"{space.Path}: свободно {space.AvailableBytes / 1024 / 1024} МБ из {space.TotalBytes / 1024 / 1024} МБ");
        }
        ConsoleHelper.ContinueOnAnyKey();
    }

    /// <summary>Место на разделе по выводу df -k; null, если вывод не разобран.</summary>
    public PartitionSpace? GetPartitionSpace(string path)
    {
        var output = adbService.Shell("df -k " + path);
        var line = output?.Split('\n', StringSplitOptions.RemoveEmptyEntries).LastOrDefault();
        var columns = line?.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (columns == null || columns.Length < 4
            || !long.TryParse(columns[1], out var total)
            || !long.TryParse(columns[2], out var used)
            || !long.TryParse(columns[3], out var available))
            return null;
        return new PartitionSpace(path, total * 1024, used * 1024, available * 1024);
    }

    /// <summary>Запускает программу зеркалирования экрана из папки tools для выбранного ГУ.</summary>
    public void MirrorScreen()
    {
        var mirror = Path.Combine(Paths.ToolsPath, "scrcpy" + (RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? ".exe" : ""));
        if (!File.Exists(mirror))
        {
            ConsoleHelper.Error($"Программа зеркалирования не найдена: {mirror}");
            ConsoleHelper.ContinueOnAnyKey();
            return;
        }

        var startInfo = new ProcessStartInfo(mirror) { UseShellExecute = false };
        if (adbService.SelectedDevice != null)
            startInfo.ArgumentList.Add("--serial=" + adbService.SelectedDevice);
        startInfo.Environment["ADB"] = paths.AdbPath;
        Process.Start(startInfo);
        ConsoleHelper.WriteColored("::green::Экран ГУ откроется в отдельном окне::/::");
        ConsoleHelper.ContinueOnAnyKey();
    }

    public void ClearLauncherData()
    {
        var installed = GetApks(false).Select(apkInfo => apkInfo.Item2).ToHashSet();
        foreach (var launcher in Launchers.Where(installed.Contains))
        {
            adbService.Shell("pm clear " + launcher);
            Console.WriteLine($"Данные {launcher} очищены");
        }
        ConsoleHelper.ContinueOnAnyKey();
    }

    public void HideInstalledApks() => SetHidden(true);

    public void ShowInstalledApks() => SetHidden(false);

    /// <summary>Пакеты установленных (не системных) приложений.</summary>
    public List<string> GetInstalledApks()
    {
        return GetApks(true).Select(apkInfo => apkInfo.Item2).ToList();
    }

    /// <summary>(путь к APK, пакет); thirdPartyOnly — без системных приложений.</summary>
    public List<(string, string)> GetApks(bool thirdPartyOnly)
    {
        var output = adbService.Shell("pm list packages -f" + (thirdPartyOnly ? " -3" : ""));
        var apks = new List<(string, string)>();
        foreach (var line in output?.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) ?? [])
        {
            var entry = line.StartsWith("package:") ? line["package:".Length..] : line;
            var separator = entry.LastIndexOf('=');
            if (separator > 0)
                apks.Add((entry[..separator], entry[(separator + 1)..]));
        }
        return apks;
    }

    /// <summary>Включает ADB по Wi-Fi; persistent — порт сохраняется и после перезагрузки ГУ.</summary>
    public void EnableAdbOverWifi(int port, bool persistent)
    {
        if (persistent)
            adbService.Shell($"setprop persist.adb.tcp.port {port}");
        var result = adbService.Execute($"tcpip {port}");
        if (result == null)
            ConsoleHelper.Error("Не удалось включить ADB через Wi-Fi");
        else
            ConsoleHelper.WriteColored($"::green::ADB через Wi-Fi включен, порт {port}::/::");
    }

    private string[] ApkFolderFiles()
    {
        Directory.CreateDirectory(paths.ApkFolderPath);
        var files = Directory.GetFiles(paths.ApkFolderPath, "*.apk");
        if (files.Length == 0)
        {
            ConsoleHelper.Error($"В папке {paths.ApkFolderPath} нет APK файлов");
            ConsoleHelper.ContinueOnAnyKey();
        }
        return files;
    }

    /// <summary>
    /// Устанавливает файл и записывает на сервер пакеты, появившиеся после установки (пакет
    /// определяется по списку приложений ГУ до и после).
    /// </summary>
    private async Task InstallLocal(string path, string headunitUid, string method, int root)
    {
        var before = GetInstalledApks();
        Console.WriteLine($"Установка {Path.GetFileName(path)}...");
        apk.Install(path, method);
        var added = GetInstalledApks().Except(before).ToList();
        foreach (var package in added)
        {
            await apk.SaveInstalledApkData(package, path, headunitUid, root);
            ConsoleHelper.WriteColored($"::green::Установлено: {package}::/::");
        }
        if (added.Count == 0)
            Console.WriteLine("Новых приложений не появилось (приложение уже было установлено или установка не удалась)");
    }

    private void SetHidden(bool hidden)
    {
        var packages = GetInstalledApks();
        foreach (var package in packages)
            adbService.Shell($"pm {(hidden ? "hide" : "unhide")} {package}");
        Console.WriteLine($"{(hidden ? "Скрыто" : "Возвращено")} приложений: {packages.Count}");
        ConsoleHelper.ContinueOnAnyKey();
    }
}
