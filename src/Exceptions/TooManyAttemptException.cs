/*
 * Exception type that carries a message and, optionally, the inner exception that caused it.
 */
using System;

namespace RelayClient.Exceptions;

public class TooManyAttemptException : Exception
{
    public TooManyAttemptException(string message) : base(message) { }
    public TooManyAttemptException(string message, Exception inner) : base(message, inner) { }
}
