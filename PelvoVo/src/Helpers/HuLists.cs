namespace PelvoVo.Helpers;

public static class HuLists
{
    /// <summary>
    /// UID, на которые установка не выполняется: заводские серийные номера-заглушки, одинаковые
    /// у многих ГУ, по ним нельзя различить автомобиль.
    /// </summary>
    public static readonly HashSet<string> BlacklistedValues = new(StringComparer.OrdinalIgnoreCase)
    {
        "0123456789ABCDEF",
        "0000000000000000",
        "unknown",
    };
}
