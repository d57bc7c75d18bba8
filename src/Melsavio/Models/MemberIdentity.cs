/*
 * Checks a member number and cohort, then copies them onto a User and reports whether anything
 * actually changed.
 */
namespace Melsavio.Models;

public sealed class MemberIdentity
{
    public int MemberNumber { get; set; }

    public string MemberCohort { get; set; } = string.Empty;

    public bool ApplyTo(User user)
    {
        // A number outside 1 to 10,000,000, or a cohort other than empty, alpha or beta, rejects
        // the update and leaves the user untouched.
        if (MemberNumber is < 1 or > 10000000 ||
            MemberCohort is not ("" or "alpha" or "beta"))
        {
            return false;
        }

        // An empty cohort keeps the user's current one, so number 42 with cohort "" on a beta user
        // becomes 42 and beta.
        string cohort = MemberCohort.Length == 0
            ? user.MemberCohort
            : MemberCohort;
        // False also covers values that already match, so true always means the user was modified.
        if (user.MemberNumber == MemberNumber &&
            user.MemberCohort == cohort)
        {
            return false;
        }

        user.MemberNumber = MemberNumber;
        user.MemberCohort = cohort;
        return true;
    }
}
