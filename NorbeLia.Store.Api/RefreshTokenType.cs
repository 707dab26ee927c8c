/*
 * Which refresh token a sign-in or sign-up asks for, if any. The API sends it as a string.
 */
namespace NorbeLia.Store.Api;

public enum RefreshTokenType
{
    None,
    Web,
    App
}
