/*
 * Filter with three choices numbered 0 to 2; All is the zero default.
 */
namespace Melsavio.ViewModels
{
    public enum CountryPassportFilter
    {
        All = 0,
        Stamped = 1,
        Locked = 2,
    }
}
