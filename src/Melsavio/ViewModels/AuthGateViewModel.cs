using System;

namespace Melsavio.ViewModels;

/// <summary>How a freshly loaded career relates to the career the shell already shows.</summary>
public enum AuthLoadContext
{
    FirstLoad,
    SameUser,
    DifferentUser,
    UidMismatch
}

/// <summary>Sign-in gate decisions shared by the shell.</summary>
public static class AuthGateViewModel
{
    public static AuthLoadContext ClassifyUserLoad(
        string expectedUid,
        string authoritativeCareerId,
        string? previousCareerId,
        bool hasCurrentUser)
    {
        if (!string.Equals(expectedUid, authoritativeCareerId, StringComparison.Ordinal))
            return AuthLoadContext.UidMismatch;
        if (!hasCurrentUser || string.IsNullOrWhiteSpace(previousCareerId))
            return AuthLoadContext.FirstLoad;
        return string.Equals(previousCareerId, authoritativeCareerId, StringComparison.Ordinal)
            ? AuthLoadContext.SameUser
            : AuthLoadContext.DifferentUser;
    }
}
