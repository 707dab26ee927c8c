/*
 * Stands in for the desktop's tray host, which can't run here: the StatusNotifierWatcher that KDE
 * or GNOME's AppIndicator keeps on the session bus. It owns org.kde.StatusNotifierWatcher, takes
 * RegisterStatusNotifierItem (and RegisterStatusNotifierHost), answers the watcher's properties,
 * announces each item with StatusNotifierItemRegistered and prints "registered <item>". It draws
 * nothing: drive the item and its menu with gdbus. Run it inside `dbus-run-session`.
 */
using Tmds.DBus.Protocol;

// Connects to the session bus, serves calls on the watcher's object path through Watcher, claims
// the watcher's well-known bus name, prints that it owns it, then waits until the connection
// drops.
const string WatcherName = "org.kde.StatusNotifierWatcher";

var connection = new DBusConnection(DBusAddress.Session!);
await connection.ConnectAsync();
connection.AddMethodHandler(new Watcher(connection));
await connection.RequestNameAsync(WatcherName, RequestNameOptions.Default);
Console.WriteLine($"owns {WatcherName}");
await connection.DisconnectedAsync();

internal sealed class Watcher(DBusConnection connection) : IPathMethodHandler
{
    private const string Interface = "org.kde.StatusNotifierWatcher";
    private readonly List<string> _items = [];

    public string Path => "/StatusNotifierWatcher";
    public bool HandlesChildPaths => false;

    public ValueTask HandleMethodAsync(MethodContext context)
    {
        var request = context.Request;
        switch (request.InterfaceAsString, request.MemberAsString)
        {
            case (Interface, "RegisterStatusNotifierItem"):
            {
                // the item is named by its bus name, or by an object path on the caller's connection
                var service = request.GetBodyReader().ReadString();
                var item = service.StartsWith('/') ? request.SenderAsString + service : service;
                lock (_items)
                    _items.Add(item);
                Console.WriteLine($"registered {item}");
                ReplyEmpty(context);
                EmitRegistered(item);
                break;
            }
            case (Interface, "RegisterStatusNotifierHost"):
                ReplyEmpty(context);
                break;
            case ("org.freedesktop.DBus.Properties", "Get"):
            {
                var reader = request.GetBodyReader();
                reader.ReadString();
                var value = Property(reader.ReadString());
                if (value is not { } found)
                {
                    context.ReplyError("org.freedesktop.DBus.Error.UnknownProperty", "No such property.");
                    break;
                }
                using var writer = context.CreateReplyWriter("v");
                writer.WriteVariant(found);
                context.Reply(writer.CreateMessage());
                break;
            }
            case ("org.freedesktop.DBus.Properties", "GetAll"):
            {
                using var writer = context.CreateReplyWriter("a{sv}");
                writer.WriteDictionary(new Dictionary<string, VariantValue>
                {
                    ["RegisteredStatusNotifierItems"] = Property("RegisteredStatusNotifierItems")!.Value,
                    ["IsStatusNotifierHostRegistered"] = true,
                    ["ProtocolVersion"] = 0
                });
                context.Reply(writer.CreateMessage());
                break;
            }
            default:
                context.ReplyUnknownMethodError();
                break;
        }

        return default;
    }

    private VariantValue? Property(string name)
    {
        lock (_items)
        {
            // IsStatusNotifierHostRegistered is always true in this stub, whether or not a host
            // registered, and items are never dropped when their owner leaves the bus, unlike the
            // desktop's watcher, which tracks both.
            return name switch
            {
                "RegisteredStatusNotifierItems" => VariantValue.Array(_items.ToArray()),
                "IsStatusNotifierHostRegistered" => true,
                "ProtocolVersion" => 0,
                _ => null
            };
        }
    }

    private static void ReplyEmpty(MethodContext context)
    {
        if (context.NoReplyExpected)
            return;
        using var writer = context.CreateReplyWriter("");
        context.Reply(writer.CreateMessage());
    }

    private void EmitRegistered(string item)
    {
        using var writer = connection.GetMessageWriter();
        writer.WriteSignalHeader(null!, Path, Interface, "StatusNotifierItemRegistered", "s");
        writer.WriteString(item);
        connection.TrySendMessage(writer.CreateMessage());
    }
}
