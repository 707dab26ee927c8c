/*
 * Stands in for WatsonWebserver.Core.HttpMethod (WatsonWebserver is not served here): the request
 * methods a route can name.
 */
namespace WatsonWebserver.Core;

public enum HttpMethod
{
    GET,
    HEAD,
    PUT,
    POST,
    DELETE,
    PATCH,
    CONNECT,
    OPTIONS,
    TRACE
}
