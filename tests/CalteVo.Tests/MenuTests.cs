using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Xunit;

namespace CalteVo.Tests;

/// <summary>
/// The main menu and the UNI-S screen: one test per job, then the rules they rest on. Each test has
/// its own unit serial, since the server stand-in (shared by the collection) keeps access per unit.
/// </summary>
[Collection("stand-ins")]
public class MenuTests(ServerStandIn server)
{
    /// <summary>
    /// Cs35 firmware gets the "CS 35 Plus NEW" items, and Unis (the default) gets the UNI-S ones.
    /// </summary>
    private const string Cs35 = "OS_S111MCA_CA1.0_001045_20220908";
    private const string Unis = "SWC.203.V1.2.0";

    /// <summary>A signed-in user whose unit (known model) is attached; the token is for API calls.</summary>
    private AppRun Car(string serial, out string token, string firmware = Unis, Dictionary<string, string>? props = null)
    {
        var run = new AppRun(server).Unit(serial, firmware: firmware, props: props);
        token = run.SignedIn(serial.ToLowerInvariant() + "@menu.test", modelFor: serial);
        return run;
    }

    private AppRun Car(string serial, string firmware = Unis, Dictionary<string, string>? props = null) =>
        Car(serial, out _, firmware, props);

    /// <summary>Billing for a unit a run has identified: access bought and paid; the next start applies it.</summary>
    private void Pay(string serial, string token)
    {
        var userId = (int)server.State()["units"]![serial]!["owner_id"]!;
        var payment = server.Post("/payment/buyAccess", new { user_id = userId, headunit_uid = serial }, token);
        server.MarkPaid((string)payment["payment"]!["id"]!);
    }

    /// <summary>Third-party apps on the unit, beside its system launchers and settings.</summary>
    private static void Apps(AppRun run, string serial, params string[] packages)
    {
        // System entries stand for the unit's own launchers and settings, which hide, show and
        // listing leave alone.
        JsonObject Entry(string path, bool system) => new()
        {
            ["path"] = path, ["hidden"] = false, ["enabled"] = true, ["system"] = system, ["permissions"] = new JsonArray(), ["compiled"] = null,
        };
        var all = new JsonObject
        {
            ["com.incall.apps.launcher"] = Entry("/system/app/IncallLauncher/IncallLauncher.apk", true),
            ["com.iflytek.autofly.launcher"] = Entry("/system/app/AutoflyLauncher/AutoflyLauncher.apk", true),
            ["com.android.settings"] = Entry("/system/priv-app/Settings/Settings.apk", true),
        };
        foreach (var package in packages) all[package] = Entry($"/data/app/{package}-1/base.apk", false);
        // Replaces the unit's whole package list; nothing from before is kept.
        File.WriteAllText(Path.Combine(run.AdbState, serial, "packages.json"), all.ToJsonString());
    }

    /// <summary>An APK in the program's apk folder, made like the server's fake APKs.</summary>
    private static void ApkInFolder(AppRun run, string name, string package)
    {
        Directory.CreateDirectory(Path.Combine(run.AppDir, "apk"));
        using var zip = ZipFile.Open(Path.Combine(run.AppDir, "apk", name), ZipArchiveMode.Create);
        using var writer = new StreamWriter(zip.CreateEntry("AndroidManifest.xml").Open());
        writer.Write($"<manifest package=\"{package}\"/>");
    }

    private static JsonNode? Package(AppRun run, string serial, string package) => run.UnitJson("packages", serial)[package];

    private static string? PolicyControl(AppRun run, string serial) => (string?)run.UnitJson("settings", serial)["global"]!["policy_control"];

    private IEnumerable<JsonNode> Installs(string serial) =>
        server.State()["installs"]!.AsArray().Select(i => i!).Where(i => (string)i["headunit_uid"]! == serial);

    /// <summary>
    /// Counts non-overlapping occurrences, e.g. "abab" and "ab" give (4 - 0) / 2 = 2. An empty part
    /// divides by zero.
    /// </summary>
    private static int Count(string text, string part) => (text.Length - text.Replace(part, "").Length) / part.Length;

    // ---- main menu -------------------------------------------------------------------------

