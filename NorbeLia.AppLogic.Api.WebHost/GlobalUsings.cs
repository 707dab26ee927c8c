/*
 * Wherever the web host names HttpMethod it means WatsonWebserver's, which the implicit
 * System.Net.Http import would otherwise make ambiguous.
 */
global using HttpMethod = WatsonWebserver.Core.HttpMethod;
