using PelvoVo.Helpers;

namespace PelvoVo.Models;

/// <summary>
/// Оплата доступа к платному контенту для автомобиля и пополнение мастер-аккаунта. Сервер создает
/// платеж и возвращает ссылку на оплату; доступ выдается после оплаты. Конструктор добавляет "/payment" к Url.
/// </summary>
public class Payment : BaseModel
{
    public record Amount(string Value, string Currency);

    public record Confirmation(string Type, string ConfirmationUrl);

    public record Recipient(string AccountId, string GatewayId);

    public record PaymentYandexData(string Id, string Status, bool Paid, Amount Amount,
        Confirmation Confirmation, Recipient Recipient, string Description);

    public record PaymentData(int Error, string Message, PaymentYandexData Payment);

    private readonly ApiClient _apiClient;
    private readonly LogHelper _logHelper;

    public Payment(ApiClient apiClient, LogHelper logHelper)
    {
        _apiClient = apiClient;
        _logHelper = logHelper;
        _apiClient.Url += "/payment";
    }

    /// <summary>
    /// Nothing is returned. The outcome is only shown to the user through ShowPayment.
    /// </summary>
    public async Task BuyAccess(int userId, Car.CarData carData)
    {
        var response = await _apiClient.SendRequestAsync<PaymentData>("/buyAccess", HttpMethod.Post,
            new Dictionary<string, string>
            {
                { "user_id", userId.ToString() },
                { "headunit_uid", carData.HeadunitUid },
            }, token: Token);
        ShowPayment(response);
    }

    public async Task BuyMasterAccess(int userId, int sum, int count)
    {
        // All values, including the numbers, are sent as strings.
        var response = await _apiClient.SendRequestAsync<PaymentData>("/buyMasterAccess", HttpMethod.Post,
            new Dictionary<string, string>
            {
                { "user_id", userId.ToString() },
                { "sum", sum.ToString() },
                { "count", count.ToString() },
            }, token: Token);
        ShowPayment(response);
    }

    private void ShowPayment(object? response)
    {
        // A PaymentData whose Payment is null matches neither branch and shows nothing before the
        // keypress.
        if (response is PaymentData { Payment: not null } data)
        {
            var payment = data.Payment;
            _logHelper.Log($"Создан платеж {payment.Id}: {payment.Status}", "D");
            ConsoleHelper.ContextWindow(
                $"Оплата: {payment.Amount.Value} {payment.Amount.Currency}\n" +
                $"{payment.Description}\n" +
                "Перейдите по ссылке для оплаты:\n" +
                $"{payment.Confirmation.ConfirmationUrl}\n" +
                "После оплаты перезапустите программу.",
                ConsoleColor.DarkYellow, ConsoleColor.Yellow);
        }
        else if (response is Dictionary<string, object> error)
        {
            // "message" is preferred, with "error" as the fallback. With neither key, the text
            // after the colon is empty.
            ConsoleHelper.Error($"Не удалось создать платеж: {(error.TryGetValue("message", out var m) ? m : error.GetValueOrDefault("error"))}");
        }
        // Runs after every outcome, so the user always has to press a key.
        ConsoleHelper.ContinueOnAnyKey();
    }
}
