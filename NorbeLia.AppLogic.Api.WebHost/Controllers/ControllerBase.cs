/*
 * A group of web API routes that registers itself on a route mapper.
 */
using NorbeLia.AppLogic.Api.WebHost.Helpers;

namespace NorbeLia.AppLogic.Api.WebHost.Controllers;

internal abstract class ControllerBase
{
    public abstract void AddRoutes(IRouteMapper mapper);
}
