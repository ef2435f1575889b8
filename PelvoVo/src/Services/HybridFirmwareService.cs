using PelvoVo.Models;

namespace PelvoVo.Services;

/// <summary>
/// Гибридные прошивки: принимают неподписанные APK, но системные приложения на них требуют
/// сертификат. Список загружается с сервера один раз за запуск.
/// </summary>
public class HybridFirmwareService(ApiClient apiClient)
{
    private HashSet<string>? _hybrid;

    public async Task EnsureLoadedAsync(string token)
    {
        if (_hybrid != null) return;
        var response = await apiClient.SendRequestAsync<List<string>>("/firmware/hybrid", HttpMethod.Get, token: token);
        if (response is List<string> firmwares)
            _hybrid = firmwares.ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    public bool IsHybrid(string firmware)
    {
        return _hybrid != null && firmware != null
                               && _hybrid.Any(fw => firmware.StartsWith(fw, StringComparison.OrdinalIgnoreCase));
    }
}
