namespace PelvoVo.Helpers;

/// <summary>Метки пунктов меню (мод, подменю, предупреждение...). Набор выбирает UiTheme.</summary>
public static class Tp
{
    public static string Mod { get; internal set; } = " [MOD]";
    public static string Submenu { get; internal set; } = "[>]";
    public static string Warning { get; internal set; } = "[!]";
    public static string Premium { get; internal set; } = " [PREMIUM]";
    public static string Paid { get; internal set; } = "[₽]";
    public static string Root { get; internal set; } = "[ROOT]";
}

public enum IconSet
{
    Emoji,
    Text
}

public static class UiTheme
{
    /// <summary>
    /// Значки — только в терминале с UTF-8. Перенаправленный вывод, TERM=dumb/linux или NO_COLOR
    /// получают текстовые метки. Новых ключей командной строки нет: args нужны только затем,
    /// чтобы справка (--help, -h, -?) печаталась текстом.
    /// </summary>
    public static IconSet ResolveIconSet(string[] args)
    {
        var term = Environment.GetEnvironmentVariable("TERM");
        if (Console.IsOutputRedirected
            || args.Any(a => a is "--help" or "-h" or "-?")
            || term is "dumb" or "linux"
            || Environment.GetEnvironmentVariable("NO_COLOR") != null)
            return IconSet.Text;
        return IconSet.Emoji;
    }

    public static void ApplyIconSet(IconSet set)
    {
        var emoji = set == IconSet.Emoji;
        Tp.Mod = emoji ? " 🛠" : " [MOD]";
        Tp.Submenu = emoji ? "📂" : "[>]";
        Tp.Warning = emoji ? "⚠️" : "[!]";
        Tp.Premium = emoji ? " 👑" : " [PREMIUM]";
        Tp.Paid = emoji ? "💰" : "[₽]";
        Tp.Root = emoji ? "#️⃣" : "[ROOT]";
    }
}
