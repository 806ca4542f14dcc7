/*
 * Signals a bad value for a named request key and puts that key in its message.
 */
namespace Aldavo.Labs.Abstractions.Repository.Dynamic.Exceptions;

public class MalformedDynamicRequestException : Exception
{
    public MalformedDynamicRequestException(string key, string message) 
        : base($"Invalid value provided for '{key}': {message}")
    { }
}
