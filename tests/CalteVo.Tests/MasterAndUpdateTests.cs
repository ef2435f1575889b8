using System.Text.Json.Nodes;
using Xunit;

namespace CalteVo.Tests;

/// <summary>Technician (master) mode, updates at start and the updater.</summary>
[Collection("stand-ins")]
public class MasterAndUpdateTests(ServerStandIn server)
{
    private const string MasterEmail = "master@calte.local";
    private const string MasterPassword = "master123";

    private static int MaxCars(ServerStandIn standIn) =>
        (int)standIn.State()["users"]!.AsArray().First(u => (string)u!["email"]! == MasterEmail)!["max_cars"]!;

    private static void Versions(ServerStandIn standIn, string appMin, string appLatest, string updaterMin)
    {
        // Turns a dotted version into the integer code: the first part as is, later parts
        // left-padded to three digits, e.g. "1.2.0" gives "1" + "002" + "000" = 1002000. PadLeft
        // never cuts, so a part over three digits makes the code longer.
        static string Code(string v) => string.Concat(v.Split('.').Select((p, i) => i == 0 ? p : p.PadLeft(3, '0')));
        File.WriteAllText(Path.Combine(standIn.DataDir, "version.json"), new JsonObject
        {
            ["timestamp"] = 0, ["datetime"] = "2026-12-13 00:00:00",
            ["application"] = new JsonObject { ["min_version"] = appMin, ["min_code"] = int.Parse(Code(appMin)), ["latest_version"] = appLatest, ["latest_code"] = int.Parse(Code(appLatest)) },
            ["updater"] = new JsonObject { ["min_version"] = updaterMin, ["min_code"] = int.Parse(Code(updaterMin)), ["latest_version"] = updaterMin, ["latest_code"] = int.Parse(Code(updaterMin)) },
        }.ToJsonString());
    }

    /// <summary>The end of the name under which the program and the updater ask for their latest build on this machine, by their own rule.</summary>
    private static readonly string Latest =
        (OperatingSystem.IsWindows() ? "win" : OperatingSystem.IsMacOS() ? "osx" : OperatingSystem.IsLinux() ? "linux" : "unknown")
        + "_" + System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString().ToLower()
        + (OperatingSystem.IsWindows() ? ".exe" : "");

