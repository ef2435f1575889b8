/*
 * Fetches application and updater version info from the server and reports failures to the user.
 * The constructor appends "/app" to the shared client's Url.
 */
using PelvoVo.Helpers;

namespace PelvoVo.Models;

public class App
{
    /// <summary>
    /// Filled from snake_case JSON, for example min_version and latest_code.
    /// </summary>
    public record VersionData
    (
        string MinVersion,
        int MinCode,
        string LatestVersion,
        int LatestCode
    );
    
    public record VersionInfoData
    (
        long Timestamp,
        string Datetime,
        VersionData Application,
        VersionData Updater
    );
    
    private readonly ApiClient _apiClient;
    
    public App(ApiClient apiClient)
    {
        _apiClient = apiClient;
        _apiClient.Url += "/app";
    }
    
    /// Получает информацию о версиях приложения с API
    public async Task<VersionInfoData?> GetVersionAsync()
    {
        // A GET with no data and no token, so no query string is added.
        var response = await _apiClient.SendRequestAsync<VersionInfoData>("/version_info", HttpMethod.Get);
        
        switch (response)
        {
            case VersionInfoData data:
                return data;
            
            case Dictionary<string, object>  errorDict:
                // An "error" key marks a caught exception such as a timeout; other error bodies
                // show "message". A null result falls to default.
                if (errorDict.ContainsKey("error"))
                {
                    Helper.HandleError("Проблема подключения к интернету");
                }
                else
                {
                    ConsoleHelper.Error(errorDict.TryGetValue("message", out var message) ? message.ToString() : "Сервер недоступен", ConsoleColor.Red);
                }
                break;
            
            default:
                Helper.HandleError("Проблема подключения к интернету");
                break;
        }
        return null;

    }
}
