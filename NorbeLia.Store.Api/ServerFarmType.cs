/*
 * The kind of server farm an access token or subscription is for: the global servers or the
 * hidden server farm. The API sends it as a string.
 */
namespace NorbeLia.Store.Api;

public enum ServerFarmType
{
    Global,
    Hidden
}
