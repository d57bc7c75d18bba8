/*
 * Two creation steps; ChooseAirline is 0 and so the default value.
 */
namespace Melsavio.ViewModels
{
    public enum CreationStep
    {
        ChooseAirline = 0,
        Contract = 1,
    }
}
