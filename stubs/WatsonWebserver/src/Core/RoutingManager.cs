/*
 * Stands in for WatsonWebserver.Core's route tables (WatsonWebserver is not served here): a
 * pre-routing hook, static routes by exact path, parameter routes with {name} segments and a
 * default route. A request whose response the hook already sent goes no further.
 */
namespace WatsonWebserver.Core;

/// <summary>
/// Passes a request to the pre-routing hook and stops if that hook sent a response; otherwise it
/// runs the first static route with the same method and path (case and a trailing slash ignored),
/// then the first matching parameter route, else the default handler.
/// </summary>
public class RoutingManager(Func<HttpContextBase, Task> defaultRoute)
{
    public Func<HttpContextBase, Task>? PreRouting { get; set; }
    public RouteGroup PreAuthentication { get; } = new();
    public Func<HttpContextBase, Task> Default { get; set; } = defaultRoute;

    internal async Task Handle(HttpContextBase ctx)
    {
        if (PreRouting is not null)
        {
            await PreRouting(ctx).ConfigureAwait(false);
            if (ctx.Response.ResponseSent)
                return;
        }

        var handler = PreAuthentication.Static.Match(ctx.Request) ?? PreAuthentication.Parameter.Match(ctx.Request);
        await (handler ?? Default)(ctx).ConfigureAwait(false);
    }
}

public class RouteGroup
{
    public StaticRouteManager Static { get; } = new();
    public ParameterRouteManager Parameter { get; } = new();
}

public class StaticRouteManager
{
    private readonly List<(HttpMethod Method, string Path, Func<HttpContextBase, Task> Handler)> _routes = [];

    public void Add(HttpMethod method, string path, Func<HttpContextBase, Task> handler) => _routes.Add((method, path, handler));

    internal Func<HttpContextBase, Task>? Match(HttpRequestBase request)
    {
        return _routes.FirstOrDefault(x => x.Method == request.Method &&
            string.Equals(x.Path.TrimEnd('/'), request.Url.RawWithoutQuery.TrimEnd('/'), StringComparison.OrdinalIgnoreCase)).Handler;
    }
}

public class ParameterRouteManager
{
    private readonly List<(HttpMethod Method, string[] Segments, Func<HttpContextBase, Task> Handler)> _routes = [];

    public void Add(HttpMethod method, string path, Func<HttpContextBase, Task> handler) =>
        _routes.Add((method, path.Trim('/').Split('/'), handler));

    // Example: "/api/x/{id}" matches "/api/x/42" and sets Parameters["id"] to "42".
    internal Func<HttpContextBase, Task>? Match(HttpRequestBase request)
    {
        var segments = request.Url.RawWithoutQuery.Trim('/').Split('/');
        foreach (var route in _routes.Where(x => x.Method == request.Method && x.Segments.Length == segments.Length))
        {
            var isMatch = route.Segments.Zip(segments).All(x => x.First.StartsWith('{') ||
                string.Equals(x.First, x.Second, StringComparison.OrdinalIgnoreCase));
            if (!isMatch)
                continue;

            foreach (var (name, value) in route.Segments.Zip(segments).Where(x => x.First.StartsWith('{')))
                request.Url.Parameters[name.Trim('{', '}')] = Uri.UnescapeDataString(value);
            return route.Handler;
        }

        return null;
    }
}
