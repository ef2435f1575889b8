using PelvoVo.Helpers;

namespace PelvoVo.Models;

/// <summary>Регистрирует ПК, с которого подключен ГУ. Конструктор добавляет "/hardware" к Url.</summary>
public class Hardware : BaseModel
{
    private readonly ApiClient _apiClient;
    private readonly LogHelper _logHelper;

    public Hardware(ApiClient apiClient, LogHelper logHelper)
    {
        _apiClient = apiClient;
        _logHelper = logHelper;
        // Changes the given client's Url, so "/addData" below is sent under "/hardware".
        _apiClient.Url += "/hardware";
    }

    public async Task AddDataAsync(string uniqueId, string hwInfo, string headunitUid)
    {
        var response = await _apiClient.SendRequestAsync<BaseErrorResponse>("/addData", HttpMethod.Post,
            new Dictionary<string, string>
            {
                { "unique_id", uniqueId },
                { "hw_info", hwInfo },
                { "headunit_uid", headunitUid },
            }, token: Token);
        // BaseErrorResponse is the expected reply here. Any other result, including null or an
        // error dictionary, is only logged.
        if (response is not BaseErrorResponse)
            _logHelper.Log("Данные ПК не сохранены", "D");
    }
}
