/*
 * Contract that controllers use to register an async handler for an HTTP method and a path, with
 * AddParam taking {name} placeholders.
 */
using System;
using System.Threading.Tasks;
using NorbeLia.Net.Toolkit.Extensions;
using WatsonWebserver;
using WatsonWebserver.Core;

namespace NorbeLia.AppLogic.Api.WebHost.Helpers;

internal interface IRouteMapper
{
    public void AddStatic(HttpMethod method, string path, Func<HttpContextBase, Task> handler);
    public void AddParam(HttpMethod method, string path, Func<HttpContextBase, Task> handler);
}
