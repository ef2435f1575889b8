/*
 * Wraps the server's user endpoints and drives the console sign-in flow. MakeUserAuth takes saved
 * credentials from AppService or asks through Menu, then hands them to AuthUser. On success,
 * AuthUser stores the credentials with the new token. On field errors or a wrong password it
 * recurses back into MakeUserAuth. On "User not found" it registers through CreateNewUser, which
 * then signs in again. Results from ApiClient are handled as either a typed record or a Dictionary
 * of error fields, told apart by pattern matching.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using PelvoVo.Helpers;
using PelvoVo.Services;

namespace PelvoVo.Models
{
    public class User : BaseModel
    {
        private readonly ApiClient _apiClient;
        private readonly AppService _appService;
        private readonly LogHelper _logHelper;
        private readonly Paths _paths;
        private readonly Menu _menu;
        
        public User(AppService appService, ApiClient apiClient, LogHelper logHelper, Paths paths, Menu menu)
        {
            _appService = appService;
            _apiClient = apiClient;
            _logHelper = logHelper;
            _paths = paths;
            _menu = menu;
            // Appends "/user" to the Url of the client that was passed in, before any request
            // below is sent.
            _apiClient.Url += "/user";
        }
        
        public async Task<UserAuthData?> UpdateUserDataAsync()
        {
            // Sends no body, only the Token inherited from BaseModel. For an error dictionary only
            // its "message" entry is printed, and null is returned as for any other unexpected
            // result.
            var result = await _apiClient.SendRequestAsync<UserAuthData>("/updateUserData", HttpMethod.Post, token: Token);

            if (result is UserAuthData successResult)
            {
                return successResult;
            }

            // Обработка ошибки
            if (result is Dictionary<string, object> errorResult && errorResult.TryGetValue("message", out var message))
            {
                Console.WriteLine(message);
            }

            return null;
        }
        
        /// <summary>
        /// Returns the untyped result so callers can tell a UserRegData success from an error
        /// dictionary. AuthenticateAsync below does the same with UserAuthData.
        /// </summary>
        public Task<object?> SaveUserAsync(UserRegistrationRequest userRegistrationRequest)
        {
            return _apiClient.SendRequestAsync<UserRegData>("/signup", HttpMethod.Post, userRegistrationRequest);
        }
        
        public Task<object?> AuthenticateAsync(UserAuthRequest userAuthRequest)
        {
            return _apiClient.SendRequestAsync<UserAuthData>("/signin", HttpMethod.Post, userAuthRequest);
        }
        
        public async Task<UserAuthData?> MakeUserAuth()
        {
            var email = "";
            var password = "";
            
            // Сначала пробуем авторизоваться по ранее сохраненным данным
            var credentials = _appService.LoadCredentials();
            
            // The third element of the saved tuple, the token, is discarded here. Only email and
            // password are resent, so AuthUser always requests a fresh token.
            if (credentials != null)
            {
                (email, password, _) = credentials.Value;
            }
            else
            {
                (email, password) = _menu.RegAuthMenu();
            }

            return await AuthUser(email, password);
        }
        
        protected async Task<UserAuthData?> AuthUser(string email, string password)
        {
            var userAuthRequest = new UserAuthRequest(email, password, _appService.AppVersion);
            
            _logHelper.Log("Попытка авторизации", "D");
            
            var response = await AuthenticateAsync(userAuthRequest);
            
            if (response is UserAuthData authResult)
            {
                _logHelper.Log($"Авторизация прошла успешно: {authResult.User}", "D");
                
                var token = authResult.Token;
                
                // Saves the password together with the new token, so a later MakeUserAuth call
                // finds credentials and skips the menu.
                _appService.SaveCredentials(email, password, token);
                
                return authResult; // Авторизация завершена
            }
            
            if (response is Dictionary<string, object> errorData)
            {
                // Обработка ошибок
                if (errorData.TryGetValue("email", out var emailErrorObj))
                {
                    ConsoleHelper.Error(emailErrorObj.ToString(), ConsoleColor.Red);
                    // Re-entering MakeUserAuth reloads saved credentials first. The menu only asks
                    // again when LoadCredentials returns null.
                    return await MakeUserAuth(); // Повторный вызов для ввода данных
                }

                if (errorData.TryGetValue("password", out var passwordErrorObj))
                {
                    ConsoleHelper.Error(passwordErrorObj.ToString(), ConsoleColor.Red);
                    return await MakeUserAuth();
                }

                // Server errors are recognised by substrings of the "message" text. A message
                // matching none of the three checks falls through to return null without a retry.
                if (errorData.TryGetValue("error", out _) && errorData.TryGetValue("message", out var messageObj))
                {
                    var message = messageObj.ToString();
                
                    if (message != null && message.Contains("Incorrect password"))
                    {
                        ConsoleHelper.Error("Неверный пароль. Попробуйте снова", ConsoleColor.Red);
                        
                        File.Delete(_paths.TokenFilePath);
                        
                        return await MakeUserAuth();
                    }

                    if (message != null && message.Contains("User not found"))
                    {
                        // An unknown email is registered with the same credentials instead of
                        // being reported. A successful path here is therefore signin, then signup,
                        // then signin again.
                        return await CreateNewUser(email, password);
                    }
                    
                    if (message != null && message.Contains("Authentication failed"))
                    {
                        // This case only prints a message; it falls through to return null with no
                        // retry.
                        ConsoleHelper.Error("Неизвестная ошибка авторизации. Попробуйте позже", ConsoleColor.Red);
                    }
                }
            }

            return null; // Если ошибка, возвращаем null
        }

        private async Task<UserAuthData?> CreateNewUser(string email, string password)
        {
            _logHelper.Log("Создание нового пользователя", "D");
            
            // Master is sent as 0 for every account created here.
            var userRegistrationRequest = new UserRegistrationRequest(email, password, 0, _appService.AppVersion);
            
            var response = await SaveUserAsync(userRegistrationRequest);
            
            if (response is UserRegData regResult)
            {
                _logHelper.Log($"Новый пользователь создан: {regResult}", "D");
                
                _logHelper.Log("Авторизация нового пользователя", "D");
                // UserRegData carries only the User, with no token, so a separate sign-in is
                // needed to obtain one and to save credentials.
                return await AuthUser(email, password);
            }
            
            if (response is Dictionary<string, object> errorData)
            {
                if (errorData.TryGetValue("email", out var emailErrorObj))
                {
                    var errorMessage = emailErrorObj.ToString();
                
                    // A taken email sends the user back to MakeUserAuth rather than signing in
                    // with the given password.
                    if (errorMessage != null && errorMessage.Contains("The email has already been taken."))
                    {
                        ConsoleHelper.Error("Пользователь с данной почтой уже зарегистрирован", ConsoleColor.Red);
                        return await MakeUserAuth(); // Повторный вызов для ввода данных
                    }
                }

                if (errorData.TryGetValue("password", out var passwordErrorObj))
                {
                    ConsoleHelper.Error(passwordErrorObj.ToString(), ConsoleColor.Red);
                    return await MakeUserAuth();
                }

                // Only "User not found" is handled among the server's generic errors here. Any
                // other message, or a dictionary without these keys, ends in null.
                if (errorData.TryGetValue("error", out _) && errorData.TryGetValue("message", out var messageObj))
                {
                    var message = messageObj.ToString();
                
                    if (message != null && message.Contains("User not found"))
                    {
                        // Retries registration with the same email and password.
                        return await CreateNewUser(email, password);
                    }
                }
            }
            
            return null;
        }
        
        // Модель запроса на регистрацию
        public record UserRegistrationRequest(
            string Email,
            string Password,
            int Master,
            string Version
        );
        
        // Модель запроса на авторизацию
        public record UserAuthRequest(
            string Email,
            string Password,
            string Version
        );
        
        // Модель успешного ответа на регистрацию
        public record UserRegData(
            [property: JsonPropertyName("user")] UserData User
        );
        
        // Основная модель данных пользователя
        public record UserData(
            int Id,
            string Email,
            int MaxCars,
            int Master
        );

        // Модель данных пользователя при авторизации
        public record UserAuthData(
            [property: JsonPropertyName("user")] UserData User,
            string Token
        );
    }
}
