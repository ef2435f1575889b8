// Stand-in for the service's server (sign-in, cars, access, jobs, files, billing): a small local replacement for tests and runs, not the real service.
// This file: start-up and the HTTP endpoints the client models in PelvoVo/src/Models call. Nothing here takes real money:
// a payment becomes paid only through POST /test/payments/{id}/paid.
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using CalteServer;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var dataDir = builder.Configuration["data"]
              ?? Environment.GetEnvironmentVariable("CALTE_SERVER_DATA")
              ?? Path.Combine(AppContext.BaseDirectory, "data");
Store.Init(dataDir);
var S = Store.S;
var app = builder.Build();

// ---- helpers -----------------------------------------------------------------------------------

IResult Json(object body, int code = 200) => Results.Json(body, Store.Json, statusCode: code);
IResult Err(int code, string message) => Json(new { error = 1, message }, code);
IResult Ok(string message) => Json(new { error = 0, message });
IResult DataFile(string name) => File.Exists(Path.Combine(Store.DataDir, name))
    ? Results.Text(File.ReadAllText(Path.Combine(Store.DataDir, name)), "application/json; charset=utf-8")
    : Err(404, "Not found");

object UserJson(UserRec u) => new { id = u.Id, email = u.Email, max_cars = u.MaxCars, master = u.Master };
bool HasAccess(string uid) => uid != null && S.Units.TryGetValue(uid, out var u) && u.Uid != null;

UnitRec UnitFor(Req q, string uid)
{
    if (!S.Units.TryGetValue(uid, out var unit))
        S.Units[uid] = unit = new UnitRec { HeadunitUid = uid, OwnerId = q.User.Id };
    return unit;
}

void GiveAccess(UnitRec unit, string source)
{
    unit.Uid ??= "ACC-" + Store.RandomHex(4).ToUpperInvariant();
    unit.AccessSource = source;
}

object PaymentJson(PaymentRec p, string baseUrl) => new
{
    id = p.Id,
    status = p.Status,
    paid = p.Paid,
    amount = new { value = p.Amount.ToString("0.00", CultureInfo.InvariantCulture), currency = "RUB" },
    confirmation = new { type = "redirect", confirmation_url = $"{baseUrl}/pay/{p.Id}" },
    recipient = new { account_id = "stand-in", gateway_id = "stand-in" },
    description = p.Description,
};

object JobJson(JobRec j, string baseUrl) => new
{
    job_id = j.JobId,
    status = j.Status,
    files = j.Files.Select(f => $"{baseUrl}/jobs/{j.JobId}/{Uri.EscapeDataString(f)}").ToList(),
    message = j.Message,
};

decimal Price(string key) => (decimal?)Store.ReadData("prices.json")?[key] ?? 0m;

// Every handler runs under one lock; state.json is rewritten afterwards if anything changed.
// auth: 0 = none, 1 = signed-in user, 2 = signed-in master.
void Map(string method, string path, Func<Req, IResult> handler, int auth = 1) =>
    app.MapMethods(path, new[] { method }, async (HttpContext c) =>
    {
        var q = await Req.Read(c);
        lock (Store.Lock)
        {
            if (auth > 0)
            {
                var token = q.Token;
                if (token == null || !S.Tokens.TryGetValue(token, out var id) || (q.User = S.Users.FirstOrDefault(u => u.Id == id)) == null)
                    return Err(401, "Unauthenticated");
                if (auth == 2 && q.User.Master != 1) return Err(403, "Недостаточно прав");
            }
            var result = handler(q);
            Store.Save();
            return result;
        }
    });
void Post(string path, Func<Req, IResult> h, int auth = 1) => Map("POST", path, h, auth);
void Get(string path, Func<Req, IResult> h, int auth = 1) => Map("GET", path, h, auth);

// ---- user --------------------------------------------------------------------------------------

Post("/api/user/signin", q =>
{
    var email = q["email"]?.Trim() ?? "";
    if (!email.Contains('@')) return Json(new { email = "Некорректный адрес электронной почты" }, 422);
    var user = S.Users.FirstOrDefault(u => u.Email.Equals(email, StringComparison.OrdinalIgnoreCase));
    if (user == null) return Err(404, "User not found");
    if (Store.HashPassword(user.Salt, q["password"] ?? "") != user.PasswordHash) return Err(401, "Incorrect password");
    var token = Store.RandomHex(32);
    S.Tokens[token] = user.Id;
    return Json(new { user = UserJson(user), token });
}, 0);

