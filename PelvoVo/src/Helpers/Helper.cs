namespace PelvoVo.Helpers;

public static class Helper
{
    /// <summary>Ошибка, после которой работа невозможна: сообщение и выход по нажатию клавиши.</summary>
    public static void HandleError(string message)
    {
        ConsoleHelper.Error(message, ConsoleColor.Red, ConsoleColor.Black);
        ConsoleHelper.ExitOnAnyKey();
    }

    /// <summary>Сообщение об ошибке; exit — закрыть программу после нажатия клавиши.</summary>
    public static void ErrorInformer(string message, bool exit = false)
    {
        ConsoleHelper.ContextWindow("Ошибка\n" + message, ConsoleColor.Red, ConsoleColor.Red);
        if (exit)
            ConsoleHelper.ExitOnAnyKey();
        else
            ConsoleHelper.ContinueOnAnyKey();
    }
}
