/*
 * Shows the master-account console menu: a remaining-installs count and a top-up option. BaseMenu
 * sets the token, refreshes UserData from the server, shows the count and then calls itself again.
 * PaymentMenu works out package prices from a base price and per-car discounts and passes the
 * chosen total and car count to Payment.
 */
using PelvoVo.Cars;
using PelvoVo.Models;
using PelvoVo.Services;
using System;
using System.Collections.Generic;
using System.Net.Http;
using static PelvoVo.Helpers.ConsoleHelper;

namespace PelvoVo.Helpers.Menus
{
    public class MasterMenu : Menu
    {
        private readonly HeadunitService _headunitService;
        private readonly AdbService _adbService;
        private readonly Car _car;
        private readonly User _user;
        private readonly Payment _payment;
        private readonly EllanoUnis _unis;
        private readonly Paths _paths;
        private readonly ApiClient _apiClient;
        const string InstallMethod = "pm";
        const string Model = "UNIS";
        const string Partition = "/resources/dadao";


        public MasterMenu(LogHelper logHelper,
            HeadunitService headunitService,
            AdbService adbService,
            Car car,
            User user,
            Payment payment,
            EllanoUnis unis,
            Paths paths,
            ApiClient apiClient
            ) : base(adbService)
        {
            _headunitService = headunitService;
            _adbService = adbService;
            _car = car;
            _user = user;
            _payment = payment;
            _unis = unis;
            _paths = paths;
            _apiClient = apiClient;
        }

        /// <summary>
        /// The token must be set on User before UpdateUserDataAsync, which needs it to fetch fresh
        /// data. If the update returns null, the earlier UserData stays in place.
        /// </summary>
        public void BaseMenu(string token)
        {
            _user.SetToken(token);
            var updatedData = _user.UpdateUserDataAsync().GetAwaiter().GetResult();

            if (updatedData != null)
                SetData(updatedData.User);
            var menuItems = new Dictionary<string, string>
            {
                {"1", "Пополнение" },
                {"0", "Выход" }
            };
            string notice = $"Кол-во доступных установок {UserData.MaxCars}";
            var menu = CreateMenu($"Мастер-меню", menuItems, notice);
            switch (menu)
            {
                case "0":
                    Environment.Exit(0);
                    break;
                case "1":
                    PaymentMenu();
                    break;
            }
            // Re-entering refreshes the user data, so the install count reflects a top-up that
            // just finished.
            BaseMenu(token);
        }

        private void PaymentMenu()
        {
            var priceForVehicle1 = 800; // рубли
            var priceForVehicle3 = 50; // скидка в рублях
            var priceForVehicle5 = 100; // скидка в рублях
            var priceForVehicle10 = 200; // скидка в рублях
            
            // Each package price is the discounted per-car price times the car count: (800 − 50) ×
            // 3 = 2250, (800 − 100) × 5 = 3500 and (800 − 200) × 10 = 6000.
            var priceForVehicle3Sum = (priceForVehicle1 - priceForVehicle3) * 3;
            var priceForVehicle5Sum = (priceForVehicle1 - priceForVehicle5) * 5;
            var priceForVehicle10Sum = (priceForVehicle1 - priceForVehicle10) * 10;

            var menuItems = new Dictionary<string, string>
            {
                {"1", $"{priceForVehicle1}: 1 автомобиль"},
                {"2", $"{priceForVehicle3Sum} 3 автомобиля"},
                {"3", $"{priceForVehicle5Sum} 5 автомобиля"},
                { "4", $"{priceForVehicle10Sum} 10 автомобилей"},
                {"0", "Назад" }
            };
            var menu = CreateMenu($"Пополнение мастер-аккаунта", menuItems);
            switch (menu)
            {
                case "1":
                    // Payment receives the user id, the total price and the number of installs
                    // being bought.
                    _payment.BuyMasterAccess(UserData.Id, priceForVehicle1, 1).GetAwaiter().GetResult();
                    break;
                case "2":
                    _payment.BuyMasterAccess(UserData.Id, priceForVehicle3Sum, 3).GetAwaiter().GetResult();
                    break;
                case "3":
                    _payment.BuyMasterAccess(UserData.Id, priceForVehicle5Sum, 5).GetAwaiter().GetResult();
                    break;
                case "4":
                    _payment.BuyMasterAccess(UserData.Id, priceForVehicle10Sum, 10).GetAwaiter().GetResult();
                    break;
                case "0":
                    // Back returns to BaseMenu, as every purchase case does, and BaseMenu then
                    // redraws itself.
                    return;
            }
        }
    }
}