Post("/api/user/signup", q =>
{
    var email = q["email"]?.Trim() ?? "";
    var password = q["password"] ?? "";
    var errors = new Dictionary<string, string>();
    if (!email.Contains('@')) errors["email"] = "Некорректный адрес электронной почты";
    else if (S.Users.Any(u => u.Email.Equals(email, StringComparison.OrdinalIgnoreCase))) errors["email"] = "The email has already been taken.";
    if (password.Length < 6) errors["password"] = "Пароль должен содержать не менее 6 символов";
    if (errors.Count > 0) return Json(errors, 422);
    var user = Store.AddUser(email, password, 0, 0); // the client's "master" flag is ignored
    return Json(new { user = UserJson(user) }, 201);
}, 0);

Post("/api/user/updateUserData", q => Json(new { user = UserJson(q.User), token = q.Token }));

// ---- master ------------------------------------------------------------------------------------

Post("/api/master/hasAccess", q => HasAccess(q["headunit_uid"]) ? Ok("Доступ есть") : Err(404, "Доступа нет"), 2);

Post("/api/master/grantAccess", q =>
{
    var uid = q["headunit_uid"];
    if (string.IsNullOrEmpty(uid)) return Err(422, "Не указан headunit_uid");
    if (HasAccess(uid)) return Ok("Доступ есть");
    if (q.User.MaxCars <= 0) return Err(402, "Недостаточно доступных установок. Пополните мастер-аккаунт");
    q.User.MaxCars -= 1;
    GiveAccess(UnitFor(q, uid), "master:" + q.User.Id);
    return Ok("Доступ предоставлен");
}, 2);

// ---- app ---------------------------------------------------------------------------------------

Get("/api/app/version_info", _ => DataFile("version.json"), 0);

// ---- car ---------------------------------------------------------------------------------------

Post("/api/car/identify", q =>
{
    var uid = q["headunit_uid"];
    if (string.IsNullOrEmpty(uid)) return Err(422, "Не указан headunit_uid");
    var unit = UnitFor(q, uid);
    unit.OwnerId = q.User.Id;
    unit.Root = q["root"] ?? unit.Root;
    unit.Firmware = q["firmware"] ?? unit.Firmware;
    unit.AndroidVersion = q["android_version"] ?? unit.AndroidVersion;
    unit.CpuAbi = q["cpu_abi"] ?? unit.CpuAbi;
    unit.Tuid = q["tuid"] ?? unit.Tuid;
    unit.Vin = q["vin"] ?? unit.Vin;
    return Json(new
    {
        headunit_uid = unit.HeadunitUid, uid = unit.Uid, firmware = unit.Firmware,
        android_version = unit.AndroidVersion, cpu_abi = unit.CpuAbi, tuid = unit.Tuid,
    });
});

Get("/api/car/hasModelName", q =>
    Json(new { error = 0, model_name = S.UnitModels.GetValueOrDefault(q["headunit_uid"] ?? "") }));

Post("/api/car/addModelName", q =>
{
    if (string.IsNullOrEmpty(q["headunit_uid"]) || string.IsNullOrEmpty(q["model_name"])) return Err(422, "Не указаны headunit_uid и model_name");
    S.UnitModels[q["headunit_uid"]] = q["model_name"];
    return Ok("ok");
});

Get("/api/car/modelByFirmware", q =>
    Json(new { error = 0, model_name = S.FirmwareModels.GetValueOrDefault(q["firmware"] ?? "") }));

Post("/api/car/addModelByFirmware", q =>
{
    if (string.IsNullOrEmpty(q["firmware"]) || string.IsNullOrEmpty(q["model_name"])) return Err(422, "Не указаны firmware и model_name");
    S.FirmwareModels[q["firmware"]] = q["model_name"];
    return Ok("ok");
});

Post("/api/car/securityPatch", q =>
{
    var uid = q["headunit_uid"];
    if (!HasAccess(uid)) return Err(403, "Платный контент недоступен для этого ГУ");
    using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(S.Secret));
    var patch = Convert.ToHexString(hmac.ComputeHash(Encoding.UTF8.GetBytes(uid + ":" + S.Units[uid].Uid))).ToLowerInvariant();
    return Ok(patch);
});

Get("/api/car/serviceStatus", q =>
    S.Units.ContainsKey(q["headunit_uid"] ?? "") ? Ok("Сервис доступен") : Err(404, "ГУ не найдено"));

Post("/api/car/grantPrepaidAccess", q =>
{
    var uid = q["headunit_uid"];
    var payment = S.Payments.FirstOrDefault(p => p.Kind == "access" && p.Paid && !p.Applied && p.HeadunitUid == uid);
    if (string.IsNullOrEmpty(uid) || HasAccess(uid) || payment == null) return Err(404, "Предоплаченного доступа нет");
    payment.Applied = true;
    GiveAccess(UnitFor(q, uid), "payment:" + payment.Id);
    return Ok("Доступ предоставлен");
});

