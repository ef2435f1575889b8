/*
 * Wraps one HttpClient for calls to the server whose base address comes from the Server:API
 * setting, and adds a streaming file download with a console progress bar. SendRequestAsync joins
 * Url and endpoint. For GET and DELETE it puts data in the query string; for other methods it
 * sends a multipart, form-urlencoded or snake_case JSON body. It logs the raw response body and
 * returns a T on a success status, or otherwise a dictionary built from the error body or from a
 * caught exception, so callers pattern-match the object result. Models that take this client
 * append their own path segment to Url in their constructors.
 */
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Web;
using PelvoVo.Helpers;
using ShellProgressBar;

namespace PelvoVo.Models;

public class ApiClient
{
    /// <summary>
    /// SendRequestAsync and DownloadFileAsync share this instance; a request that runs past 30
    /// seconds throws, which SendRequestAsync turns into an error dictionary and DownloadFileAsync
    /// lets propagate.
    /// </summary>
    private HttpClient HttpClient { get; } = new()
    {
        Timeout = TimeSpan.FromSeconds(30),
    };

    /// <summary>
    /// Settable because models change it after construction (App appends "/app", Apk appends
    /// "/apk"); every endpoint is concatenated onto it with no separator handling.
    /// </summary>
    public string? Url { get; set; }

    private readonly LogHelper _logHelper;
    
    public ApiClient(LogHelper logHelper)
    {
        _logHelper = logHelper;
        Url = Config.GetValue("Server:API");
        // ApiInit only tells the user when the address is missing; Url stays null or empty and
        // construction still succeeds.
        ApiInit();
    }

    private void ApiInit()
    {
        if (string.IsNullOrEmpty(Url))
        {
            ConsoleHelper.Error("Ошибка API. Проверьте адрес API config.ini", ConsoleColor.Red);
        }
    }
    
