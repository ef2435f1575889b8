namespace PelvoVo.Models;

/// <summary>Прошивки ГУ, известные серверу. Конструктор добавляет "/firmware" к Url.</summary>
public class Firmware : BaseModel
{
    /// <summary>InstallMode: "unsigned" — ГУ ставит APK без переподписи.</summary>
    public record FirmwareData(string Firmware, string InstallMode);

    private readonly ApiClient _apiClient;

    public Firmware(ApiClient apiClient)
    {
        _apiClient = apiClient;
        _apiClient.Url += "/firmware";
    }

    public async Task<List<FirmwareData>?> LoadFirmwareDataAsync()
    {
        var response = await _apiClient.SendRequestAsync<List<FirmwareData>>("/list", HttpMethod.Get, token: Token);
        return response as List<FirmwareData>;
    }

    /// <summary>Сообщает серверу прошивку ГУ; ответ "new" — сервер увидел ее впервые.</summary>
    public async Task<BaseErrorResponse?> ReportAsync(Car.CarData carData)
    {
        var response = await _apiClient.SendRequestAsync<BaseErrorResponse>("/report", HttpMethod.Post,
            new { carData.HeadunitUid, carData.Firmware, carData.AndroidVersion, carData.CpuAbi }, token: Token);
        return response as BaseErrorResponse;
    }
}
