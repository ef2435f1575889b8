using PelvoVo.Helpers;
using PelvoVo.Services;

namespace PelvoVo.Models;

/// <summary>
/// Автомобиль: идентификация ГУ на сервере, модель автомобиля, доступ к платному контенту.
/// Конструктор добавляет "/car" к Url своего ApiClient.
/// </summary>
public class Car : BaseModel
{
    /// <summary>
    /// Root is sent as 1 or 0. Vin is never null and becomes "" when the property is missing.
    /// </summary>
    public record CarDataRequest(string HeadunitUid, int Root, string? Firmware, string? AndroidVersion,
        string? CpuAbi, string? Tuid, string Vin);

    /// <summary>Uid — идентификатор купленного доступа, null пока доступа нет.</summary>
    public record CarData(string HeadunitUid, string? Uid, string Firmware, string AndroidVersion,
        string CpuAbi, string Tuid);

    public record ErrorResponse(int Error, string Message);

    public record HasModelNameResponse(int Error, string? ModelName);

    public record ModelNameRequest(string HeadunitUid, string ModelName);

    /// <summary>Папка модов на сервере для этого автомобиля (по прошивке), см. UpdateModPath.</summary>
    public static string ModPath { get; private set; } = "common";

    /// <summary>Файл на ГУ, по которому моды проверяют доступ к платному контенту.</summary>
    public const string SecurityPatchPath = "/data/local/tmp/.calte_patch";

    private readonly ApiClient _apiClient;
    private readonly AdbService _adbService;
    private readonly HeadunitService _headunitService;
    private readonly LogHelper _logHelper;

    public Car(ApiClient apiClient, AdbService adbService, HeadunitService headunitService, LogHelper logHelper)
    {
        _apiClient = apiClient;
        _adbService = adbService;
        _headunitService = headunitService;
        _logHelper = logHelper;
        _apiClient.Url += "/car";
    }

    /// <summary>
    /// ModPath is static, so the most recently identified car sets it for the whole process.
    /// </summary>
    public static void UpdateModPath(CarData carData)
    {
        // The first matching prefix wins, and any other firmware maps to "common". Firmware is not
        // null-checked here.
        ModPath = carData.Firmware switch
        {
            var fw when fw.StartsWith("OS_S111MCA") => "CS35_PLUS_NEW",
            var fw when fw.StartsWith("SWC.203") => "UNIS",
            _ => "common"
        };
    }

    /// <summary>
    /// Читает данные ГУ по adb и отправляет их серверу; сервер возвращает данные автомобиля.
    /// showErrors = false — без сообщений (повторная идентификация после оплаты).
    /// </summary>
    public async Task<CarData?> CarIdentifyAsync(bool showErrors = true)
    {
        // Without a UID nothing is sent, and no getprop calls are made.
        var headunitUid = _headunitService.GetHeadunitUid();
        if (headunitUid == null)
        {
            if (showErrors) ConsoleHelper.Error("Не удалось прочитать UID головного устройства");
            return null;
        }

        var firmware = Prop("ro.build.display.id");
        // A missing firmware is checked for root as "", while the request still carries null for
        // it.
        var request = new CarDataRequest(
            headunitUid,
            FirmwareFilterService.IsRootDevice(firmware ?? "") ? 1 : 0,
            firmware,
            Prop("ro.build.version.release"),
            Prop("ro.product.cpu.abi"),
            Prop("persist.sys.tuid"),
            Prop("persist.sys.vin") ?? "");

        var response = await _apiClient.SendRequestAsync<CarData>("/identify", HttpMethod.Post, request, token: Token);
        if (response is CarData carData)
            return carData;

        // ErrorMessage throws HttpRequestException on a local failure, so this method can throw
        // instead of returning null, even with showErrors false.
        var message = ErrorMessage(response);
        _logHelper.Log($"Ошибка идентификации: {message}", "D");
        if (showErrors) ConsoleHelper.Error($"Ошибка идентификации автомобиля: {message}");
        return null;
    }

    public async Task<bool> HasModelName(string headunitUid)
    {
        var response = await _apiClient.SendRequestAsync<HasModelNameResponse>("/hasModelName", HttpMethod.Get,
            new Dictionary<string, string> { { "headunit_uid", headunitUid } }, token: Token);
        // A null or empty ModelName counts as no model.
        if (response is HasModelNameResponse result)
            return !string.IsNullOrEmpty(result.ModelName);
        // Called only for its throw on local failures. A server message is discarded and the
        // result is false.
        ErrorMessage(response);
        return false;
    }

