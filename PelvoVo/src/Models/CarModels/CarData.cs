/*
 * Car response shape with a nullable-string "data" list and "error" text.
 */
using System.Text.Json.Serialization;

namespace PelvoVo.Models.CarModels
{
    #region Base Response Model

    public class CarData
    {
        [JsonPropertyName("data")]
        public List<string?> Data { get; set; } = new();

        /// <summary>
        /// Empty when the JSON omits "error", rather than null.
        /// </summary>
        [JsonPropertyName("error")]
        public string Error { get; set; } = string.Empty;
    }

    #endregion

}
