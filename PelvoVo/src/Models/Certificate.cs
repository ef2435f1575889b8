using PelvoVo.Helpers;

namespace PelvoVo.Models;

/// <summary>
/// Сертификат, которым сервер переподписывает APK для этого ГУ (установка из папки apk).
/// Конструктор добавляет "/certificate" к Url своего ApiClient.
/// </summary>
public class Certificate : BaseModel
{
    public record CertificateData(string HeadunitUid, string Fingerprint, string CreatedAt);

    /// <summary>
    /// Null until PrepareCertificate succeeds. A later failure keeps the earlier value.
    /// </summary>
    public CertificateData? Data { get; private set; }

    private readonly ApiClient _apiClient;
    private readonly LogHelper _logHelper;

    public Certificate(ApiClient apiClient, LogHelper logHelper)
    {
        _apiClient = apiClient;
        _logHelper = logHelper;
        // Appends to whatever Url the shared client already has.
        _apiClient.Url += "/certificate";
    }

    public async Task PrepareCertificate(Car.CarData carData)
    {
        var response = await _apiClient.SendRequestAsync<CertificateData>("/prepare", HttpMethod.Post,
            new { carData.HeadunitUid, carData.Firmware }, token: Token);
        if (response is CertificateData data)
        {
            Data = data;
            _logHelper.Log($"Сертификат готов: {data.Fingerprint}", "D");
        }
        else if (response is Dictionary<string, object> error)
        {
            // All values are joined so both "message" and "error" get logged. Null and other types
            // are ignored without a log line.
            _logHelper.Log($"Сертификат не подготовлен: {string.Join(", ", error.Values)}", "D");
        }
    }
}