// ---- certificate -------------------------------------------------------------------------------

Post("/api/certificate/prepare", q =>
{
    var uid = q["headunit_uid"];
    if (string.IsNullOrEmpty(uid)) return Err(422, "Не указан headunit_uid");
    var cert = CertFor(uid, q["firmware"]);
    return Json(new { headunit_uid = uid, fingerprint = cert.Fingerprint, created_at = cert.CreatedAt });
});

// One certificate per unit, made when it is first needed (prepared ahead, or by the first upload job).
CertRec CertFor(string uid, string firmware)
{
    if (!S.Certificates.TryGetValue(uid, out var cert))
    {
        var serial = Store.RandomHex(16);
        S.Certificates[uid] = cert = new CertRec
        {
            HeadunitUid = uid, Firmware = firmware, Serial = serial, Fingerprint = Store.Sha256Hex(serial), CreatedAt = Store.Now(),
        };
    }
    return cert;
}

// ---- apk ---------------------------------------------------------------------------------------

Post("/api/apk/uploadApks", q =>
{
    if (q.Files.Count == 0) return Err(422, "Нет файлов для загрузки");
    var uid = q["headunit_uid"];
    var job = new JobRec { JobId = Store.RandomHex(8), UserId = q.User.Id, HeadunitUid = uid, Status = "processing" };
    S.Jobs[job.JobId] = job;
    var uploads = Path.Combine(Store.RuntimeDir, "uploads", job.JobId);
    var output = Path.Combine(Store.RuntimeDir, "files", "jobs", job.JobId);
    Directory.CreateDirectory(uploads);
    var names = new List<string>();
    foreach (var (fileName, data) in q.Files)
    {
        var name = Path.GetFileName(fileName?.Replace('\\', '/') ?? "");
        if (string.IsNullOrWhiteSpace(name) || name.StartsWith('.')) name = "file";
        if (!name.EndsWith(".apk", StringComparison.OrdinalIgnoreCase)) name += ".apk";
        var unique = name;
        for (var i = 2; names.Contains(unique, StringComparer.OrdinalIgnoreCase); i++) unique = $"{Path.GetFileNameWithoutExtension(name)}_{i}.apk";
        names.Add(unique);
        File.WriteAllBytes(Path.Combine(uploads, unique), data);
    }

    // Processing finishes synchronously: copy every apk and add META-INF/CALTE.SF with the unit's fingerprint.
    if (uid == null)
    {
        job.Status = "failed";
        job.Message = "Не указан headunit_uid";
        return Json(JobJson(job, q.Base));
    }
    var cert = CertFor(uid, S.Units.GetValueOrDefault(uid)?.Firmware);
    Directory.CreateDirectory(output);
    foreach (var name in names)
    {
        var target = Path.Combine(output, name);
        File.Copy(Path.Combine(uploads, name), target, true);
        try
        {
            using var zip = ZipFile.Open(target, ZipArchiveMode.Update);
            zip.GetEntry("META-INF/CALTE.SF")?.Delete();
            Store.AddText(zip, "META-INF/CALTE.SF", cert.Fingerprint);
        }
        catch (InvalidDataException)
        {
            File.Delete(target);
            job.Status = "failed";
            job.Files.Clear();
            job.Message = "Некорректный APK: " + name;
            return Json(JobJson(job, q.Base));
        }
        job.Files.Add(name);
    }
    job.Status = "done";
    job.Message = "Готово";
    return Json(JobJson(job, q.Base));
});

Post("/api/apk/saveApkData", q =>
{
    S.Installs.Add(new Dictionary<string, string>
    {
        ["user_id"] = q.User.Id.ToString(), ["headunit_uid"] = q["headunit_uid"], ["package_name"] = q["package_name"],
        ["apk_path"] = q["apk_path"], ["root"] = q["root"], ["created_at"] = Store.Now(),
    });
    return Ok("ok");
});

Post("/api/apk/getMod", q =>
{
    string name = q["name"], folder = q["folder"] ?? "common";
    string Find(string f) => new[] { Path.Combine(Store.RuntimeDir, "paid"), Path.Combine(Store.DataDir, "paid") }
        .Select(root => Store.SafePath(root, $"{f}/{name}.apk")).FirstOrDefault(p => p != null && File.Exists(p));
    var path = string.IsNullOrEmpty(name) ? null : Find(folder) ?? Find("common");
    if (path == null) return Err(404, "Мод не найден");
    if (!HasAccess(q["headunit_uid"])) return Err(403, "Платный контент недоступен. Приобретите доступ");
    var token = Store.RandomHex(24);
    S.Downloads[token] = path;
    return Json(new { url = $"{q.Base}/api/apk/download/{token}" });
});

