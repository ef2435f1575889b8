using System.Text.Json;
using PelvoVo.Models;

namespace PelvoVo.Services;

[Flags]
public enum SessionDataScope
{
    None = 0,
    Prices = 1,
    Balance = 2,
}

/// <summary>Откуда берутся цены и баланс установок текущего пользователя.</summary>
public interface ISessionDataSource
{
    Task<Dictionary<string, decimal>> GetPricesAsync();
    Task<int?> GetBalanceAsync();
}

/// <summary>Цены — с сервера платежей, баланс — число доступных установок (max_cars) аккаунта.</summary>
public class ApiSessionDataSource(ApiClient apiClient, Payment payment) : ISessionDataSource
{
    public async Task<Dictionary<string, decimal>> GetPricesAsync()
    {
        var response = await apiClient.SendRequestAsync<Dictionary<string, object>>("/payment/prices", HttpMethod.Get, token: payment.Token);
        var prices = new Dictionary<string, decimal>();
        if (response is Dictionary<string, object> values && !values.ContainsKey("error"))
        {
            foreach (var (name, value) in values)
            {
                if (value is JsonElement { ValueKind: JsonValueKind.Number } number)
                    prices[name] = number.GetDecimal();
            }
        }
        return prices;
    }

    public async Task<int?> GetBalanceAsync()
    {
        var response = await apiClient.SendRequestAsync<User.UserAuthData>("/user/updateUserData", HttpMethod.Post, token: payment.Token);
        return (response as User.UserAuthData)?.User.MaxCars;
    }
}

/// <summary>Данные текущего сеанса: ГУ, автомобиль, прошивки, цены и баланс.</summary>
public class SessionDataService(ISessionDataSource source, TimeProvider timeProvider)
{
    public string? HeadunitUid { get; private set; }
    public Car.CarData? CarData { get; private set; }
    public IReadOnlyList<Firmware.FirmwareData> FirmwareData { get; private set; } = [];
    public IReadOnlyDictionary<string, decimal> Prices { get; private set; } = new Dictionary<string, decimal>();
    public int? Balance { get; private set; }
    public DateTimeOffset? RefreshedAt { get; private set; }

    public void SetHeadunitUid(string headunitUid) => HeadunitUid = headunitUid;

    public void SetCarData(Car.CarData carData) => CarData = carData;

    public void SetFirmwareData(IReadOnlyList<Firmware.FirmwareData> firmwareData) => FirmwareData = firmwareData;

    public async Task RefreshAsync(SessionDataScope scope)
    {
        if (scope.HasFlag(SessionDataScope.Prices))
            Prices = await source.GetPricesAsync();
        if (scope.HasFlag(SessionDataScope.Balance))
            Balance = await source.GetBalanceAsync();
        RefreshedAt = timeProvider.GetUtcNow();
    }
}
