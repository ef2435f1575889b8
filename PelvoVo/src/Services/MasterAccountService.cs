using PelvoVo.Helpers;
using PelvoVo.Models;

namespace PelvoVo.Services;

/// <summary>
/// Вход в мастер-аккаунт (техник). В отличие от обычного входа, не регистрирует новый аккаунт
/// и не сохраняет данные входа на этом ПК.
/// </summary>
public class MasterAccountService(User user, AppService appService, LogHelper logHelper)
{
    public async Task<User.UserAuthData?> MakeMasterAuth()
    {
        while (true)
        {
            ConsoleHelper.ContextWindow("Вход в мастер-аккаунт", ConsoleColor.DarkBlue, ConsoleColor.Cyan);
            var email = Menu.InputMenu("Почта", ConsoleColor.DarkCyan);
            var password = Menu.InputMenu("Пароль", ConsoleColor.DarkCyan);

            logHelper.Log("Попытка входа в мастер-аккаунт", "D");
            var response = await user.AuthenticateAsync(new User.UserAuthRequest(email, password, appService.AppVersion));
            if (response is User.UserAuthData auth)
                return auth;
            if (response is not Dictionary<string, object> error)
                return null;

            if (error.TryGetValue("email", out var emailError) || error.TryGetValue("password", out emailError))
            {
                ConsoleHelper.Error(emailError.ToString());
                continue;
            }

            var message = error.TryGetValue("message", out var messageObj) ? messageObj.ToString() : null;
            if (message == null)
                return null;
            if (message.Contains("Incorrect password"))
            {
                ConsoleHelper.Error("Неверный пароль. Попробуйте снова");
                continue;
            }
            if (message.Contains("User not found"))
            {
                ConsoleHelper.Error("Мастер-аккаунт с такой почтой не найден");
                continue;
            }
            ConsoleHelper.Error(message);
            return null;
        }
    }
}
