namespace PelvoVo.Models;

/// <summary>
/// Задание сервера на обработку загруженных APK (Apk.Upload). Конструктор добавляет "/job" к Url.
/// </summary>
public class Job : BaseModel
{
    public record GetJobRequest(string JobId);

    /// <summary>Status: "pending", "processing", "done" или "failed"; Files — ссылки на готовые APK.</summary>
    public record JobResponse(string JobId, string Status, List<string>? Files, string? Message);

    private readonly ApiClient _apiClient;

    public Job(ApiClient apiClient)
    {
        _apiClient = apiClient;
        _apiClient.Url += "/job";
    }

    public async Task<JobResponse?> GetJob(string jobId)
    {
        var response = await _apiClient.SendRequestAsync<JobResponse>("/getJob", HttpMethod.Post,
            new GetJobRequest(jobId), token: Token);
        return response as JobResponse;
    }
}
