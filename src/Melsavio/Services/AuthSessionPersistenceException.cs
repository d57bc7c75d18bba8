/*
 * Signals as an IOException that both the session and invalidation-marker updates failed, wrapping
 * both errors in one AggregateException inner exception.
 */
using System;
using System.IO;

namespace Melsavio.Services;

internal sealed class AuthSessionPersistenceException : IOException
{
    public AuthSessionPersistenceException(Exception persistenceError, Exception invalidationError)
        : base("The authentication session and its invalidation marker could not be updated safely.",
            new AggregateException(persistenceError, invalidationError))
    {
    }
}
