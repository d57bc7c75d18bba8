using System;

namespace Melsavio.Services;

/// <summary>The signed-in session changed or ended while an operation for it was running.</summary>
public sealed class AuthenticatedSessionInvalidatedException : OperationCanceledException
{
    public AuthenticatedSessionInvalidatedException()
        : base("The signed-in session changed before the operation finished.")
    {
    }
}