    /// <summary>A file the server stand-in offers for download, as a script that leaves a mark when started.</summary>
    private static void ServeScript(ServerStandIn standIn, string path, string script)
    {
        var file = Path.Combine(standIn.DataDir, "files", path);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, "#!/bin/sh\n" + script + "\n");
    }

    [Fact]
    public void MasterOption_RefusesAccountWithoutMasterFlag()
    {
        using var run = new AppRun(server);
        server.SignUp("plain@calte.test", "secret1");

        var (_, output) = run.Run("plain@calte.test\nsecret1\n\n", "-m");
        Assert.Contains("У вас недостаточно прав для авторизации.", output);
        Assert.DoesNotContain("Мастер-меню", output);
    }

    [Fact]
    public void MasterMenu_ShowsInstalls_OffersTopUps_UnpaidPaymentKeepsTheCount_PaidOneAddsInstalls()
    {
        using var own = new ServerStandIn();
        using var run = new AppRun(own);

        // The wrong password comes first, then the right one, item 1 and offer 3, which is 3500
        // for 5 cars.
        var (_, output) = run.Run($"{MasterEmail}\nwrong\n{MasterEmail}\n{MasterPassword}\n1\n3\n\n0\n", "-m");
        Assert.Contains("Неверный пароль", output);
        Assert.Contains("Кол-во доступных установок 0", output);
        foreach (var offer in new[] { "1. 800: 1 автомобиль", "2. 2250 3 автомобиля", "3. 3500 5 автомобиля", "4. 6000 10 автомобилей" })
            Assert.Contains(offer, output);
        var payment = own.State()["payments"]!.AsArray().Single()!;
        Assert.Equal((5, 3500m, false), ((int)payment["count"]!, (decimal)payment["amount"]!, (bool)payment["paid"]!));
        Assert.Contains((string)payment["id"]!, output);
        // An unpaid payment leaves max_cars at 0.
        Assert.Equal(0, MaxCars(own));

        own.MarkPaid((string)payment["id"]!);
        // Marking it paid shows 5 installs at the next master sign-in.
        Assert.Contains("Кол-во доступных установок 5", run.Run($"{MasterEmail}\n{MasterPassword}\n0\n", "-m").Output);
    }

    [Fact]
    public void MasterInNormalRun_AskedOnceToDeleteUserData_AccessRequestedFromInstalls()
    {
        using var own = new ServerStandIn();
        using var run = new AppRun(own).Unit("HUMASTER01");
        var token = run.SignedIn(MasterEmail, MasterPassword, "HUMASTER01");

        var (_, none) = run.Run("n\n\n");
        Assert.Contains("Удалить данные пользователя на этом устройстве?", none);
        Assert.Contains("Ошибка предоставления доступа: Недостаточно доступных установок", none);
        Assert.True(File.Exists(Path.Combine(run.SettingsDir, "token")));
        Assert.Contains("\"KeepCredentials\":true", File.ReadAllText(Path.Combine(run.SettingsDir, "settings.json")));

        var payment = (string)own.Post("/payment/buyMasterAccess", new { user_id = 1, sum = 800, count = 1 }, token)["payment"]!["id"]!;
        own.MarkPaid(payment);
        var (_, granted) = run.Run("X\n");
        Assert.DoesNotContain("Удалить данные пользователя", granted);
        Assert.Contains("Главное меню", granted);
        Assert.Contains("Тип доступа: Мастер", granted);
        Assert.NotNull(own.State()["units"]!["HUMASTER01"]!["uid"]);
        // The one bought install went to this unit, so the count is back at 0.
        Assert.Equal(0, MaxCars(own));
    }

    [Fact]
    public void NewerVersion_OffersUpdateOrPostpone()
    {
        using var own = new ServerStandIn();
        Versions(own, "1.0.0", "1.2.0", "1.0.0");
        using var run = new AppRun(own);

        // "2" postpones the update, and the program goes on to the agreement.
        var (_, output) = run.Run("2\n");
        Assert.Contains("Вышла новая версия v.1.2.0. Ваша версия v1.0.0", output);
        Assert.Contains("Условие соглашения", output);
    }

    [Fact]
    public void VersionBelowMinimum_StartsUpdaterWhichReplacesAndStartsTheProgram()
    {
        using var own = new ServerStandIn();
        // The minimum 2.0.0 is above the running 1.0.0, so the update is forced.
        Versions(own, "2.0.0", "2.0.0", "1.0.0");
        using var run = new AppRun(own);
        var mark = Path.Combine(run.Dir, "new-app-started");
        ServeScript(own, "client/updates/application/app_latest_" + Latest, $"echo started > {mark}");

        var (_, output) = run.Run("");
        Assert.Contains("Ваша версия v.1.0.0 устарела. Сейчас начнется обновление до v.2.0.0", output);
        Assert.DoesNotContain("Условие соглашения", output);
        // The updater starts the new program on its own, possibly after Run returns, so this waits
        // up to 100 × 100 ms = 10 s for the mark.
        for (var i = 0; i < 100 && !File.Exists(mark); i++) Thread.Sleep(100);
        Assert.True(File.Exists(mark), "the updater must start the downloaded program");
        Assert.StartsWith("#!/bin/sh", File.ReadAllText(Path.Combine(run.AppDir, "CalteVo")));
    }

    [Fact]
    public void OldUpdater_IsDownloadedAgain_MissingUpdater_IsReportedAndTheProgramGoesOn()
    {
        using var own = new ServerStandIn();
        // The updater minimum 1.0.1 is above the installed updater's 1.0.0.
        Versions(own, "1.0.0", "1.0.0", "1.0.1");
        using var run = new AppRun(own);
        var updater = Path.Combine(run.AppDir, "Updater");

        // Nothing to download yet: the old updater stays and the program goes on
        var (_, failed) = run.Run("\n");
        Assert.Contains("Ошибка получения файла", failed);
        Assert.Contains("Условие соглашения", failed);
        Assert.Equal("1.0.0", run.RunProgram("Updater", "", "--version").Output.Trim());

        ServeScript(own, "client/updates/updater/updater_latest_" + Latest, "echo 1.0.1");
        var (_, output) = run.Run("");
        Assert.Contains("Версия Апдейтера v.1.0.0 устарела", output);
        Assert.Equal("1.0.1", run.RunProgram("Updater", "", "--version").Output.Trim());

        // An updater that does not start tells no version and is downloaded again
        File.SetUnixFileMode(updater, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        Assert.Contains("Версия Апдейтера v. устарела", run.Run("").Output);
        Assert.Equal("1.0.1", run.RunProgram("Updater", "", "--version").Output.Trim());

        File.Delete(updater);
        var (_, missing) = run.Run("\n");
        Assert.Contains("Updater удален. Программа не будет обновляться.", missing);
        Assert.Contains("Условие соглашения", missing);
    }

    [Fact]
    public void Updater_PrintsVersion_ShowsItsWindow_AndForceUpdateReplacesAndStartsTheProgram()
    {
        using var own = new ServerStandIn();
        using var run = new AppRun(own);
        var mark = Path.Combine(run.Dir, "forced");

        Assert.Equal("1.0.0", run.RunProgram("Updater", "", "--version").Output.Trim());
        Assert.Contains("Программа обновления", run.RunProgram("Updater", "").Output);

        // Nothing to download: the installed program stays
        var program = File.ReadAllBytes(Path.Combine(run.AppDir, "CalteVo"));
        // -f forces the download. With nothing served it fails, and "\n" answers the prompt after
        // the error.
        Assert.Contains("Ошибка получения файла", run.RunProgram("Updater", "\n", "-f").Output);
        Assert.Equal(program, File.ReadAllBytes(Path.Combine(run.AppDir, "CalteVo")));
        Assert.False(File.Exists(mark));

        ServeScript(own, "client/updates/application/app_latest_" + Latest, $"echo started > {mark}");

        var (_, forced) = run.RunProgram("Updater", "", "-f");
        Assert.Contains("Старт обновления.", forced);
        Assert.True(File.Exists(mark));
        Assert.StartsWith("#!/bin/sh", File.ReadAllText(Path.Combine(run.AppDir, "CalteVo")));
    }
}
