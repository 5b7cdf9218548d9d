// Stand-in for H.NotifyIcon.WinUI's TaskbarIcon, which no registry serves: only the members that
// BelreTia.App's Tray uses, written from Tray.cs. The notification-area icon and its menu are handed
// on to the served H.NotifyIcon package (TrayIconWithContextMenu and PopupMenu).
using System.Windows.Input;
using H.NotifyIcon.Core;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;

namespace H.NotifyIcon;

/// <summary>How the context menu opens. Here it is always the native popup menu.</summary>
public enum ContextMenuMode { ActiveWindow }

/// <summary>
/// A notification-area icon. A right click opens ContextFlyout as a native menu: each
/// MenuFlyoutItem becomes an item that follows its Text and IsEnabled, and choosing it raises the
/// item's Click on the UI thread; separators stay separators. A left click runs LeftClickCommand.
/// </summary>
public sealed class TaskbarIcon : IDisposable
{
    private readonly TrayIconWithContextMenu _tray = new();
    private readonly DispatcherQueue _ui = DispatcherQueue.GetForCurrentThread();
    private GeneratedIconSource? _source;
    private System.Drawing.Icon? _drawn;
    private MenuFlyout? _flyout;

    public TaskbarIcon()
    {
        _tray.MessageWindow.MouseEventReceived += (_, e) =>
        {
            if (e.MouseEvent == MouseEvent.IconLeftMouseUp && LeftClickCommand is { } command)
                _ui.TryEnqueue(() => command.Execute(null));
        };
    }

    public string ToolTipText
    {
        get => _tray.ToolTip;
        set => _tray.UpdateToolTip(value);
    }

    /// <summary>A left click never waits to see whether it becomes a double click.</summary>
    public bool NoLeftClickDelay { get; set; }

    public ContextMenuMode ContextMenuMode { get; set; }

    public ICommand? LeftClickCommand { get; set; }

    public GeneratedIconSource? IconSource
    {
        get => _source;
        set
        {
            _source = value;
            var old = _drawn;
            _drawn = value?.Draw();
            _tray.UpdateIcon(_drawn?.Handle ?? IntPtr.Zero);
            old?.Dispose();
        }
    }

    public MenuFlyout? ContextFlyout
    {
        get => _flyout;
        set
        {
            _flyout = value;
            var menu = new PopupMenu();
            foreach (var item in value?.Items ?? [])
            {
                if (item is MenuFlyoutSeparator) menu.Items.Add(new PopupMenuSeparator());
                if (item is not MenuFlyoutItem flyoutItem) continue;

                var popupItem = new PopupMenuItem { Text = flyoutItem.Text, Enabled = flyoutItem.IsEnabled };
                flyoutItem.RegisterPropertyChangedCallback(MenuFlyoutItem.TextProperty, (_, _) => popupItem.Text = flyoutItem.Text);
                flyoutItem.RegisterPropertyChangedCallback(Microsoft.UI.Xaml.Controls.Control.IsEnabledProperty,
                    (_, _) => popupItem.Enabled = flyoutItem.IsEnabled);
                popupItem.Click += (_, _) => _ui.TryEnqueue(() => new MenuFlyoutItemAutomationPeer(flyoutItem).Invoke());
                menu.Items.Add(popupItem);
            }
            _tray.ContextMenu = menu;
        }
    }

    /// <summary>Puts the icon in the notification area now.</summary>
    public void ForceCreate(bool enablePersistence = false) => _tray.Create();

    public void Dispose()
    {
        _tray.Dispose();
        _drawn?.Dispose();
    }
}
