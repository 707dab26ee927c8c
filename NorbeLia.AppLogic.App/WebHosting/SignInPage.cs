/*
 * Builds the remote-access sign-in page: a plain HTML form that posts `password` to /sign-in, with
 * no script, in the given language and direction, the logo and the theme's colours. After a wrong
 * password it says so, and where a reset command is known it names it under "forgot password".
 * Every text is HTML-encoded.
 */
using System.Net;

namespace NorbeLia.AppLogic.App.WebHosting;

public static class SignInPage
{
    public static string Create(SignInPageWords words, string appName, string logoUrl, string backgroundColor,
        string barColor, string language, bool isRightToLeft, bool isWrongPassword, string? resetCommand)
    {
        static string E(string text) => WebUtility.HtmlEncode(text);

        var wrongPassword = isWrongPassword ? $"<p class=\"error\" role=\"alert\">{E(words.WrongPassword)}</p>" : "";
        var forgotPassword = resetCommand is not null
            ? $"<p class=\"forgot\">{E(words.ForgotPassword)} <code>{E(resetCommand)}</code></p>"
            : "";
        return $$"""
            <!DOCTYPE html>
            <html lang="{{E(language)}}" dir="{{(isRightToLeft ? "rtl" : "ltr")}}">
            <head>
            <meta charset="utf-8">
            <meta name="viewport" content="width=device-width, initial-scale=1">
            <title>{{E(appName)}}</title>
            <style>
            body { margin: 0; min-height: 100vh; display: flex; align-items: center; justify-content: center; background: {{E(backgroundColor)}}; color: #fff; font-family: sans-serif; }
            form { width: 18rem; display: flex; flex-direction: column; gap: .75rem; text-align: center; }
            img { width: 4rem; height: 4rem; margin: 0 auto; }
            button { padding: .5rem; border: 0; background: {{E(barColor)}}; color: #000; }
            .error { color: #ff8a80; }
            </style>
            </head>
            <body>
            <form method="post" action="/sign-in">
            <img src="{{E(logoUrl)}}" alt="">
            <h1>{{E(appName)}}</h1>
            <p>{{E(words.Description)}}</p>
            {{wrongPassword}}
            <input type="password" name="password" aria-label="{{E(words.Password)}}" placeholder="{{E(words.Password)}}" autofocus required>
            <button type="submit">{{E(words.Continue)}}</button>
            {{forgotPassword}}
            </form>
            </body>
            </html>
            """;
    }
}