    [Fact]
    public void BuyAccess_ShowsThePaymentLink_AndTheUnitStaysWithoutAccess()
    {
        using var run = Car("HUMBUY0001");

        var (_, output) = run.Run("B\n\nX\n");
        var payment = server.State()["payments"]!.AsArray().Single(p => (string)p!["headunit_uid"]! == "HUMBUY0001")!;
        Assert.Contains($"{server.Url}/pay/{payment["id"]}", output);
        Assert.Contains("Оплата: 1500.00 RUB", output);
        Assert.False((bool)payment["paid"]!);
        Assert.Null(server.State()["units"]!["HUMBUY0001"]!["uid"]);
        // The menu is drawn twice, and the buy item is still listed after paying is only started.
        Assert.Equal(2, Count(output, "B. Приобрести доступ"));
    }

    [Fact]
    public void ApkFolder_Continue_GoesThroughTheServerJob_InstallsTheResignedApk_AndRecordsIt()
    {
        using var run = Car("HUMAPK0001", firmware: Cs35);
        ApkInFolder(run, "example.apk", "com.example.app");

        var (_, output) = run.Run("1\n1\n\nX\n");
        Assert.DoesNotContain("Установить без смены подписи", output);
        var state = server.State();
        Assert.Contains(state["jobs"]!.AsObject(), j => (string)j.Value!["headunit_uid"]! == "HUMAPK0001" && (string)j.Value["status"]! == "done");
        Assert.Equal("pm install", (string)Package(run, "HUMAPK0001", "com.example.app")!["installed_via"]!);
        // A re-signed APK carries the unit certificate's fingerprint in META-INF/CALTE.SF.
        using (var apk = ZipFile.OpenRead(run.UnitFile("/data/app/com.example.app-1/base.apk", "HUMAPK0001")))
        using (var reader = new StreamReader(apk.GetEntry("META-INF/CALTE.SF")!.Open()))
            Assert.Equal((string)state["certificates"]!["HUMAPK0001"]!["fingerprint"]!, reader.ReadToEnd());
        Assert.Contains(Installs("HUMAPK0001"), i => (string)i["package_name"]! == "com.example.app");
    }

    [Fact]
    public void ApkFolder_WithoutResigning_IsOfferedOnUnsignedFirmware_AndInstallsTheFileAsIs()
    {
        using var run = Car("HUMAPK0002");
        ApkInFolder(run, "plain app.apk", "com.example.plain");

        var (_, output) = run.Run("1\n2\n\nX\n");
        Assert.Contains("2. Установить без смены подписи", output);
        using (var apk = ZipFile.OpenRead(run.UnitFile("/data/app/com.example.plain-1/base.apk", "HUMAPK0002")))
            Assert.Null(apk.GetEntry("META-INF/CALTE.SF"));
        Assert.DoesNotContain(server.State()["jobs"]!.AsObject(), j => (string)j.Value!["headunit_uid"]! == "HUMAPK0002");
        Assert.Contains(Installs("HUMAPK0002"), i => (string)i["package_name"]! == "com.example.plain");

        // The server is gone when the install is to be recorded: the failure is printed and the install goes on
        using var own = new ServerStandIn();
        using var offline = new AppRun(own).Unit("HUMAPK0003");
        offline.SignedIn("humapk0003@menu.test", modelFor: "HUMAPK0003");
        ApkInFolder(offline, "plain.apk", "com.example.plain");
        using var process = offline.Start();
        var shown = new StringBuilder();
        process.OutputDataReceived += (_, e) => { lock (shown) shown.AppendLine(e.Data); };
        process.BeginOutputReadLine();
        // Waits up to 30 s for the main menu, so sign-in has gone through before the server stops.
        for (var i = 0; i < 300 && !shown.ToString().Contains("Главное меню"); i++) Thread.Sleep(100);
        own.Stop();
        process.StandardInput.Write("1\n2\n\n");
        process.StandardInput.Close();
        Assert.True(process.WaitForExit(30000));
        // The parameterless WaitForExit also waits until the asynchronous output events are all
        // handled, so the check below sees every line.
        process.WaitForExit();
        Assert.NotNull(Package(offline, "HUMAPK0003", "com.example.plain"));
        // OutputDataReceived runs on another thread, hence the lock.
        lock (shown) Assert.Contains("Готово", shown.ToString());
    }

