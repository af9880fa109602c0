/*
 * .NET Framework 4.8's HttpRequestException has no StatusCode property (it came with .NET 5), while
 * the error handlers read one. This extension property supplies it: the status code that the code
 * throwing the exception stored in its Data under "StatusCode", or null when there was none (a
 * failure before any answer arrived).
 */
using System.Net;

namespace ixteVia.Services
{
    internal static class HttpRequestExceptionExtensions
    {
        extension(HttpRequestException exception)
        {
            public HttpStatusCode? StatusCode => exception.Data["StatusCode"] as HttpStatusCode?;
        }
    }
}
