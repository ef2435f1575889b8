using PelvoVo.Helpers;
using PelvoVo.Models;

namespace PelvoVo.Services;

/// <summary>
/// Сверяет прошивку ГУ с набором прошивок, известных серверу, и сообщает о новой.
/// </summary>
public class RedisVectorService(Firmware firmware, LogHelper logHelper)
{
    public async Task CheckAndReportAsync(Car.CarData carData)
    {
        var result = await firmware.ReportAsync(carData);
        if (result?.Message == "new")
            logHelper.Log($"Новая прошивка отправлена на сервер: {carData.Firmware}", "D");
    }
}
