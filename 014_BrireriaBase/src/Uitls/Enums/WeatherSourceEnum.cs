/*
 * Values start at 1, so the default zero names neither source.
 */
namespace Brireria.Base.Uitls.Enums;

public enum WeatherSourceEnum
{
    hefeng = 1,
    yahoo = 2
}
