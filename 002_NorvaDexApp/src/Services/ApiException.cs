/*
 * Exception that pairs an error message with the HTTP status code that caused it.
 */
using System.Net;

namespace NorvaDex.App.Services;

public class ApiException : Exception
{
    public ApiException(HttpStatusCode statusCode, string message) : base(message)
    {
        StatusCode = statusCode;
    }

    public HttpStatusCode StatusCode { get; }
}