    [Fact]
    public void Hur_IsRefusedWithoutAccess_AndInstalledWithAccess()
    {
        using var run = Car("HUMHUR0001", out var token);

        var (_, refused) = run.Run("2\n\nX\n");
        Assert.Contains("Платный контент недоступен. Приобретите доступ", refused);
        Assert.Null(Package(run, "HUMHUR0001", "gb.xxy.hr"));

        // The payment is applied at the next start, which is the run below.
        Pay("HUMHUR0001", token);
        run.Run("2\nX\n");
        Assert.NotNull(Package(run, "HUMHUR0001", "gb.xxy.hr"));
        Assert.Contains(Installs("HUMHUR0001"), i => (string)i["package_name"]! == "gb.xxy.hr" && (string)i["root"]! == "1");
    }

    [Fact]
    public void Item3_OnCs35Firmware_PushesTheLauncherModIntoSystemApp()
    {
        using var run = Car("HUMCS35001", firmware: Cs35);

        var (_, output) = run.Run("3\n1\n0\n0\nX\n");
        Assert.Contains("3. [>] CS 35 Plus NEW", output);
        Assert.DoesNotContain("CS 55 / UNI-S", output);
        const string apk = "/system/app/IncallLauncherSport/IncallLauncherSport.apk";
        using (var zip = ZipFile.OpenRead(run.UnitFile(apk, "HUMCS35001")))
        using (var reader = new StreamReader(zip.GetEntry("AndroidManifest.xml")!.Open()))
            Assert.Contains("package=\"com.incall.apps.launcher\"", reader.ReadToEnd());
        // The pushed system APK gets mode 644 after /system was remounted.
        Assert.Equal("644", (string)run.UnitJson("modes", "HUMCS35001")[apk]!);
        Assert.True((bool)run.UnitJson("state", "HUMCS35001")["remounted"]!);
        Assert.False(Directory.Exists(run.UnitFile("/data/data/com.incall.apps.launcher", "HUMCS35001")));
    }

    [Fact]
    public void FreeSpace_ShowsTheDataPartition()
    {
        // Sizes are in KB: 1048576 KB = 1024 MB free of 4194304 KB = 4096 MB.
        using var run = Car("HUMFREE001", props: new() { ["stub.free_kb./data"] = "1048576", ["stub.total_kb./data"] = "4194304" });

        var (_, output) = run.Run("F\n\nX\n");
        Assert.Contains("/data: свободно 1024 МБ из 4096 МБ", output);
        Assert.DoesNotContain("Зеркалировать", output);
    }

    [Fact]
    public void Mirror_IsListedOnCs35Firmware_AndStartsTheMirrorForTheUnit()
    {
        using var run = Car("HUMMIR0001", firmware: Cs35);

        var (_, output) = run.Run("M\n\nX\n");
        Assert.Contains("M. Зеркалировать экран ГУ в отдельном окне", output);
        var log = Path.Combine(run.AdbState, "scrcpy.log");
        // The mirror starts apart from the menu, so this waits up to 50 × 100 ms = 5 s for its
        // log.
        for (var i = 0; i < 50 && !File.Exists(log); i++) Thread.Sleep(100);
        Assert.Contains("--serial=HUMMIR0001", File.ReadAllText(log));
    }

    [Fact]
    public void HideApps_ThenShowApps_FlipTheHiddenFlagOfInstalledAppsOnly()
    {
        using var run = Car("HUMHIDE001");
        Apps(run, "HUMHIDE001", "com.example.one", "com.example.two");

        Assert.Contains("Скрыто приложений: 2", run.Run("HA\n\nX\n").Output);
        Assert.True((bool)Package(run, "HUMHIDE001", "com.example.one")!["hidden"]!);
        Assert.True((bool)Package(run, "HUMHIDE001", "com.example.two")!["hidden"]!);
        Assert.False((bool)Package(run, "HUMHIDE001", "com.android.settings")!["hidden"]!);

        Assert.Contains("Возвращено приложений: 2", run.Run("SA\n\nX\n").Output);
        Assert.False((bool)Package(run, "HUMHIDE001", "com.example.one")!["hidden"]!);
        Assert.False((bool)Package(run, "HUMHIDE001", "com.example.two")!["hidden"]!);
    }

    [Fact]
    public void ClearLaunchers_ClearsTheInstalledLaunchersData()
    {
        using var run = Car("HUMCLR0001");
        var file = run.UnitFile("/data/data/com.incall.apps.launcher/files/desktop.db", "HUMCLR0001");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, "icons");

