/*
 * Shared bearer token and error-response shape for API models.
 */
namespace PelvoVo.Models;

public class BaseModel
{
    public string? Token;
    
    public record BaseErrorResponse(int Error, string Message);

    public void SetToken(string token)
    {
        Token = token;
    }
}