Get("/api/apk/download/{token}", q =>
{
    var token = q.Route("token") ?? "";
    if (!S.Downloads.Remove(token, out var path) || !File.Exists(path)) return Err(404, "Not found");
    return Results.File(File.ReadAllBytes(path), "application/vnd.android.package-archive", Path.GetFileName(path));
}, 0);

// ---- job ---------------------------------------------------------------------------------------

Post("/api/job/getJob", q =>
    S.Jobs.TryGetValue(q["job_id"] ?? "", out var job) ? Json(JobJson(job, q.Base)) : Err(404, "Задача не найдена"));

// ---- hardware ----------------------------------------------------------------------------------

Post("/api/hardware/addData", q =>
{
    S.Hardware.Add(new Dictionary<string, string>
    {
        ["user_id"] = q.User.Id.ToString(), ["unique_id"] = q["unique_id"], ["hw_info"] = q["hw_info"],
        ["headunit_uid"] = q["headunit_uid"], ["created_at"] = Store.Now(),
    });
    return Ok("ok");
});

// ---- firmware ----------------------------------------------------------------------------------

Get("/api/firmware/list", _ => DataFile("firmwares.json"));
Get("/api/firmware/hybrid", _ => DataFile("hybrid.json"));

Post("/api/firmware/report", q =>
{
    var firmware = q["firmware"];
    if (string.IsNullOrEmpty(firmware)) return Err(422, "Не указана прошивка");
    var listed = Store.ReadData("firmwares.json")?.AsArray().Any(f => (string)f?["firmware"] == firmware) == true;
    var known = listed || S.SeenFirmwares.ContainsKey(firmware);
    S.SeenFirmwares[firmware] = new Dictionary<string, string>
    {
        ["headunit_uid"] = q["headunit_uid"], ["android_version"] = q["android_version"], ["cpu_abi"] = q["cpu_abi"], ["seen_at"] = Store.Now(),
    };
    return Ok(known ? "known" : "new");
});

// ---- payment (billing stand-in: nothing here pays) ---------------------------------------------

Get("/api/payment/prices", _ => Json(new { access = Price("access"), master = Price("master") }));

IResult CreatePayment(Req q, string kind, string uid, int count, decimal amount, string description)
{
    var p = new PaymentRec
    {
        Id = Guid.NewGuid().ToString(), Kind = kind, UserId = q.User.Id, HeadunitUid = uid, Count = count,
        Amount = amount, Description = description, CreatedAt = Store.Now(),
    };
    S.Payments.Add(p);
    return Json(new { error = 0, message = "Платёж создан", payment = PaymentJson(p, q.Base) });
}

Post("/api/payment/buyAccess", q =>
{
    var uid = q["headunit_uid"];
    if (string.IsNullOrEmpty(uid)) return Err(422, "Не указан headunit_uid");
    return CreatePayment(q, "access", uid, 1, Price("access"), $"Доступ к платному контенту для ГУ {uid}");
});

Post("/api/payment/buyMasterAccess", q =>
{
    var count = Math.Max(1, q.Int("count", 1));
    var sum = q.Int("sum");
    return CreatePayment(q, "master", null, count, sum > 0 ? sum : Price("master") * count, $"Пополнение мастер-аккаунта: {count} установок");
});

Get("/pay/{id}", _ => Results.Text("Оплата на стенде недоступна", "text/plain; charset=utf-8"), 0);

// ---- test-only ---------------------------------------------------------------------------------

Post("/test/payments/{id}/paid", q =>
{
    var p = S.Payments.FirstOrDefault(x => x.Id == q.Route("id"));
    if (p == null) return Err(404, "Платёж не найден");
    if (!p.Paid)
    {
        p.Paid = true;
        p.Status = "succeeded";
        if (p.Kind == "master" && S.Users.FirstOrDefault(u => u.Id == p.UserId) is { } user) user.MaxCars += p.Count;
    }
    return Json(new { error = 0, message = "ok", payment = PaymentJson(p, q.Base) });
}, 0);

Get("/test/state", _ => Results.Text(Store.StateJson(), "application/json; charset=utf-8"), 0);

// ---- static files: <data>/runtime/files first, then <data>/files --------------------------------

Get("/{**path}", q =>
{
    var rel = q.Route("path");
    var path = new[] { Path.Combine(Store.RuntimeDir, "files"), Path.Combine(Store.DataDir, "files") }
        .Select(root => Store.SafePath(root, rel)).FirstOrDefault(p => p != null && File.Exists(p));
    return path == null ? Results.NotFound() : Results.File(path, "application/octet-stream");
}, 0);

app.Run();