        var (_, output) = run.Run("CC\n\nX\n");
        Assert.Contains("Данные com.iflytek.autofly.launcher очищены", output);
        Assert.False(File.Exists(file));
        Assert.Equal(1, (int)Package(run, "HUMCLR0001", "com.incall.apps.launcher")!["cleared"]!);
        Assert.Equal(1, (int)Package(run, "HUMCLR0001", "com.iflytek.autofly.launcher")!["cleared"]!);
        // Only launchers are cleared, so settings has no "cleared" field.
        Assert.Null(Package(run, "HUMCLR0001", "com.android.settings")!["cleared"]);
    }

    [Fact]
    public void Additional_AdbOverWifi_KeepsPort5555()
    {
        using var run = Car("HUMWIFI001");

        var (_, output) = run.Run("00\n2\n0\nX\n");
        Assert.Contains("ADB через Wi-Fi включен, порт 5555", output);
        Assert.Equal(5555, (int)run.UnitJson("state", "HUMWIFI001")["tcpip"]!);
        Assert.Equal("5555", (string)run.UnitJson("props", "HUMWIFI001")["persist.adb.tcp.port"]!);
    }

    [Fact]
    public void Additional_SpeedCompile_AtTheFreeSpaceThreshold_CompilesTheChosenApp()
    {
        // 300 KB free is allowed, while 200 KB is refused (see
        // SpeedCompile_BelowTheFreeSpaceThreshold_IsRefused).
        using var run = Car("HUMSPD0001", props: new() { ["stub.free_kb./data"] = "300" });
        Apps(run, "HUMSPD0001", "com.example.one", "com.example.two");

        // Here apps are numbered from 1, so "2" picks com.example.two.
        var (_, output) = run.Run("00\n3\n2\n0\nX\n");
        Assert.Contains("1. com.example.one", output);
        Assert.Equal("speed", (string)Package(run, "HUMSPD0001", "com.example.two")!["compiled"]!);
        Assert.Null(Package(run, "HUMSPD0001", "com.example.one")!["compiled"]);
    }

    [Fact]
    public void Additional_RestoreAccess_IsListedOnlyWithAccess_AndWritesTheServersPatch()
    {
        using var run = Car("HUMACC0001", out var token);
        Assert.DoesNotContain("Восстановить доступ", run.Run("00\n0\nX\n").Output);
        Pay("HUMACC0001", token);
        // Only log lines written after this point are counted below.
        var logged = run.UnitLog("HUMACC0001").Length;

        var (_, output) = run.Run("00\nA\n0\nX\n");
        Assert.Contains("A. Восстановить доступ к платному контенту", output);
        Assert.DoesNotContain("Приобрести доступ", output);
        Assert.Contains("Готово", output);
        // The main menu writes the patch on each drawing (twice here); A writes it once more.
        Assert.Equal(3, Count(run.UnitLog("HUMACC0001")[logged..], "> /data/local/tmp/.calte_patch"));
        var state = server.State();
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes((string)state["secret"]!));
        var patch = Convert.ToHexString(hmac.ComputeHash(Encoding.UTF8.GetBytes("HUMACC0001:" + (string)state["units"]!["HUMACC0001"]!["uid"]!))).ToLowerInvariant();
        Assert.Equal(patch + "\n", File.ReadAllText(run.UnitFile("/data/local/tmp/.calte_patch", "HUMACC0001")));
    }

    [Fact]
    public void Exit_EndsTheProgram_WithoutReadingFurtherInput()
    {
        using var run = Car("HUMEXIT001");

        // X ends the program with code 0, and the "F" after it is never read.
        var (code, output) = run.Run("X\nF\n\n");
        Assert.Equal(0, code);
        Assert.Equal(1, Count(output, "Главное меню"));
        Assert.DoesNotContain("Свободное место", output);
    }

    // ---- UNI-S screen ----------------------------------------------------------------------

    [Fact]
    public void UnisMods_WithAccess_InstallBothYandexNavigatorVersions_AndPrepareTheirFolders()
    {
        using var run = Car("HUMNAV0001", out var token);
        var tencent = run.UnitFile("/user_data/tencent/ru.yandex.yandexnavi/cache", "HUMNAV0001");
        Directory.CreateDirectory(tencent);
        run.Run("X\n");
        Pay("HUMNAV0001", token);

        var (_, output) = run.Run("3\n1\n1\n1\n1\n2\n4\n0\n0\nX\n");
        Assert.Contains("CS 55 / UNI-S | Установка модов", output);
        var log = run.UnitLog("HUMNAV0001");
        Assert.Contains("pm install -g -r -d '/data/local/tmp/yanavi_15.9.2.apk'", log);
        Assert.Contains("pm install -g -r -d '/data/local/tmp/yanavi_21.4.1.apk'", log);
        // Both navigator versions install over the same package, hence 2.
        Assert.Equal(2, (int)Package(run, "HUMNAV0001", "ru.yandex.yandexnavi")!["installs"]!);
        Assert.True(Directory.Exists(run.UnitFile("/resources/dadao/ru.yandex.yandexnavi/files/mapkit", "HUMNAV0001")));
        // The whole parent of the cache folder is removed, not only the cache.
        Assert.False(Directory.Exists(Path.GetDirectoryName(tencent)));
        Assert.NotNull(Package(run, "HUMNAV0001", "com.lazycatsoftware.lmd"));
        foreach (var folder in new[] { "cache", "files", "data/cache", "data/files" })
            Assert.True(Directory.Exists(run.UnitFile("/resources/dadao/com.lazycatsoftware.lmd/" + folder, "HUMNAV0001")), folder);
    }

    [Fact]
    public void UnisApps_3To8_InstallWithoutAccess_WithTheirExtraSteps()
    {
        using var run = Car("HUMAPP0001");

        var (_, output) = run.Run("3\n3\n\n0\n4\n\n5\n6\n7\n8\n0\nX\n");
        Assert.DoesNotContain("CS 35 Plus NEW", output);
        Assert.Contains("https://t.me/tuning_app_channel", output);
        Assert.Contains("https://t.me/heat_dev", output);
        // One of these apps' extra steps turns on ADB over Wi-Fi on port 5555.
        Assert.Equal(5555, (int)run.UnitJson("state", "HUMAPP0001")["tcpip"]!);
        foreach (var package in new[] { "ru.tuning.ellanotweaker", "ru.heatdev.seatheat", "ru.hudspeed.app", "mark.via", "com.maxmpz.equalizer", "ru.yandex.androidkeyboard" })
        {
            Assert.NotNull(Package(run, "HUMAPP0001", package));
            Assert.Contains(Installs("HUMAPP0001"), i => (string)i["package_name"]! == package);
        }
        Assert.Contains("android.permission.DUMP", Package(run, "HUMAPP0001", "com.maxmpz.equalizer")!["permissions"]!.AsArray().Select(p => (string)p!));
        // These apps need no access, so the unit still has no uid.
        Assert.Null(server.State()["units"]!["HUMAPP0001"]!["uid"]);
    }

    [Fact]
    public void UnisService_EsExplorer_IsInstalledAsASystemApp_AndTheSecondTimeSaysAlreadyInstalled()
    {
        using var run = Car("HUMES00001");
        // Left by an earlier run that stopped after unpacking
        Directory.CreateDirectory(Path.Combine(run.Temp, "CalteVo", "ES"));
        // A stale unpacked ES.apk, which the install must replace.
        File.WriteAllText(Path.Combine(run.Temp, "CalteVo", "ES", "ES.apk"), "old");

        // Asks for the install twice; only the second says it is already there.
        var (_, output) = run.Run("3\n00\n2\n00\n2\n\n0\nX\n");
        Assert.Equal(1, Count(output, "ES проводник уже установлен"));
        var modes = run.UnitJson("modes", "HUMES00001");
        using var package = ZipFile.OpenRead(Path.Combine(server.DataDir, "runtime", "files", "ellano", "preinstall", "UNIS", "root", "ES.zip"));
        // Folder entries have an empty Name and are skipped. Each file lands at "/system/app/" +
        // its entry path.
        foreach (var file in package.Entries.Where(e => e.Name != "").Select(e => "/system/app/" + e.FullName))
        {
            Assert.True(File.Exists(run.UnitFile(file, "HUMES00001")), file);
            Assert.Equal("644", (string)modes[file]!);
            Assert.Equal("755", (string)modes[Path.GetDirectoryName(file)!]!);
        }
        // The copy pushed to /data/local/tmp is removed afterwards.
        Assert.False(Directory.Exists(run.UnitFile("/data/local/tmp/ES", "HUMES00001")));
    }

    [Fact]
    public void UnisService_Reboot_RebootsTheUnit_AndCloses()
    {
        using var run = Car("HUMBOOT001");

        var (code, output) = run.Run("3\n00\n1\n\nX\n");
        Assert.Equal(0, code);
        Assert.Contains("Устройство перезагружается", output);
        Assert.Equal(1, (int)run.UnitJson("state", "HUMBOOT001")["reboots"]!);
        // The reboot closes the program, so the menu is drawn once and the X is never read.
        Assert.Equal(1, Count(output, "Главное меню"));
    }

    // ---- rules -----------------------------------------------------------------------------

    [Fact]
    public void StatusBarAppList_NumbersAppsFrom2_AndWritesTheChosenPackages()
    {
        using var run = Car("HUMNUM0001");
        Apps(run, "HUMNUM0001", "com.example.one", "com.example.two", "com.example.three");

        var (_, output) = run.Run("H\n1\n2 3\n0\nX\n");
        // Apps are sorted by name and numbered from 2: one is 2, three is 3, two is 4, so "2 3"
        // picks one and three.
        Assert.Contains("2. com.example.one", output);
        Assert.Contains("4. com.example.two", output);
        // The written list ends with a comma.
        Assert.Equal("immersive.status=com.example.one,com.example.three,", PolicyControl(run, "HUMNUM0001"));
    }

    [Fact]
    public void PolicyControl_ShowAndHideMenus_WriteTheirValues_EachReplacingTheLast()
    {
        using var run = Car("HUMPOL0001");
        Apps(run, "HUMPOL0001", "com.example.one", "com.example.two");

        run.Run("H\n2\n1\n3\n0\n3\n2\n1\n4\n2\n0\n0\nX\n");
        // The value is the last space-separated word of each log line that writes policy_control,
        // in the order written.
        var written = run.UnitLog("HUMPOL0001").Split('\n').Where(l => l.Contains("policy_control")).Select(l => l[(l.LastIndexOf(' ') + 1)..]);
        Assert.Equal(
            ["immersive.status=null", "immersive.status=-com.example.two", "immersive.navigation=com.example.one,", "immersive.navigation=*", "immersive.navigation=-com.example.one"],
            written);
        Assert.Equal("immersive.navigation=-com.example.one", PolicyControl(run, "HUMPOL0001"));
    }

    [Fact]
    public void SpeedCompile_BelowTheFreeSpaceThreshold_IsRefused()
    {
        using var run = Car("HUMSPD0002", props: new() { ["stub.free_kb./data"] = "200" });
        Apps(run, "HUMSPD0002", "com.example.one");

        var (_, output) = run.Run("00\n3\n\n0\nX\n");
        Assert.Contains("Недостаточно места", output);
        // A refusal never reaches the compile command.
        Assert.DoesNotContain("compile", run.UnitLog("HUMSPD0002"));
        Assert.Null(Package(run, "HUMSPD0002", "com.example.one")!["compiled"]);
    }

    [Fact]
    public void ApkFolder_Empty_SaysThereAreNoApkFiles()
    {
        using var run = Car("HUMAPK0003", firmware: Cs35);

        var (_, output) = run.Run("1\n1\n\nX\n");
        Assert.Contains("нет APK файлов", output);
        Assert.DoesNotContain(server.State()["jobs"]!.AsObject(), j => (string)j.Value!["headunit_uid"]! == "HUMAPK0003");
    }

    [Fact]
    public void ApkFolder_ServerJobFailure_ShowsTheServersMessage_AndInstallsNothing()
    {
        using var run = Car("HUMAPK0004", firmware: Cs35);
        Directory.CreateDirectory(Path.Combine(run.AppDir, "apk"));
        // Not a zip, so the server job fails on it.
        File.WriteAllText(Path.Combine(run.AppDir, "apk", "broken.apk"), "not a zip");

        var (_, output) = run.Run("1\n1\n\nX\n");
        Assert.Contains("Ошибка обработки APK на сервере: Некорректный APK: broken.apk", output);
        Assert.DoesNotContain("pm install", run.UnitLog("HUMAPK0004"));
        Assert.Empty(Installs("HUMAPK0004"));
    }
}
