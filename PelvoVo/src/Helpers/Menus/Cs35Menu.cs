using PelvoVo.Cars;
using PelvoVo.Services;

namespace PelvoVo.Helpers.Menus;

/// <summary>
/// Меню CS 35 Plus NEW: моды штатных лаунчеров. Как и другие меню, показывается снова после
/// каждого действия, пока не выбран "0".
/// </summary>
public class Cs35Menu(AdbService adbService, EllanoCS35 cs35) : Menu(adbService)
{
    private readonly EllanoCS35 _cs35 = cs35;

    public void BaseMenu()
    {
        var menuItems = new Dictionary<string, string>
        {
            ["1"] = "Лаунчер Sport" + Tp.Mod + " " + Tp.Root,
            ["2"] = "Лаунчер Tech" + Tp.Mod + " " + Tp.Root,
            ["0"] = "Вернуться в главное меню"
        };
        // The warning matches StockLauncherMod, which deletes the chosen launcher's data folder.
        var selectedItem = CreateMenu("CS 35 Plus NEW", menuItems, "Мод заменяет штатный лаунчер. Данные лаунчера будут очищены.");

        switch (selectedItem)
        {
            case "0":
                return;
            case "1":
                Console.WriteLine("Установка мода лаунчера Sport...");
                _cs35.StockLauncherMod("IncallLauncherSport");
                // RebootMenu may end the program. If the user chooses later, this menu is drawn
                // again.
                RebootMenu();
                break;
            case "2":
                Console.WriteLine("Установка мода лаунчера Tech...");
                _cs35.StockLauncherMod("IncallLauncherTech");
                RebootMenu();
                break;
        }

        // Unknown keys land here too. Each redraw is a nested call, so the stack grows with every
        // action until "0" is chosen.
        BaseMenu();
    }
}
