/*
 * Fixed notice text about accepting a job offer; as a const, the compiler copies its value into
 * each assembly that uses it.
 */
namespace Melsavio.ViewModels
{
    public static class JobOfferCopy
    {
        public const string AcceptanceNotice = "You can accept with flights left on your roster. Accepting clears your roster and ends any flight in progress without rewards. Completed flights and earned rewards stay. Your next roster is free.";
    }
}