    /// <param name="endpoint">API endpoint</param>
    /// <param name="method">HTTP method</param>
    /// <param name="data">Request data (dictionary or object)</param>
    /// <param name="files">Files to upload (fieldName -> stream)</param>
    /// <param name="ct">Cancellation token</param>
    /// <param name="token">Authorization token</param>
    /// <returns>Deserialized response</returns>
    /// <summary>
    /// Универсальный метод для отправки HTTP запросов к API
    /// </summary>
    public async Task<object?> SendRequestAsync<T>(
        string endpoint,
        HttpMethod method,
        object data = null,
        Dictionary<string, Stream>? files = null,
        CancellationToken ct = default,
        string token = null)
    {
        // Plain concatenation, so with Url "X/app" and endpoint "/version_info" the request goes
        // to "X/app/version_info"; endpoints must carry their own leading slash.
        var fullUrl = Url + endpoint;
        HttpRequestMessage request = new(method, fullUrl);

        // The outer try/finally disposes the request on every return path, including the error
        // dictionaries built below.
        try
        {
            // Добавляем заголовки авторизации и content negotiation
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            request.Headers.Accept.Add(
                new MediaTypeWithQualityHeaderValue("application/json"));

            // Обработка запросов GET/DELETE (данные в query string)
            if ((method == HttpMethod.Get || method == HttpMethod.Delete) && data != null)
            {
                // An empty collection from ParseQueryString, whose ToString joins the pairs as
                // key=value with & and URL-encodes them.
                var query = HttpUtility.ParseQueryString(string.Empty);

                // Обработка словаря как параметров
                if (data is Dictionary<string, string> dict)
                {
                    foreach (var kv in dict)
                    {
                        // Null values are dropped rather than sent as empty parameters.
                        if (kv.Value != null)
                            query.Add(kv.Key, kv.Value);
                    }
                }
                // Обработка объекта через рефлексию
                else
                {
                    // Only public properties without index parameters are read, because GetValue
                    // on an indexer needs arguments; names are sent as declared, not snake_case as
                    // in the JSON body.
                    foreach (var prop in data.GetType().GetProperties()
                                 .Where(p => p.GetIndexParameters().Length == 0))
                    {
                        var value = prop.GetValue(data)?.ToString();
                        if (value != null)
                            query.Add(prop.Name, value);
                    }
                }

                // When no pair survives, no "?" is appended.
                if (query.Count > 0)
                    fullUrl += "?" + query.ToString();
                // The request was created before the query was known, so its URI is replaced here.
                request.RequestUri = new Uri(fullUrl);
            }
            // Обработка остальных методов (POST, PUT, etc.)
            else
            {
                // With neither data nor files, the request is sent with no content.
                if (data != null || files != null)
                {

                    // Контент с файлами (multipart/form-data)
                    if (files != null)
                    {
                        // Multipart is used whenever files is non-null, even if it is empty; the
                        // text fields from data are added before the files.
                        MultipartFormDataContent content = new();

                        // Добавляем текстовые поля
                        if (data != null)
                        {
                            if (data is Dictionary<string, string> dict)
                            {
                                foreach (var kv in dict)
                                    content.Add(new StringContent(kv.Value), kv.Key);
                            }
                            else
                            {
                                foreach (var prop in data.GetType().GetProperties()
                                             .Where(p => p.GetIndexParameters().Length == 0))
                                {
                                    var value = prop.GetValue(data)?.ToString();
                                    if (value != null)
                                        content.Add(new StringContent(value), prop.Name);
                                }
                            }
                        }

                        // Добавляем файлы
                        foreach (var (fieldName, fileStream) in files)
                        {
                            // Disposing the request in the finally block also disposes this
                            // content and, with it, the caller's stream, so the streams in files
                            // are not usable after the call.
                            var streamContent = new StreamContent(fileStream);
                            // The part's file name comes from a FileStream's path, for example
                            // "C:\d\app.apk" becomes "app.apk"; any other stream type is sent as
                            // "file".
                            var fileName = (fileStream as FileStream)?.Name is { } filePath
                                ? Path.GetFileName(filePath)
                                : "file";
                            content.Add(streamContent, fieldName, fileName);
                        }

                        request.Content = content;
                    }
                    // Обычный контент (JSON или form-urlencoded)
                    else
                    {
                        // A string dictionary goes out form-urlencoded; any other object is
                        // serialized to JSON.
                        if (data is Dictionary<string, string> formData)
                        {
                            request.Content = new FormUrlEncodedContent(formData);
                        }
                        else
                        {
                            // Reflection-based resolver so any object can be serialized, with
                            // names in snake case, for example MinVersion becomes "min_version".
                            var jsonOptions = new JsonSerializerOptions
                            {
                                PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
                                TypeInfoResolver = new System.Text.Json.Serialization.Metadata.DefaultJsonTypeInfoResolver()
                            };
                            request.Content = new StringContent(
                                JsonSerializer.Serialize(data, jsonOptions),
                                Encoding.UTF8,
                                "application/json");
                        }
                        
                    }
                }
            }

            // Выполняем и обрабатываем ответ
            try
            {
                // Send failures, timeouts, cancellation through ct and JSON errors below all land
                // in the catch, which returns a dictionary instead of throwing.
                using var response = await HttpClient.SendAsync(request, ct);
                var responseContent = await response.Content.ReadAsStringAsync();
                // The body is read completely as a string before it is logged and deserialized.
                _logHelper.Log($"SERVER | method: {method}, api url: {endpoint}, response: {responseContent}");
                // Types are resolved through AppJsonContext.Default, so both T and
                // Dictionary<string, object> must be resolvable there; if resolution fails, the
                // exception is caught below.
                var responseOptions = new JsonSerializerOptions
                {
                    PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
                    // Регистрация AppJsonContext с сериализацией по Snake Case
                    TypeInfoResolver = AppJsonContext.Default
                };
                // On success the result is a T, or null for a "null" body. Otherwise the body is
                // parsed as a dictionary so callers can read "message" or "error", and a null
                // parse becomes an empty dictionary.
                if (response.IsSuccessStatusCode)
                {
                    return JsonSerializer.Deserialize<T>(responseContent, responseOptions);
                }

                return JsonSerializer.Deserialize<Dictionary<string, object>>(responseContent, responseOptions)
                       ?? new Dictionary<string, object>();
            }
            catch (Exception ex)
            {
                // Callers treat the "error" key as a transport failure; "exception_type" carries
                // the exception's class name.
                return new Dictionary<string, object>
                {
                    ["error"] = ex.Message,
                    ["exception_type"] = ex.GetType().Name
                };
            }
        }
        finally
        {
            request?.Dispose();
        }
    }

