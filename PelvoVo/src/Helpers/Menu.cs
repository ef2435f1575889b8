using PelvoVo.Models;
using PelvoVo.Services;

namespace PelvoVo.Helpers;

/// <summary>
/// Основа всех меню: данные пользователя и автомобиля, вывод пунктов и ввод выбора.
/// </summary>
public class Menu(AdbService adbService)
{
    private readonly AdbService _menuAdb = adbService;

    public User.UserData UserData { get; protected set; }
    public Car.CarData CarData { get; set; }

    /// <summary>Значок платного пункта, пока у автомобиля нет доступа (Uid == null).</summary>
    public string PaidIcon => CarData?.Uid == null ? Tp.Paid + " " : "";

    public void SetData(User.UserData userData, Car.CarData carData = null)
    {
        UserData = userData;
        CarData = carData;
    }

    /// <summary>
    /// Выводит заголовок, пункты "ключ. текст" и примечание, возвращает то, что ввел пользователь
    /// (проверку ввода делает вызывающий). Пустой список пунктов — только текст и ввод.
    /// </summary>
    public static string CreateMenu(string title, Dictionary<string, string> items, string notice = "",
        ConsoleColor noticeColor = ConsoleColor.Gray, string version = null)
    {
        ConsoleHelper.ContextWindow(version == null ? title : $"{title}\nCalteVo v.{version}", ConsoleColor.DarkCyan, ConsoleColor.Cyan);
        if (!string.IsNullOrEmpty(notice))
        {
            var color = Console.ForegroundColor;
            Console.ForegroundColor = noticeColor;
            ConsoleHelper.WriteColored(notice);
            Console.ForegroundColor = color;
            Console.WriteLine();
        }

        foreach (var (key, text) in items)
            ConsoleHelper.WriteColored($"::cyan::{key}.::/:: {text}");

        Console.Write("> ");
        return ConsoleHelper.ReadInput();
    }

    /// <summary>Запрашивает строку, пока она не будет введена.</summary>
    public static string InputMenu(string prompt, ConsoleColor color)
    {
        while (true)
        {
            ConsoleHelper.WriteLine(prompt + ":", color, Console.BackgroundColor);
            Console.Write("> ");
            var value = ConsoleHelper.ReadInput();
            if (value != "") return value;
            ConsoleHelper.Error("Значение не может быть пустым");
        }
    }

    /// <summary>Вход или регистрация: новый адрес почты регистрируется с введенным паролем.</summary>
    public (string email, string password) RegAuthMenu()
    {
        ConsoleHelper.ContextWindow("Вход в аккаунт\nВведите почту и пароль. Если аккаунта еще нет, он будет создан.",
            ConsoleColor.DarkGreen, ConsoleColor.Green);
        var email = InputMenu("Почта", ConsoleColor.DarkCyan);
        var password = InputMenu("Пароль", ConsoleColor.DarkCyan);
        return (email, password);
    }

    /// <summary>После установки: перезагрузить ГУ сейчас (программа закрывается) или позже.</summary>
    public void RebootMenu()
    {
        var items = new Dictionary<string, string>
        {
            ["1"] = "Перезагрузить сейчас",
            ["0"] = "Позже"
        };
        if (CreateMenu("Перезагрузить ГУ?", items, "Изменения вступят в силу после перезагрузки ГУ.") != "1")
            return;

        _menuAdb.Shell("reboot");
        Console.WriteLine("Устройство перезагружается. Программа будет закрыта. Запустите ее снова после повторного подключения к ГУ");
        ConsoleHelper.ExitOnAnyKey();
    }
}
