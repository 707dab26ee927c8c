/*
 * The words of the remote-access sign-in page, already in the page's language.
 */
namespace NorbeLia.AppLogic.App.WebHosting;

public class SignInPageWords
{
    public required string Description { get; init; }
    public required string Password { get; init; }
    public required string Continue { get; init; }
    public required string WrongPassword { get; init; }
    public required string ForgotPassword { get; init; }
}