    /// <summary>
    /// Streams an absolute url, independent of Url, into filePath. It returns false after a 404
    /// message; other failure statuses throw from EnsureSuccessStatusCode, and exceptions are not
    /// caught here.
    /// </summary>
    public async Task<bool> DownloadFileAsync(string url, string filePath)
    {
        // ResponseHeadersRead returns once the headers arrive, so the body is streamed rather than
        // buffered in memory.
        using var response = await HttpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);

        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            ConsoleHelper.WriteLine("Ошибка получения файла");
            ConsoleHelper.ContinueOnAnyKey();
            return false;
        }

        response.EnsureSuccessStatusCode();

        // Content-Length, or 0 when the server sends none, is the bar's maximum and the base for
        // the percentage and ETA.
        var totalSize = response.Content.Headers.ContentLength ?? 0L;
        var blockSize = 8192;
        await using var contentStream = await response.Content.ReadAsStreamAsync();
        // FileMode.Create overwrites an existing file; asynchronous I/O with an 8192-byte buffer
        // matches the read block size.
        await using var fileStream = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None, blockSize, true);
        var options = new ProgressBarOptions
        {
            ProgressCharacter = '─',
            ProgressBarOnBottom = true,
            // With false the library draws once from a timer that fires at once and disposes the
            // timer field; a quick download has already nulled it, and the NullReferenceException
            // on the timer thread ends the program. The real-time timer has no such step.
            DisplayTimeInRealTime = true
        };
        using var progressBar = new ProgressBar((int)totalSize, string.Empty, options);
        var buffer = new byte[blockSize];
        var totalBytesRead = 0L;
        // Started after the headers arrive, so the speed is the average since the body began.
        var stopwatch = Stopwatch.StartNew(); // Для точки отсчета времени.

        while (true)
        {
            var bytesRead = await contentStream.ReadAsync(buffer, 0, buffer.Length);
            if (bytesRead == 0)
                break;

            await fileStream.WriteAsync(buffer, 0, bytesRead);
            totalBytesRead += bytesRead;
            
            // Example: with 1,000,000 total and 250,000 read after 2 s, progress is 25.0%, speed
            // is 125,000 B/s shown as "122.1 KB/s", and the ETA is 750,000 / 125,000 = 6 s, shown
            // as "00:06".
            double progressPercentage = ((double)totalBytesRead / totalSize) * 100;

            double speed = totalBytesRead / stopwatch.Elapsed.TotalSeconds; // Общая скорость в байтах/сек.
            TimeSpan eta = TimeSpan.FromSeconds((totalSize - totalBytesRead) / speed);
            // Above 1,048,576 B/s the speed is shown in MB/s.
            var speedString = speed > 1024 * 1024 ? $"{speed / (1024 * 1024):0.0} MB/s" : $"{speed / 1024:0.0} KB/s";

            progressBar.Tick((int)totalBytesRead, $"Downloading: {progressPercentage:0.0}% | {speedString} | ETA: {eta:mm\\:ss}");
        }

        // Reaching the end of the stream means success; the file is flushed when fileStream is
        // disposed on return.
        stopwatch.Stop();
        return true;
    }
}
