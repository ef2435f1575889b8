// Stand-in for the service's server (sign-in, cars, access, jobs, files, billing): a small local replacement for tests and runs, not the real service.
// This file: the in-memory state saved to <data>/runtime/state.json, request body reading and the fake file generator.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CalteServer;

public class UserRec
{
    public int Id { get; set; }
    public string Email { get; set; }
    public string Salt { get; set; }
    public string PasswordHash { get; set; }
    public int Master { get; set; }
    public int MaxCars { get; set; }
    public string CreatedAt { get; set; }
}

public class UnitRec
{
    public string HeadunitUid { get; set; }
    public int OwnerId { get; set; }
    public string Root { get; set; }
    public string Firmware { get; set; }
    public string AndroidVersion { get; set; }
    public string CpuAbi { get; set; }
    public string Tuid { get; set; }
    public string Vin { get; set; }
    public string Uid { get; set; } // access id, null until the unit has access
    public string AccessSource { get; set; }
}

public class PaymentRec
{
    public string Id { get; set; }
    public string Kind { get; set; } // access | master
    public int UserId { get; set; }
    public string HeadunitUid { get; set; }
    public int Count { get; set; }
    public decimal Amount { get; set; }
    public string Status { get; set; } = "pending";
    public bool Paid { get; set; }
    public bool Applied { get; set; }
    public string Description { get; set; }
    public string CreatedAt { get; set; }
}

public class JobRec
{
    public string JobId { get; set; }
    public int UserId { get; set; }
    public string HeadunitUid { get; set; }
    public string Status { get; set; }
    public List<string> Files { get; set; } = new(); // names under runtime/files/jobs/<job_id>/
    public string Message { get; set; }
}

public class CertRec
{
    public string HeadunitUid { get; set; }
    public string Firmware { get; set; }
    public string Serial { get; set; }
    public string Fingerprint { get; set; }
    public string CreatedAt { get; set; }
}

public class State
{
    public string Secret { get; set; }
    public int NextUserId { get; set; } = 1;
    public List<UserRec> Users { get; set; } = new();
    public Dictionary<string, int> Tokens { get; set; } = new();
    public Dictionary<string, UnitRec> Units { get; set; } = new();
    public Dictionary<string, string> UnitModels { get; set; } = new();
    public Dictionary<string, string> FirmwareModels { get; set; } = new();
    public List<PaymentRec> Payments { get; set; } = new();
    public Dictionary<string, JobRec> Jobs { get; set; } = new();
    public List<Dictionary<string, string>> Installs { get; set; } = new();
    public List<Dictionary<string, string>> Hardware { get; set; } = new();
    public Dictionary<string, CertRec> Certificates { get; set; } = new();
    public Dictionary<string, Dictionary<string, string>> SeenFirmwares { get; set; } = new();
    public Dictionary<string, string> Downloads { get; set; } = new(); // one-time token -> file path
}

