using System.Text.Json.Serialization;
using System.Text.Json;
using System.Collections.Generic;
using PelvoVo.Models.Payment;
using PelvoVo.Models.User;
using PelvoVo.Models.Car;
using PelvoVo.Models.App;
using PelvoVo.Models.BaseModel;
using PelvoVo.Models.Job;
using PelvoVo.Models.Certificate;

namespace PelvoVo.Models
{
    [JsonSerializable(typeof(UserAuthRequest))]
    [JsonSerializable(typeof(BaseErrorResponse))]
    [JsonSerializable(typeof(JobResponse))]
    [JsonSerializable(typeof(GetJobRequest))]
    [JsonSerializable(typeof(VersionData))]
    [JsonSerializable(typeof(VersionInfoData))]
    [JsonSerializable(typeof(CarDataRequest))]
    [JsonSerializable(typeof(CarData))]
    [JsonSerializable(typeof(ErrorResponse))]
    [JsonSerializable(typeof(ModelNameRequest))]
    [JsonSerializable(typeof(HasModelNameResponse))]
    [JsonSerializable(typeof(CertificateData))]
    [JsonSerializable(typeof(PaymentData))]
    [JsonSerializable(typeof(PaymentYandexData))]
    [JsonSerializable(typeof(Amount))]
    [JsonSerializable(typeof(Recipient))]
    [JsonSerializable(typeof(Confirmation))]
    [JsonSerializable(typeof(UserRegistrationRequest))]
    [JsonSerializable(typeof(UserAuthRequest))]
    [JsonSerializable(typeof(UserRegData))]
    [JsonSerializable(typeof(UserData))]
    [JsonSerializable(typeof(UserAuthData))]
    [JsonSerializable(typeof(Dictionary<string, object>))]
    public partial class AppJsonContext : JsonSerializerContext
    {
    }
}
