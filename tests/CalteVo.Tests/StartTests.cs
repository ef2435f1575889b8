using System.Net;
using System.Text.Json.Nodes;
using CalteVo.Services;
using Xunit;

namespace CalteVo.Tests;

/// <summary>Start-up flow: EULA, sign-in, waiting for and identifying the unit, device choice, options.</summary>
[Collection("stand-ins")]
public class StartTests(ServerStandIn server)
{
    /// <summary>
    /// This returns null when no user has that email.
    /// </summary>
    private static JsonObject? User(JsonNode state, string email) =>
        state["users"]!.AsArray().FirstOrDefault(u => (string)u!["email"]! == email)?.AsObject();

    [Fact]
    public void Eula_IsShownUntilAccepted_AndAnyOtherAnswerCloses()
    {
        using var run = new AppRun(server);

        // Any answer other than acceptance closes the program before sign-in.
        var (_, refused) = run.Run("n\n");
        Assert.Contains("Условие соглашения", refused);
        Assert.DoesNotContain("Вход в аккаунт", refused);

        var (_, accepted) = run.Run("y\n");
        Assert.Contains("Условие соглашения", accepted);
        Assert.Contains("Вход в аккаунт", accepted);

        // Acceptance is remembered, so empty input goes straight to sign-in.
        var (_, again) = run.Run("");
        Assert.DoesNotContain("Условие соглашения", again);
        Assert.Contains("Вход в аккаунт", again);
    }