    public async Task AddModelName(string headunitUid, string modelName)
    {
        var response = await _apiClient.SendRequestAsync<BaseErrorResponse>("/addModelName", HttpMethod.Post,
            new ModelNameRequest(headunitUid, modelName), token: Token);
        // Any other result, including null, is reported as not saved.
        if (response is not BaseErrorResponse)
            ConsoleHelper.Error($"Модель не сохранена: {ErrorMessage(response)}");
    }

    /// <summary>true — модель для этой прошивки уже известна серверу.</summary>
    public async Task<bool> GetCarModelByFirmware(string firmware)
    {
        var response = await _apiClient.SendRequestAsync<HasModelNameResponse>("/modelByFirmware", HttpMethod.Get,
            new Dictionary<string, string> { { "firmware", firmware } }, token: Token);
        if (response is HasModelNameResponse result)
            return !string.IsNullOrEmpty(result.ModelName);
        ErrorMessage(response);
        return false;
    }

    public async Task AddCarModelByFirmware(string firmware, string modelName)
    {
        var response = await _apiClient.SendRequestAsync<BaseErrorResponse>("/addModelByFirmware", HttpMethod.Post,
            new { Firmware = firmware, ModelName = modelName }, token: Token);
        if (response is not BaseErrorResponse)
            _logHelper.Log($"Модель прошивки не сохранена: {ErrorMessage(response)}", "D");
    }

    /// <summary>
    /// Записывает на ГУ патч доступа, выданный сервером для купленного доступа. Им же
    /// восстанавливается доступ к платному контенту.
    /// </summary>
    public void CreateSecurityPatch(CarData carData)
    {
        // The call blocks on the async request because this method is synchronous.
        var response = _apiClient.SendRequestAsync<ErrorResponse>("/securityPatch", HttpMethod.Post,
            new Dictionary<string, string> { { "headunit_uid", carData.HeadunitUid } }, token: Token).GetAwaiter().GetResult();
        // Only Error 0 counts as success, and then Message holds the patch content.
        if (response is ErrorResponse { Error: 0 } patch)
        {
            // The ">" redirect overwrites any earlier patch file.
            _adbService.Shell($"echo {patch.Message} > {SecurityPatchPath}");
            _logHelper.Log("Патч доступа записан", "D");
            return;
        }
        // This is also reached for an ErrorResponse with a non-zero Error. That is not a
        // dictionary, so the generic text is shown.
        ConsoleHelper.Error(ErrorMessage(response));
    }

    public async Task ServiceStatus(string headunitUid)
    {
        var response = await _apiClient.SendRequestAsync<ErrorResponse>("/serviceStatus", HttpMethod.Get,
            new Dictionary<string, string> { { "headunit_uid", headunitUid } }, token: Token);
        if (response is ErrorResponse status)
            _logHelper.Log($"Статус сервиса: {status.Message}", "D");
        else
            ConsoleHelper.Error(ErrorMessage(response));
    }

    /// <summary>Применяет оплаченный, но еще не выданный доступ для этого ГУ; true — доступ выдан сейчас.</summary>
    public async Task<bool> GrantPrepaidAccess(string headunitUid)
    {
        var response = await _apiClient.SendRequestAsync<ErrorResponse>("/grantPrepaidAccess", HttpMethod.Post,
            new Dictionary<string, string> { { "headunit_uid", headunitUid } }, token: Token);
        // Any ErrorResponse counts as granted, whatever its Error value.
        _logHelper.Log(response is ErrorResponse granted ? granted.Message : ErrorMessage(response), "D");
        return response is ErrorResponse;
    }

    private string? Prop(string name)
    {
        // Null output and whitespace-only output both come back as null.
        var value = _adbService.Shell("getprop " + name)?.Trim();
        return string.IsNullOrEmpty(value) ? null : value;
    }

    /// <summary>
    /// Текст ошибки сервера. Ключ "error" без "message" — запрос не дошел до сервера: это исключение.
    /// </summary>
    private static string ErrorMessage(object? response)
    {
        // Null and other types fall through to the generic text.
        if (response is Dictionary<string, object> error)
        {
            if (error.TryGetValue("message", out var message))
                return message.ToString();
            if (error.TryGetValue("error", out var local))
                throw new HttpRequestException(local.ToString());
        }
        return "Непредвиденный ответ сервера";
    }
}
