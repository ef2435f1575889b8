namespace PelvoVo.Services;

public class CarService
{
    
}
