/*
 * Methods a request line may name; any other makes HttpRequest.Read return null.
 */
namespace Elravex.HttpServer
{
    public enum HttpMethod
    {
        GET,
        POST,
        HEAD,
        PUT,
        DELETE,
        OPTIONS
    }
}
