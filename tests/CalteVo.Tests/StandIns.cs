using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;

namespace CalteVo.Tests;

/// <summary>The server stand-in on a free 127.0.0.1 port with its own copy of the shipped data.</summary>
public sealed class ServerStandIn : IDisposable
{
    /// <summary>
    /// The OS picks a free loopback port, which is released at once so the server process can bind
    /// it.
    /// </summary>
    public int Port { get; } = FreePort();
    public string DataDir { get; } = Directory.CreateTempSubdirectory("calte-server-").FullName;
    public HttpClient Http { get; } = new();
    public string Url => $"http://127.0.0.1:{Port}";
    private Process? _process;

    public ServerStandIn()
    {
        // The tests write to this copy, so the shipped data under stubs stays unchanged between
        // runs.
        foreach (var file in Directory.GetFiles(Path.Combine(Repo.Root, "stubs/Server/data"), "*.json"))
            File.Copy(file, Path.Combine(DataDir, Path.GetFileName(file)));
        Start();
    }

    public void Start()
    {
        var dll = Path.Combine(Repo.Root, "stubs/Server/bin", Repo.Configuration, "net10.0/Server.dll");
        _process = Process.Start(new ProcessStartInfo("dotnet") { ArgumentList = { dll, "--urls", Url, "--data", DataDir }, RedirectStandardOutput = true, RedirectStandardError = true })!;
        // The output is read and dropped so the pipe keeps draining and the server never blocks on
        // a full buffer.
        _process.OutputDataReceived += (_, _) => { };
        _process.BeginOutputReadLine();
        // This polls up to 100 times with 100 ms pauses, about ten seconds plus request time.
        // Refused connections surface as AggregateException from .Result until the server listens.
        for (var i = 0; i < 100; i++)
        {
            try
            {
                if (Http.GetAsync(Url + "/api/app/version_info").Result.IsSuccessStatusCode) return;
            }
            catch (AggregateException) { }
            Thread.Sleep(100);
        }
        throw new InvalidOperationException("server stand-in did not start");
    }

    public void Stop()
    {
        // Killing the whole tree also ends children of the dotnet host. Waiting for exit lets
        // Dispose delete DataDir after the server has let go of its files.
        _process?.Kill(true);
        _process?.WaitForExit();
    }

    public JsonNode State() => JsonNode.Parse(Http.GetStringAsync(Url + "/test/state").Result)!;

    public void MarkPaid(string paymentId) =>
        Http.PostAsync($"{Url}/test/payments/{paymentId}/paid", null).Result.EnsureSuccessStatusCode();

    public JsonNode Post(string path, object body, string? token = null)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, Url + "/api" + path) { Content = JsonContent.Create(body) };
        if (token != null) request.Headers.Authorization = new("Bearer", token);
        // The body is parsed whatever the status code, so error replies come back as JSON too. A
        // non-JSON body throws here.
        return JsonNode.Parse(Http.SendAsync(request).Result.Content.ReadAsStringAsync().Result)!;
    }

    /// <summary>Creates an account and returns its token.</summary>
    public string SignUp(string email, string password)
    {
        // The sign-up reply is not checked, so an existing email with the same password still
        // signs in below.
        Post("/user/signup", new { email, password, master = 0, version = "1.0.0" });
        return Post("/user/signin", new { email, password, version = "1.0.0" })["token"]!.GetValue<string>();
    }

    public void Dispose()
    {
        Stop();
        Directory.Delete(DataDir, true);
    }

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}

/// <summary>
/// All tests in this collection share one server instance and do not run in parallel with each
/// other.
/// </summary>
[CollectionDefinition("stand-ins")]
public class StandInsCollection : ICollectionFixture<ServerStandIn>;

public static class Repo
{
    public static readonly string Root = FindRoot();
    /// <summary>
    /// For a base folder such as ".../bin/Debug/net10.0/", trimming the slash and taking the parent
    /// gives ".../bin/Debug", so the result is "Debug".
    /// </summary>
    public static readonly string Configuration = Path.GetFileName(Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd('/'))!);

    private static string FindRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir!.FullName, "CalteVo.sln"))) dir = dir.Parent;
        return dir.FullName;
    }
}

/// <summary>
/// One copy of the built program in a temp folder, with its own config.ini, home folder (settings)
/// and adb stand-in state, started as a user starts it: from its folder, input typed line by line.
/// </summary>
public sealed class AppRun : IDisposable
{
    public const string Serial = "HU7F3A9C21";
    public string Dir { get; } = Directory.CreateTempSubdirectory("calte-run-").FullName;
    public string AppDir => Path.Combine(Dir, "app");
    public string Home => Path.Combine(Dir, "home");
    public string AdbState => Path.Combine(Dir, "adb");
    public string SettingsDir => Path.Combine(Home, ".config", "CalteVo");
    /// <summary>The system temp folder, with a space in its path as under a user name with a space.</summary>
    public string Temp => Path.Combine(Dir, "temp folder");
    public ServerStandIn Server { get; }

    private readonly List<JsonObject> _devices = [];