    [Fact]
    public void SignIn_NewEmailCreatesAccount_NextStartUsesSavedCredentials_WrongPasswordAsksAgain()
    {
        using var run = new AppRun(server).Unit();
        // This leaves an accepted EULA. Deleting the token then forces the sign-in prompt.
        run.SignedIn("existing@calte.test", modelFor: null);
        File.Delete(Path.Combine(run.SettingsDir, "token"));

        var (_, first) = run.Run("new-user@calte.test\nsecret1\n");
        Assert.NotNull(User(server.State(), "new-user@calte.test"));
        Assert.Contains("Выберите ваш автомобиль", first);

        var (_, second) = run.Run("");
        Assert.DoesNotContain("Почта:", second);
        Assert.Contains("Выберите ваш автомобиль", second);

        // A wrong saved password makes the program ask again, and the typed pair replaces the
        // file.
        File.WriteAllText(Path.Combine(run.SettingsDir, "token"), "new-user@calte.test:wrong-pass:x");
        var (_, wrong) = run.Run("new-user@calte.test\nsecret1\n");
        Assert.Contains("Неверный пароль. Попробуйте снова", wrong);
        Assert.Contains("Почта:", wrong);
        Assert.Contains("Выберите ваш автомобиль", wrong);
        Assert.StartsWith("new-user@calte.test:secret1:", File.ReadAllText(Path.Combine(run.SettingsDir, "token")));
        // The saved password is readable by its owner alone, also when the file was there before
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(Path.Combine(run.SettingsDir, "token")));
    }

    [Fact]
    public void Start_IdentifiesCar_RegistersPc_AsksModelOnce_AndOpensMainMenu()
    {
        using var run = new AppRun(server).Unit("HUFLOW0001", firmware: "SWC.203.FLOW");
        run.SignedIn("flow@calte.test", modelFor: null);

        // "5" answers the car choice and "X" leaves the main menu.
        var (code, output) = run.Run("5\nX\n");
        Assert.Equal(0, code);
        Assert.Contains("Выберите ваш автомобиль", output);
        Assert.Contains("Главное меню", output);
        Assert.Contains("Firmware: SWC.203.FLOW", output);
        Assert.Contains("Android version: 9", output);
        Assert.Contains("CPUABI: armeabi-v7a", output);
        Assert.Contains("TUID: TUIDHUFLOW0001", output);
        foreach (var phase in new[] { "Ожидание подключения ГУ…", "Идентификация автомобиля…", "Регистрация устройства…" })
            Assert.Contains(phase, output);

        var state = server.State();
        // The chosen model is kept both for this unit and for its firmware.
        Assert.Equal("Ellano CS55 / UNI-S", (string)state["unit_models"]!["HUFLOW0001"]!);
        Assert.Equal("Ellano CS55 / UNI-S", (string)state["firmware_models"]!["SWC.203.FLOW"]!);
        Assert.Contains(state["hardware"]!.AsArray(), h => (string)h!["headunit_uid"]! == "HUFLOW0001");
        Assert.Equal("SWC.203.FLOW", (string)state["units"]!["HUFLOW0001"]!["firmware"]!);

        // Once the model is known, the next start skips the car choice.
        var (_, second) = run.Run("X\n");
        Assert.DoesNotContain("Выберите ваш автомобиль", second);
        Assert.Contains("Главное меню", second);
    }

    [Fact]
    public void TwoDevices_AskWhichToUse_RefuseUnauthorized_AndSendLaterCallsToTheChosenOne()
    {
        // The first device is unauthorized, so choosing it must be refused and the choice asked
        // again.
        using var run = new AppRun(server).Unit("PHONE00001", state: "unauthorized").Unit("HUPICK0001");
        run.SignedIn("pick@calte.test", modelFor: "HUPICK0001");

        var (_, output) = run.Run("1\n\nR\n2\nX\n");
        Assert.Contains("Обнаружено несколько ADB-устройств", output);
        Assert.Contains("Устройство PHONE00001: состояние «unauthorized»", output);
        Assert.Contains("Подтвердите отладку по USB", output);
        Assert.Contains("Выбрано устройство: HUPICK0001", output);
        Assert.Contains("Главное меню", output);
        Assert.Contains("-s HUPICK0001 shell getprop ro.serialno", run.UnitLog("HUPICK0001"));
        // No identifying calls ever reach the refused device.
        Assert.DoesNotContain("getprop", run.UnitLog("PHONE00001"));
    }

    [Fact]
    public void BlacklistedHeadunit_IsRefused()
    {
        using var run = new AppRun(server).Unit("0123456789ABCDEF");
        run.SignedIn("black@calte.test", modelFor: "0123456789ABCDEF");

        var (_, output) = run.Run("\n");
        Assert.Contains("Установка на данный автомобиль не доступна.", output);
        Assert.DoesNotContain("Главное меню", output);
    }

    [Fact]
    public void Options_ClearDeletesUserData_RootPrintsItsMessage_MasterOpensTechnicianSignIn()
    {
        using var run = new AppRun(server);
        run.SignedIn("clear@calte.test");

        // -c removes the whole settings folder, so the next start asks for the EULA again.
        var (_, cleared) = run.Run("", "-c");
        Assert.Contains("Удаление данных пользователя", cleared);
        Assert.False(Directory.Exists(run.SettingsDir));
        var (_, next) = run.Run("y\n");
        Assert.Contains("Условие соглашения", next);
        Assert.Contains("Вход в аккаунт", next);

        Assert.Contains("Запуск с root-правами", run.Run("", "-r").Output);
        Assert.Contains("Вход в мастер-аккаунт", run.Run("", "-m").Output);
    }

    [Fact]
    public void FailureInsideTheFlow_GoesThroughTheErrorHandler_AndWaitsForAKey()
    {
        // A separate server because this test stops it, and the shared one must stay up for the
        // other tests.
        using var own = new ServerStandIn();
        using var run = new AppRun(own);
        run.SignedIn("down@calte.test");
        using var process = run.Start();
        var output = new System.Text.StringBuilder();
        process.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        process.BeginOutputReadLine();

        // No unit yet: the program signs in, then polls adb for a device. The server stops and then
        // the unit comes, so identification is the first call that finds no server.
        for (var i = 0; i < 300 && !File.Exists(Path.Combine(run.AdbState, "commands.log")); i++) Thread.Sleep(100);
        own.Stop();
        run.Unit();

        // After an error the program must stay open until a line is entered.
        Assert.False(process.WaitForExit(3000), "the program must wait for a key");
        process.StandardInput.WriteLine();
        Assert.True(process.WaitForExit(10000));
        lock (output)
        {
            Assert.Contains("Ошибка: Нет связи с сервером", output.ToString());
            Assert.DoesNotContain("Unhandled exception", output.ToString());
        }
    }

    [Fact]
    public void NetworkService_ListsEachLocalIpv4SubnetOnceAsA24Range()
    {
        var subnets = new NetworkService().GetLocalSubnets();

        Assert.Equal(subnets.Count, subnets.Distinct().Count());
        Assert.All(subnets, s =>
        {
            Assert.Matches(@"^\d+\.\d+\.\d+\.$", s.Subnet);
            // Every subnet covers hosts 1 to 255 of its first three octets.
            Assert.Equal((1, 255), (s.Start, s.End));
            Assert.False(s.Subnet.StartsWith("127."));
        });
        var expected = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up && n.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Loopback)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Where(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
            .Select(a => string.Join('.', a.Address.GetAddressBytes().Zip(a.IPv4Mask.GetAddressBytes(), (ip, mask) => ip & mask).Take(3)) + ".")
            .Distinct();
        Assert.Equal(expected.OrderBy(s => s), subnets.Select(s => s.Subnet).OrderBy(s => s));
    }
}
