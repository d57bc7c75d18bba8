/*
 * Holds optional callbacks named for points before session and invalidation-marker writes,
 * replaces and deletes; each property starts null.
 */
using System;

namespace Melsavio.Services;

internal sealed class AuthSessionPersistenceHooks
{
    public Action? BeforeSessionWrite { get; set; }
    public Action? BeforeSessionReplace { get; set; }
    public Action? BeforeSessionDelete { get; set; }
    public Action? BeforeInvalidationWrite { get; set; }
    public Action? BeforeInvalidationDelete { get; set; }
}
