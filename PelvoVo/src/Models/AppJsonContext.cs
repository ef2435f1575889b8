using System.Text.Json.Serialization;

namespace PelvoVo.Models;

[JsonSerializable(typeof(Dictionary<string, object>))]

// Базовые модели
[JsonSerializable(typeof(BaseModel.BaseErrorResponse))]

//Actuality
[JsonSerializable(typeof(App.VersionData))]
[JsonSerializable(typeof(App.VersionInfoData))]

// Car Models
[JsonSerializable(typeof(Car.CarDataRequest))]
[JsonSerializable(typeof(Car.CarData))]
[JsonSerializable(typeof(Car.ErrorResponse))]
[JsonSerializable(typeof(Car.ModelNameRequest))]
[JsonSerializable(typeof(Car.HasModelNameResponse))]

// Certificate 
[JsonSerializable(typeof(Certificate.CertificateData))]

// Job Models
[JsonSerializable(typeof(Job.GetJobRequest))]
[JsonSerializable(typeof(Job.JobResponse))]

// Apk, Firmware
[JsonSerializable(typeof(Apk.ModData))]
[JsonSerializable(typeof(List<Firmware.FirmwareData>))]
[JsonSerializable(typeof(List<string>))]

// Payment Models
[JsonSerializable(typeof(Payment.Amount))]
[JsonSerializable(typeof(Payment.Confirmation))]
[JsonSerializable(typeof(Payment.PaymentData))]
[JsonSerializable(typeof(Payment.PaymentYandexData))]
[JsonSerializable(typeof(Payment.Recipient))]

// User Models
[JsonSerializable(typeof(User.UserAuthData))]
[JsonSerializable(typeof(User.UserAuthRequest))]
[JsonSerializable(typeof(User.UserData))]
[JsonSerializable(typeof(User.UserRegData))]
[JsonSerializable(typeof(User.UserRegistrationRequest))]
public partial class AppJsonContext : JsonSerializerContext;
