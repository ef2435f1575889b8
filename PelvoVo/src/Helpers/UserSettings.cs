using System.Text.Json;

namespace PelvoVo.Helpers;

/// <summary>Настройки пользователя на этом ПК (settings.json в папке настроек).</summary>
public class UserSettings
{
    /// <summary>Мастер ответил «Нет» на вопрос об удалении данных пользователя: больше не спрашивать.</summary>
    public bool KeepCredentials { get; set; }

    public static UserSettings Load(string path)
    {
        if (!File.Exists(path)) return new UserSettings();
        try
        {
            return JsonSerializer.Deserialize<UserSettings>(File.ReadAllText(path)) ?? new UserSettings();
        }
        catch (JsonException)
        {
            return new UserSettings();
        }
    }

    public void Save(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(this));
    }
}
