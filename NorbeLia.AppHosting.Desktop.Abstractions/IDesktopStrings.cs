/*
 * Supplies localized tray and dialog text, and raises property-change notifications so bound text
 * can update after the culture changes.
 */
using System.ComponentModel;
using System.Globalization;
using NorbeLia.AppLogic.Api.App;

namespace NorbeLia.AppHosting.Desktop.Abstractions;

public interface IDesktopStrings : INotifyPropertyChanged
{
    string Open { get; }
    string Connect { get; }
    string Disconnect { get; }
    string ExitAndDisconnect { get; }
    string KillSwitchBlockingMessage { get; }
    string AdministratorsOnly { get; }
    string Close { get; }
    /// <summary>
    /// Lets the UI mirror its layout for right-to-left cultures.
    /// </summary>
    bool IsRightToLeft { get; }
    string ConnectionStateText(AppConnectionState connectionState);
    Task SetCultureAsync(CultureInfo culture, CancellationToken cancellationToken);
}
