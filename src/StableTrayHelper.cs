/*
 * Puts an H.NotifyIcon tray icon in the notification area and wires its menu items and its left
 * click or double click to the open and exit callbacks the caller hands in. It also shows balloon
 * notifications. The Icon is loaded from tray_icon.ico beside the executable, and the constructor
 * throws if that file is missing. Dispose removes the tray icon before it frees the Icon whose
 * handle that tray icon shows.
 */
using System;
using System.Drawing;
using System.IO;
using H.NotifyIcon.Core;

namespace Client.Modern;

/// <summary>
/// The tray icon (tray_icon.ico): a click or the menu's "Open" opens the window, "Exit" ends the app.
/// </summary>
public sealed class StableTrayHelper : IDisposable
{
    private readonly Icon _icon;
    private readonly TrayIconWithContextMenu _trayIcon;

    public StableTrayHelper(Action open, Action exit)
    {
        _icon = new Icon(Path.Combine(AppContext.BaseDirectory, "tray_icon.ico"));
        _trayIcon = new TrayIconWithContextMenu("SS Client Agent")
        {
            Icon = _icon.Handle,
            ToolTip = "SS Client Agent",
            ContextMenu = new PopupMenu
            {
                Items =
                {
                    new PopupMenuItem("Open", (_, _) => open()),
                    new PopupMenuItem("Exit", (_, _) => exit()),
                },
            },
        };
        _trayIcon.MessageWindow.MouseEventReceived += (_, e) =>
        {
            if (e.MouseEvent is MouseEvent.IconLeftMouseUp or MouseEvent.IconDoubleClick) open();
        };
        _trayIcon.Create();
    }

    public void ShowBalloon(string title, string message) => _trayIcon.ShowNotification(title, message);

    public void Dispose()
    {
        _trayIcon.Dispose();
        _icon.Dispose();
    }
}
