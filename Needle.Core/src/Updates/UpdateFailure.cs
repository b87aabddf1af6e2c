using System.Net;

namespace Needle.Updates;

public static class UpdateFailure
{
    /// <summary>Whether the failure says there is no update feed at all: a 404 from the site, or no feed file in a folder.</summary>
    public static bool NoFeed(Exception error) => error switch
    {
        HttpRequestException { StatusCode: HttpStatusCode.NotFound } => true,
        FileNotFoundException or DirectoryNotFoundException => true,
        _ => error.InnerException is { } inner && NoFeed(inner),
    };
}
