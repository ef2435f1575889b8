/*
 * Loads config.ini from the current working directory once, when the class is first used, and
 * answers key lookups from it. A failed lookup prints a red error, calls
 * ConsoleHelper.ExitOnAnyKey, and then returns null or default.
 */
using Microsoft.Extensions.Configuration;

namespace PelvoVo.Helpers
{
    public static class Config
    {
        private static readonly IConfigurationRoot _config;
        
        static Config()
        {
            _config = new ConfigurationBuilder()
                .SetBasePath(Directory.GetCurrentDirectory())
                .AddIniFile("config.ini")
                .Build();
        }
        
        public static string GetValue(string key)
        {
            var value = _config[key];
            
            if (value != null) return value;
            
            ConsoleHelper.Error($"Ошибка в INI-файле: ключ '{key}' не найден", ConsoleColor.Red);
            ConsoleHelper.ExitOnAnyKey();
                
            return null;

        }
        
        public static T GetValue<T>(string key)
        {
            try
            {
                // Only a failed conversion throws and reaches the catch. A key that is absent is
                // not an exception here, so it yields default(T) without any error message.
                return _config.GetValue<T>(key);
            }
            catch
            {
                ConsoleHelper.Error($"Ошибка в INI-файле: не удалось получить значение для ключа '{key}'", ConsoleColor.Red);
                ConsoleHelper.ExitOnAnyKey();

                return default;
            }
        }
    }
}
