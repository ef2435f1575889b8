/*
 * Checks through the API's master endpoints whether a head unit, identified by its UID, has master
 * access, and requests access when it does not. MasterAccessCheck calls HasAccess first and calls
 * GrantAccess only on a false result. Both helpers post the UID as "headunit_uid" with Token and
 * treat a BaseErrorResponse with Error 0 as success. Results of any other shape are logged, and
 * most of those also show a console error and wait for a key press to exit.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using PelvoVo.Helpers;
using PelvoVo.Services;

namespace PelvoVo.Models;

public class Master: BaseModel
{
    private readonly ApiClient _apiClient;
    private readonly AppService _appService;
    private readonly LogHelper _logHelper;

    public Master(AppService appService, ApiClient apiClient, LogHelper logHelper)
    {
        _appService = appService;
        _apiClient = apiClient;
        _logHelper = logHelper;
        // Appends "/master" so the "/grantAccess" and "/hasAccess" paths below are sent under it.
        _apiClient.Url += "/master";
    }

    private async Task<bool> GrantAccess(string headunitUid)
    {
        var msg = "";
        var p = new Dictionary<string, string>() { { "headunit_uid", headunitUid } };
        var result = await _apiClient.SendRequestAsync<BaseErrorResponse>(
            "/grantAccess",
            HttpMethod.Post,
            p,
            null,
            default,
            Token
        );
        // The result can be the typed response, a dictionary with a "message" entry, or anything
        // else, and each branch handles one of these shapes.
        if (result is BaseErrorResponse response)
        {
            return response.Error == 0;
        }
        else if (result is Dictionary<string, object> errorResponse)
        {
            msg = $"Ошибка предоставления доступа: {errorResponse["message"]}";
            _logHelper.Log(msg, "D");
            ConsoleHelper.Error(msg, ConsoleColor.Red, ConsoleColor.Black);
            ConsoleHelper.ExitOnAnyKey();
        }
        else
        {
            msg = "Непредвиденная ошибка предоставления доступа";
            _logHelper.Log(msg, "D");
            ConsoleHelper.Error(msg, ConsoleColor.Red, ConsoleColor.Black);
            ConsoleHelper.ExitOnAnyKey();
        }

        return false;
    }

    private async Task<bool> HasAccess(string headunitUid)
    {
        var msg = "";
        var p = new Dictionary<string, string>() { { "headunit_uid", headunitUid } };
        var result = await _apiClient.SendRequestAsync<BaseErrorResponse>(
            "/hasAccess",
            HttpMethod.Post,
            p,
            null,
            default,
            Token
        );
        if (result is BaseErrorResponse response)
        {
            return response.Error == 0;
        }
        else if (result is Dictionary<string, object> errorResponse)
        {
            // Unlike in GrantAccess, a server message here is only logged, and the method returns
            // false, so MasterAccessCheck goes on to request access.
            msg = $"Ошибка мастер-доступа: {errorResponse["message"]}";
            _logHelper.Log(msg, "D");
        }
        else
        {
            msg = "Непредвиденная ошибка статуса доступа";
            _logHelper.Log(msg, "D");
            ConsoleHelper.Error(msg, ConsoleColor.Red, ConsoleColor.Black);
            ConsoleHelper.ExitOnAnyKey();
        }

        return false;
    }

    public async Task MasterAccessCheck(string headunitUid)
    {
        _logHelper.Log("Проверка доступа", "D");
        if (!await HasAccess(headunitUid))
        {
            _logHelper.Log("Доступ еще не получен. Попытка получить доступа", "D");
            // The returned bool is not checked; GrantAccess has already reported its own failures.
            await GrantAccess(headunitUid);
        }
    }
}
