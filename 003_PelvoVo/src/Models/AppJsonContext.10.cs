using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace PelvoVo.Models;

/// <summary>
/// Контекст манипулирования JSON
/// </summary>
[JsonSerializable(typeof(User.UserAuthRequest))]
[JsonSerializable(typeof(BaseModel.BaseErrorResponse))]
[JsonSerializable(typeof(Job.JobResponse))]
[JsonSerializable(typeof(Job.GetJobRequest))]
[JsonSerializable(typeof(App.VersionData))]
[JsonSerializable(typeof(App.VersionInfoData))]
[JsonSerializable(typeof(Car.CarDataRequest))]
[JsonSerializable(typeof(Car.CarData))]
[JsonSerializable(typeof(Car.ErrorResponse))]
[JsonSerializable(typeof(Car.ModelNameRequest))]
[JsonSerializable(typeof(Car.HasModelNameResponse))]
[JsonSerializable(typeof(Certificate.CertificateData))]
[JsonSerializable(typeof(Payment.PaymentData))]
[JsonSerializable(typeof(Payment.PaymentYandexData))]
[JsonSerializable(typeof(Payment.Amount))]
[JsonSerializable(typeof(Payment.Recipient))]
[JsonSerializable(typeof(Payment.Confirmation))]
[JsonSerializable(typeof(User.UserRegistrationRequest))]
[JsonSerializable(typeof(User.UserAuthRequest))]
[JsonSerializable(typeof(User.UserRegData))]
[JsonSerializable(typeof(User.UserData))]
[JsonSerializable(typeof(User.UserAuthData))]
[JsonSerializable(typeof(Dictionary<string, object>))]
public partial class AppJsonContext : JsonSerializerContext
{
    
}