    public AppRun(ServerStandIn server, string? serverUrl = null)
    {
        Server = server;
        var output = Path.Combine(Repo.Root, "CalteVo/bin", Repo.Configuration, "net10.0");
        foreach (var file in Directory.GetFiles(output, "*", SearchOption.AllDirectories))
        {
            // These folders are not copied. The tools folder is made below from links to the
            // stubs.
            if (file.StartsWith(Path.Combine(output, "tools")) || file.StartsWith(Path.Combine(output, "apk"))) continue;
            var target = Path.Combine(AppDir, Path.GetRelativePath(output, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }
        var url = serverUrl ?? server.Url;
        // The API address is always the server URL plus "/api", the same layout ServerStandIn.Post
        // uses.
        File.WriteAllText(Path.Combine(AppDir, "config.ini"), $"[Server]\nURL={url}\nAPI={url}/api\n\n[Adb]\npassword=\nforce_pm=false\n");
        Directory.CreateDirectory(Path.Combine(AppDir, "tools"));
        File.CreateSymbolicLink(Path.Combine(AppDir, "tools/adb"), Path.Combine(Repo.Root, "stubs/adb/adb"));
        File.CreateSymbolicLink(Path.Combine(AppDir, "tools/scrcpy"), Path.Combine(Repo.Root, "stubs/scrcpy/scrcpy"));
        Directory.CreateDirectory(AdbState);
        Directory.CreateDirectory(Home);
        Directory.CreateDirectory(Temp);
    }

    /// <summary>Attaches a head unit to the adb stand-in; props override the unit's defaults.</summary>
    public AppRun Unit(string serial = Serial, string state = "device", string firmware = "SWC.203.V1.2.0", Dictionary<string, string>? props = null)
    {
        _devices.Add(new JsonObject { ["serial"] = serial, ["state"] = state });
        // Every call rewrites the list with all units attached so far. Clones are needed because a
        // JsonNode can belong to only one parent.
        File.WriteAllText(Path.Combine(AdbState, "devices.json"), new JsonArray(_devices.Select(d => (JsonNode)d.DeepClone()).ToArray()).ToJsonString());
        var all = new Dictionary<string, string>
        {
            ["ro.serialno"] = serial, ["ro.build.display.id"] = firmware, ["ro.build.version.release"] = "9",
            ["ro.product.cpu.abi"] = "armeabi-v7a", ["persist.sys.tuid"] = "TUID" + serial, ["persist.sys.vin"] = "LVVDB11B0ND000001",
            ["ro.product.model"] = "UNI-S", ["stub.rootable"] = "1", ["stub.free_kb./data"] = "8000000", ["stub.total_kb./data"] = "16000000",
        };
        foreach (var (key, value) in props ?? []) all[key] = value;
        Directory.CreateDirectory(Path.Combine(AdbState, serial));
        File.WriteAllText(Path.Combine(AdbState, serial, "props.json"), JsonSerializer.Serialize(all));
        return this;
    }

    /// <summary>A user who has accepted the EULA and signed in before, whose unit model is known.</summary>
    public string SignedIn(string email, string password = "secret1", string? modelFor = Serial)
    {
        var token = Server.SignUp(email, password);
        Directory.CreateDirectory(SettingsDir);
        File.WriteAllText(Path.Combine(SettingsDir, "eula"), "1");
        // The saved credentials take the form "email:password:token".
        File.WriteAllText(Path.Combine(SettingsDir, "token"), $"{email}:{password}:{token}");
        if (modelFor != null)
            Server.Post("/car/addModelName", new { headunit_uid = modelFor, model_name = "Ellano CS55 / UNI-S" }, token);
        return token;
    }

    public JsonNode UnitJson(string name, string serial = Serial) =>
        JsonNode.Parse(File.ReadAllText(Path.Combine(AdbState, serial, name + ".json")))!;

    public string UnitLog(string serial = Serial)
    {
        var log = Path.Combine(AdbState, serial, "commands.log");
        return File.Exists(log) ? File.ReadAllText(log) : "";
    }

    public string UnitFile(string devicePath, string serial = Serial) =>
        Path.Combine(AdbState, serial, "fs", devicePath.TrimStart('/'));

    public Process Start(params string[] args) => StartProgram("CalteVo", args);

    public Process StartProgram(string program, string[] args)
    {
        var start = new ProcessStartInfo(Path.Combine(AppDir, program))
        {
            WorkingDirectory = AppDir,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
        };
        foreach (var arg in args) start.ArgumentList.Add(arg);
        start.Environment["HOME"] = Home;
        start.Environment["TMPDIR"] = Temp;
        // With XDG_CONFIG_HOME unset, settings land under HOME/.config, which is SettingsDir.
        start.Environment.Remove("XDG_CONFIG_HOME");
        start.Environment["ADB_STUB_STATE"] = AdbState;
        start.Environment["TERM"] = "dumb";
        return Process.Start(start)!;
    }

    /// <summary>Runs the program with the given input lines and returns its exit code and output.</summary>
    public (int Code, string Output) Run(string input, params string[] args) => RunProgram("CalteVo", input, args);

    public (int Code, string Output) RunProgram(string program, string input, params string[] args)
    {
        using var process = StartProgram(program, args);
        var output = new StringBuilder();
        // The handlers run on pool threads, hence the lock. The final null Data event adds an
        // empty line.
        process.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        process.ErrorDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        // Only "\n" ends input lines, whatever line endings the test source has.
        process.StandardInput.Write(input.Replace("\r", ""));
        // Closing stdin gives end-of-input to any read past the given lines.
        process.StandardInput.Close();
        if (!process.WaitForExit(90_000))
        {
            process.Kill(true);
            throw new TimeoutException("program did not finish:\n" + output);
        }
        // The untimed wait also waits for the async output handlers to finish, so the output is
        // complete.
        process.WaitForExit();
        lock (output) return (process.ExitCode, output.ToString());
    }

    public void Dispose()
    {
        // Leftover files still held open do not fail the test.
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }
}
