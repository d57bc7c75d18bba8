using System;

namespace Melsavio.Services;

/// <summary>The server-confirmed username could not be verified for this account.</summary>
public sealed class UsernameVerificationException : InvalidOperationException
{
    public UsernameVerificationException(string message, Exception? innerException = null)
        : base(message, innerException)
    {
    }
}
