/*
 * Exception that carries a portal error code, a numeric status and an optional retry delay
 * alongside the message and any inner exception.
 */
using System;

namespace Launcher.Core;

public sealed class PortalApiException : Exception
{
    public string Code { get; }

    public int Status { get; }

    public TimeSpan? RetryAfter { get; }

    public PortalApiException(
        string code,
        int status,
        string message,
        TimeSpan? retryAfter = null,
        Exception? inner = null) : base(message, inner)
    {
        Code = code;
        Status = status;
        RetryAfter = retryAfter;
    }
}
