using System.Text;
using System.Text.RegularExpressions;

namespace PelvoVo.Helpers;

/// <summary>
/// Вывод в консоль. Строки меню размечены так: "::green::текст::/::" — цвет до метки "::/::".
/// Ожидание клавиши работает и при перенаправленном вводе (читается строка).
/// </summary>
public static class ConsoleHelper
{
    /// <summary>
    /// A tag is letters or '/', matched in any case. A colour name switches the colour, and "::/::"
    /// returns to the colour that was in effect when WriteColored began.
    /// </summary>
    private static readonly Regex ColorTag = new("::([a-z/]+)::", RegexOptions.IgnoreCase);

    public static void FixConsoleEncoding()
    {
        Console.OutputEncoding = Encoding.UTF8;
        if (!Console.IsInputRedirected)
            Console.InputEncoding = Encoding.UTF8;
    }

    public static void Error(string message, ConsoleColor foreground = ConsoleColor.Red, ConsoleColor background = ConsoleColor.Black)
    {
        WriteLine(message, foreground, background);
    }

    public static void WriteLine(string message, ConsoleColor foreground = ConsoleColor.Gray, ConsoleColor background = ConsoleColor.Black)
    {
        // The newline is written only after both colours are restored, so a coloured background
        // does not spill onto the next line.
        var (fg, bg) = (Console.ForegroundColor, Console.BackgroundColor);
        Console.ForegroundColor = foreground;
        Console.BackgroundColor = background;
        Console.Write(message);
        Console.ForegroundColor = fg;
        Console.BackgroundColor = bg;
        Console.WriteLine();
    }

    public static void WriteColored(string text, bool newLine = true)
    {
        var defaultColor = Console.ForegroundColor;
        var position = 0;
        // Example: "a::red::b::/::c" writes "a", writes "b" in red, then writes "c" in the
        // starting colour. An unknown tag name also falls back to the starting colour, not the
        // current one.
        foreach (Match tag in ColorTag.Matches(text))
        {
            Console.Write(text[position..tag.Index]);
            Console.ForegroundColor = tag.Groups[1].Value == "/" ? defaultColor : ParseColor(tag.Groups[1].Value, defaultColor);
            position = tag.Index + tag.Length;
        }
        Console.Write(text[position..]);
        // Resets to the starting colour even when the text leaves a tag open.
        Console.ForegroundColor = defaultColor;
        if (newLine) Console.WriteLine();
    }

    /// <summary>
    /// "orange" is not a ConsoleColor name, so it is mapped by hand. Numeric strings, which
    /// Enum.TryParse would accept, never get here because the tag regex allows only letters and
    /// '/'.
    /// </summary>
    private static ConsoleColor ParseColor(string name, ConsoleColor fallback) => name.ToLowerInvariant() switch
    {
        "orange" => ConsoleColor.DarkYellow,
        _ => Enum.TryParse<ConsoleColor>(name, true, out var color) ? color : fallback
    };

    /// <summary>Текст в рамке. Первая строка текста — заголовок окна.</summary>
    public static void ContextWindow(string text, ConsoleColor borderColor = ConsoleColor.White,
        ConsoleColor titleColor = ConsoleColor.White, bool centerTitle = false, bool includeMargins = false)
    {
        // Carriage returns are dropped so CRLF text does not add an invisible character to each
        // line's width.
        var lines = text.Replace("\r", "").Split('\n');
        var margin = includeMargins ? 2 : 1;
        // Width counts visible characters only, with tags stripped. With "abc" as the longest line
        // and no margins, width is 5. Empty text still gives one empty line and width 2.
        var width = lines.Max(l => StripTags(l).Length) + margin * 2;

        WriteLine("╔" + new string('═', width) + "╗", borderColor, Console.BackgroundColor);
        if (includeMargins) WriteLine("║" + new string(' ', width) + "║", borderColor, Console.BackgroundColor);
        for (var i = 0; i < lines.Length; i++)
        {
            var plain = StripTags(lines[i]);
            // A centred title gets the lower half of the slack on the left, and the right side
            // takes the rest. Width 10 and a 5-character title give left 2, right 3.
            var left = i == 0 && centerTitle ? (width - plain.Length) / 2 : margin;
            var right = width - plain.Length - left;
            // The border colour goes in as its enum name, e.g. "::DarkCyan::". The
            // case-insensitive tag match and ParseColor both accept that form.
            WriteColored($"::{borderColor}::║::/::" + new string(' ', left), false);
            if (i == 0) WriteColored($"::{titleColor}::{lines[i]}::/::", false);
            else WriteColored(lines[i], false);
            WriteColored(new string(' ', right) + $"::{borderColor}::║::/::");
        }
        if (includeMargins) WriteLine("║" + new string(' ', width) + "║", borderColor, Console.BackgroundColor);
        WriteLine("╚" + new string('═', width) + "╝", borderColor, Console.BackgroundColor);
    }

    private static string StripTags(string text) => ColorTag.Replace(text, "");

    public static void ContinueOnAnyKey()
    {
        WriteColored("::darkgray::Нажмите любую клавишу для продолжения...::/::");
        WaitKey();
    }

    public static void ExitOnAnyKey()
    {
        WriteColored("::darkgray::Нажмите любую клавишу для выхода...::/::");
        WaitKey();
        Environment.Exit(0);
    }

    /// <summary>
    /// ReadKey cannot be used with redirected input, so a whole line is consumed instead. End of
    /// input exits through ReadInput.
    /// </summary>
    private static void WaitKey()
    {
        if (Console.IsInputRedirected)
            ReadInput();
        else
            Console.ReadKey(true);
    }

    /// <summary>Строка, введенная пользователем. Ввод закрыт (конец потока) — программа завершается.</summary>
    public static string ReadInput()
    {
        var line = Console.ReadLine();
        if (line == null) Environment.Exit(0);
        return line.Trim();
    }
}
