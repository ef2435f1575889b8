/*
 * Handles APKs on both sides. On the server it asks for a paid mod's download link, uploads APK
 * files for a job and records an installed package. On the head unit it installs an APK through
 * adb and creates package folders. Server calls go through ApiClient with the inherited Token as
 * bearer, and each matches the object result against its expected type or an error dictionary.
 * Install and CreateBaseApkFolders issue commands through AdbService and take the device temp
 * folder from Paths.
 */
using System.Text.Json;
using PelvoVo.Helpers;
using PelvoVo.Services;


namespace PelvoVo.Models;

public class Apk : BaseModel
{
    private readonly LogHelper _logHelper;
    private readonly ApiClient _apiClient;
    private readonly Paths _paths;
    private readonly AdbService _adbService;
    
    public Apk(
        LogHelper logHelper,
        ApiClient apiClient,
        Paths paths,
        AdbService adbService)
    {
        _logHelper = logHelper;
        _apiClient = apiClient;
        _paths = paths;
        _adbService = adbService;
        // This changes Url on the ApiClient instance itself, so every later request through that
        // instance carries the "/apk" prefix.
        _apiClient.Url += "/apk";
    }

    /// <summary>Ссылка на скачивание мода.</summary>
    public record ModData(string Url);

    /// <summary>
    /// Платный мод: сервер проверяет доступ ГУ и отдает ссылку на скачивание. Отказ сервера
    /// показывается пользователю, тогда возвращается null.
    /// </summary>
    public async Task<string?> GetModUrl(string name, string folder, string headunitUid)
    {
        // A string dictionary with no files, so it is sent form-urlencoded.
        var response = await _apiClient.SendRequestAsync<ModData>("/getMod", HttpMethod.Post,
            new Dictionary<string, string>
            {
                { "name", name },
                { "folder", folder },
                { "headunit_uid", headunitUid },
            }, null, CancellationToken.None, Token);
        if (response is ModData mod)
            return mod.Url;

        // A transport-failure dictionary holds "error" but no "message", so the user sees the
        // fallback text.
        var errorDict = response as Dictionary<string, object>;
        ConsoleHelper.Error(errorDict != null && errorDict.TryGetValue("message", out var message)
            ? message.ToString()
            : "Сервер недоступен", ConsoleColor.Red);
        ConsoleHelper.ContinueOnAnyKey();
        return null;
    }

    /// <summary>
    /// Sends the files as multipart together with a headunit_uid text field; returns the job
    /// response, or null after logging why.
    /// </summary>
    public async Task<Job.JobResponse?> Upload(Dictionary<string, Stream> files, string headunitId)
    {
        var data = new Dictionary<string, string>
        {
            { "headunit_uid", headunitId }
        };
        var response = await _apiClient.SendRequestAsync<Job.JobResponse>(
            "/uploadApks",
            HttpMethod.Post,
            data,
            files,
            CancellationToken.None,
            this.Token);
        
        switch (response)
        {
            case Job.JobResponse jobResponse:
                return jobResponse;
            
            case Dictionary<string, object>  errorDict:
                // "error" comes first and covers caught exceptions; "message" is used when the
                // server sent its own error body.
                if (errorDict.TryGetValue("error", out var error) || errorDict.TryGetValue("message", out error))
                {
                    _logHelper.Log($"API Error: {error}");
                }
                else
                {
                    _logHelper.Log($"Unknown API error: {JsonSerializer.Serialize(errorDict)}");
                }
                break;
            
            case null:
                _logHelper.Log("API returned null response");
                break;
            
            default:
                _logHelper.Log($"Unexpected response type: {response.GetType().Name}");
                break;
        }
        return null;

    }

    
    /// <summary>
    /// With "pm", or when Adb:force_pm is true, the APK is pushed to the device temp folder,
    /// installed with pm and then removed. With "adb", adb install is used. Any other method value
    /// installs nothing. Both paths pass -r, -d and -g: replace, allow downgrade, grant runtime
    /// permissions.
    /// </summary>
    public void Install(string filePath, string method = "pm")
    {
        var forcePm = Config.GetValue<bool>("Adb:force_pm");

        if (method == "pm" || forcePm)
        {
            string fileName = Path.GetFileName(filePath);
            // With AndroidTempPath "T" and filePath "C:\d\app.apk", this gives "T/app.apk".
            string hmiPath = _paths.AndroidTempPath + "/" + fileName;
            _logHelper.Log("Копирование в ГУ: " + hmiPath);
            // The push target is the folder, so the file keeps its name and matches hmiPath. Local
            // paths are double-quoted for adb; device paths are single-quoted for the shell.
            _adbService.Execute("push \"" + filePath + "\" " + _paths.AndroidTempPath, false);
            _adbService.Shell("pm install -g -r -d '" + hmiPath + "'", false);
            _adbService.Shell("rm '" + hmiPath + "'");
        }
        else if (method == "adb")
        {
            _adbService.Execute("install -r -d -g \"" + filePath + "\"");
        }
    }

    /// <summary>
    /// Returns the server's BaseErrorResponse. On an error dictionary it prints "message", or else
    /// "error", and returns null; any other result, such as null, goes to HandleError.
    /// </summary>
    public async Task<object?> SaveInstalledApkData(string packageName, string apkPath, string headunitUid, int root = 0)
    {
        var apiResponse = await _apiClient.SendRequestAsync<BaseErrorResponse>(
            "/saveApkData",
            HttpMethod.Post,
            new Dictionary<string, string>
            {
                { "headunit_uid", headunitUid },
                { "package_name", packageName },
                { "apk_path", apkPath },
                { "root", root.ToString() },
            },
            null,
            CancellationToken.None,
            Token);
        switch (apiResponse)
        {
            case BaseErrorResponse response:
                return response;
            
            case Dictionary<string, object> dict:
                Console.WriteLine(dict.TryGetValue("message", out var message) ? message : dict.GetValueOrDefault("error"));
                break;
            
            default:
                Helper.HandleError("Непредвиденная ошибка сохранения истории установленных файлов");
                break;
        }

        return null;
    }

    /// <summary>
    /// Builds the package folder and its data, cache and files subfolders under partition, parents
    /// before children.
    /// </summary>
    public void CreateBaseApkFolders(string packageName, string partition)
    {
        this._adbService.MkDir($"{partition}/{packageName}", false);
        this._adbService.MkDir($"{partition}/{packageName}/data", false);
        this._adbService.MkDir($"{partition}/{packageName}/cache", false);
        this._adbService.MkDir($"{partition}/{packageName}/files", false);
        this._adbService.MkDir($"{partition}/{packageName}/data/cache", false);
        this._adbService.MkDir($"{partition}/{packageName}/data/files", false);
    }
}