public static class Store
{
    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        WriteIndented = true,
    };

    public static readonly object Lock = new();
    public static string DataDir, RuntimeDir, StatePath;
    public static State S;
    static string _saved;

    public static string Now() => DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");
    public static string RandomHex(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();
    public static string Sha256Hex(string s) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(s))).ToLowerInvariant();
    public static string HashPassword(string salt, string password) => Sha256Hex(salt + ":" + password);

    public static void Init(string dataDir)
    {
        DataDir = Path.GetFullPath(dataDir);
        RuntimeDir = Path.Combine(DataDir, "runtime");
        StatePath = Path.Combine(RuntimeDir, "state.json");
        Directory.CreateDirectory(RuntimeDir);
        S = File.Exists(StatePath) ? JsonSerializer.Deserialize<State>(File.ReadAllText(StatePath), Json) : new State();
        S.Secret ??= RandomHex(32);
        var seed = ReadData("seed.json")?["users"]?.AsArray() ?? new JsonArray();
        foreach (var u in seed)
        {
            var email = (string)u["email"];
            if (email == null || S.Users.Any(x => x.Email.Equals(email, StringComparison.OrdinalIgnoreCase))) continue;
            AddUser(email, (string)u["password"] ?? "", (int?)u["master"] ?? 0, (int?)u["max_cars"] ?? 0);
        }
        Save();
        GenerateFiles();
    }

    public static UserRec AddUser(string email, string password, int master, int maxCars)
    {
        var salt = RandomHex(16);
        var user = new UserRec
        {
            Id = S.NextUserId++, Email = email, Salt = salt, PasswordHash = HashPassword(salt, password),
            Master = master, MaxCars = maxCars, CreatedAt = Now(),
        };
        S.Users.Add(user);
        return user;
    }

    /// <summary>Writes state.json only when the state actually changed.</summary>
    public static void Save()
    {
        var text = JsonSerializer.Serialize(S, Json);
        if (text == _saved) return;
        var tmp = StatePath + ".tmp";
        File.WriteAllText(tmp, text);
        File.Move(tmp, StatePath, true);
        _saved = text;
    }

    public static string StateJson() => JsonSerializer.Serialize(S, Json);

    public static JsonNode ReadData(string name)
    {
        var path = Path.Combine(DataDir, name);
        return File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path)) : null;
    }

    /// <summary>Resolves a relative path under root, refusing anything that escapes it.</summary>
    public static string SafePath(string root, string relative)
    {
        if (string.IsNullOrEmpty(relative)) return null;
        var rootFull = Path.GetFullPath(root);
        var full = Path.GetFullPath(Path.Combine(rootFull, relative.Replace('\\', '/').TrimStart('/')));
        return full.StartsWith(rootFull + Path.DirectorySeparatorChar) ? full : null;
    }

    // ---- fake files -------------------------------------------------------------------------

    public static byte[] FakeApk(string package)
    {
        using var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
        {
            AddText(zip, "AndroidManifest.xml", $"<manifest package=\"{package}\" android:versionName=\"1.0\"/>");
            AddText(zip, "classes.dex", $"fake dex for {package} (stand-in server)");
        }
        return ms.ToArray();
    }

    public static void AddText(ZipArchive zip, string name, string text)
    {
        using var w = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false));
        w.Write(text);
    }

    static void WriteIfMissing(string path, Func<byte[]> make)
    {
        if (File.Exists(path)) return;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, make());
    }

    /// <summary>(Re)creates missing fake files: mods from mods.json, the CS35 fixes and ES.zip.</summary>
    public static void GenerateFiles()
    {
        var files = Path.Combine(RuntimeDir, "files");
        var paid = Path.Combine(RuntimeDir, "paid");
        foreach (var m in ReadData("mods.json")?.AsArray() ?? new JsonArray())
        {
            var name = (string)m["name"];
            var package = (string)m["package"];
            foreach (var f in m["folders"]?.AsArray() ?? new JsonArray())
            {
                var folder = (string)f;
                var dir = (bool?)m["paid"] == true ? Path.Combine(paid, folder) : Path.Combine(files, "ellano", "mods", folder);
                WriteIfMissing(Path.Combine(dir, name + ".apk"), () => FakeApk(package));
            }
        }
        var fixes = Path.Combine(files, "ellano", "fixes", "CS35_PLUS_NEW");
        WriteIfMissing(Path.Combine(fixes, "IncallLauncherSport.apk"), () => FakeApk("com.incall.apps.launcher"));
        WriteIfMissing(Path.Combine(fixes, "IncallLauncherTech.apk"), () => FakeApk("com.incall.apps.launchertechnology"));
        WriteIfMissing(Path.Combine(files, "ellano", "preinstall", "UNIS", "root", "ES.zip"), () =>
        {
            using var ms = new MemoryStream();
            using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
            {
                using (var s = zip.CreateEntry("ES/ES.apk").Open()) s.Write(FakeApk("com.estrongs.android.pop"));
                AddText(zip, "ES/lib/arm/libmyaes.so", "fake arm library (stand-in server)");
                AddText(zip, "ES/lib/x86/libmyaes.so", "fake x86 library (stand-in server)");
            }
            return ms.ToArray();
        });
    }
}

/// <summary>One request: its fields (form, multipart or JSON, plus the query string), uploaded files and user.</summary>
public class Req
{
    public HttpContext C;
    public UserRec User;
    public readonly Dictionary<string, string> F = new(StringComparer.OrdinalIgnoreCase);
    public readonly List<(string Name, byte[] Data)> Files = new();

    public string this[string key] => F.TryGetValue(key, out var v) ? v : null;
    public string Base => $"{C.Request.Scheme}://{C.Request.Host}";
    public string Route(string key) => C.Request.RouteValues.TryGetValue(key, out var v) ? v?.ToString() : null;
    public string Token => C.Request.Headers.Authorization.ToString() is var h && h.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
        ? h[7..].Trim() : null;

    /// <summary>Reads an integer sent as a JSON number, a string ("3", "3.0") or a boolean.</summary>
    public int Int(string key, int fallback = 0)
    {
        var v = this[key]?.Trim();
        if (string.IsNullOrEmpty(v)) return fallback;
        if (v.Equals("true", StringComparison.OrdinalIgnoreCase)) return 1;
        if (v.Equals("false", StringComparison.OrdinalIgnoreCase)) return 0;
        return decimal.TryParse(v, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var d)
            ? (int)d : fallback;
    }

    public static async Task<Req> Read(HttpContext c)
    {
        var r = new Req { C = c };
        foreach (var q in c.Request.Query) r.F[q.Key] = q.Value.ToString();
        if (c.Request.HasFormContentType)
        {
            var form = await c.Request.ReadFormAsync();
            foreach (var kv in form) r.F[kv.Key] = kv.Value.ToString();
            foreach (var file in form.Files)
            {
                using var ms = new MemoryStream();
                await file.CopyToAsync(ms);
                r.Files.Add((file.FileName, ms.ToArray()));
            }
        }
        else if (!HttpMethods.IsGet(c.Request.Method))
        {
            var body = await new StreamReader(c.Request.Body).ReadToEndAsync();
            try
            {
                if (!string.IsNullOrWhiteSpace(body) && JsonNode.Parse(body) is JsonObject obj)
                    foreach (var kv in obj)
                        r.F[kv.Key] = kv.Value switch
                        {
                            null => null,
                            JsonValue v when v.TryGetValue<string>(out var s) => s,
                            var other => other.ToJsonString(),
                        };
            }
            catch (JsonException) { /* not JSON: no fields */ }
        }
        return r;
    }
}
