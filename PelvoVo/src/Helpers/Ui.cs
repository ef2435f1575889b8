using Spectre.Console;

namespace PelvoVo.Helpers;

/// <summary>Экраны на Spectre.Console: статус долгих шагов, выбор из списка, подтверждение.</summary>
public static class Ui
{
    public static Task StatusAsync(string title, Func<StatusContext, Task> action)
    {
        return AnsiConsole.Status().Spinner(Spinner.Known.Dots).StartAsync(title, action);
    }

    /// <summary>Таблица пунктов; пользователь вводит ключ пункта (без учета регистра), возвращается его Value.</summary>
    public static string Menu(string title, IEnumerable<(string Value, string Key, string Description)> items, string notice = null)
    {
        var list = items.ToList();
        // The loop repeats until a listed key is entered. No other input leaves it.
        while (true)
        {
            // Title, keys and descriptions are escaped, so square brackets in them print as text
            // rather than being read as Spectre markup.
            var table = new Table().Border(TableBorder.Rounded).Title($"[bold]{Markup.Escape(title)}[/]");
            table.AddColumn("Пункт");
            table.AddColumn("Описание");
            foreach (var item in list)
                table.AddRow(Markup.Escape(item.Key), Markup.Escape(item.Description));
            AnsiConsole.Write(table);
            if (!string.IsNullOrEmpty(notice))
                AnsiConsole.MarkupLine($"[grey70]{Markup.Escape(notice)}[/]");
            AnsiConsole.Markup("[bold]> [/]");

            var input = ConsoleHelper.ReadInput();
            // With no match, FirstOrDefault on a tuple list gives a tuple of nulls, which is why
            // Key is checked for null. With duplicate keys, the first one wins.
            var chosen = list.FirstOrDefault(i => string.Equals(i.Key, input, StringComparison.OrdinalIgnoreCase));
            if (chosen.Key != null)
                return chosen.Value;
            AnsiConsole.MarkupLine("[red3]Нет такого пункта. Попробуйте еще.[/]");
        }
    }

    public static bool Confirm(string markup, bool defaultTo)
    {
        // Doubled brackets print literally, and the capital letter marks the default answer.
        AnsiConsole.Markup(markup + (defaultTo ? " [[Д/н]] " : " [[д/Н]] "));
        var answer = ConsoleHelper.ReadInput().ToLowerInvariant();
        // Empty input takes the default. After lowercasing, any answer not in the list counts as
        // no, so "Да" is yes.
        if (answer == "") return defaultTo;
        return answer is "y" or "yes" or "д" or "да";
    }
}

public static class ErrorHandler
{
    /// <summary>Понятное пользователю сообщение вместо трассировки стека.</summary>
    public static void Handle(Exception exception)
    {
        var message = exception switch
        {
            HttpRequestException => "Нет связи с сервером. Проверьте интернет и адрес сервера в config.ini.",
            TaskCanceledException => "Сервер не ответил вовремя. Попробуйте позже.",
            _ => exception.Message
        };
        AnsiConsole.MarkupLine($"[red3]Ошибка: {Markup.Escape(message)}[/]");
        // For HTTP errors, the raw message is also shown in grey below the friendly one.
        if (exception is HttpRequestException && exception.Message != "")
            AnsiConsole.MarkupLine($"[grey70]{Markup.Escape(exception.Message)}[/]");
    }
}
