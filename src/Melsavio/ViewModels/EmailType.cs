/*
 * Eight email categories with fixed values 0 to 7; Regular is the zero default.
 */
namespace Melsavio.ViewModels
{
    public enum EmailType
    {
        Regular = 0,
        JobOffer = 1,
        Rejection = 2,
        Promotion = 3,
        Commendation = 4,
        Warning = 5,
        JobSuccess = 6,
        JobFailed = 7,
    }
}
