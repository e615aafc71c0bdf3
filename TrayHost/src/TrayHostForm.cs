/*
 * Keeps the form hidden and out of the taskbar while it hosts the notification icon and its
 * context menu. The constructor sets up text, then the menu, the icon and dialog handling, in that
 * order. When the configuration factory reports a non-primary instance, it hides the configuration
 * entry and its separator.
 */
using System.ComponentModel ;
using System.Windows.Forms ;
using Miletia.Common.Logging ;

/// <summary>
/// The hidden form that hosts the notification icon and its context menu.
/// </summary>
public sealed partial class TrayHostForm : Form
{
    private static readonly object Lock = new object() ;

    /// <summary>
    /// Static, like Lock; with the private constructor, any instance is created from inside this
    /// class.
    /// </summary>
    private static TrayHostForm _instance ;

    /// <summary>
    /// Field initializers run before the constructor body, so each host form builds its about
    /// dialog before InitializeComponent.
    /// </summary>
    private readonly AboutForm _aboutForm = new AboutForm() ;

    private readonly bool _isPrimary ;

    private IContainer components ;

    private NotifyIcon _notifyIcon ;

    private ContextMenuStrip _contextMenuStrip ;

    private ToolStripMenuItem _openMenuItem ;

    private ToolStripMenuItem _configurationMenuItem ;

    private ToolStripMenuItem _aboutMenuItem ;

    private ToolStripMenuItem _exitMenuItem ;

    private ToolStripSeparator _seperatorMenuItem1 ;

    private ToolStripSeparator _seperatorMenuItem2 ;

    private ToolStripMenuItem _menuItem1 ;

    private ToolStripMenuItem _menuItem2 ;

    private ToolStripMenuItem _menuItem3 ;

    private ToolStripMenuItem _menuItem4 ;

    private ToolStripMenuItem _menuItem5 ;

    /// <inheritdoc />
    /// <summary>
    /// Creates the hidden host form.
    /// </summary>
    private TrayHostForm()
    {
        InitializeComponent() ;
        InitializeText() ;
        Visible = false ;
        ShowInTaskbar = false ;
        _isPrimary = ConfigurationFactory.IsPrimary() ;
        Logger.GetLogger(this).Debug(StringTable.GetString(-840746633)) ;

        InitializeContextMenu() ;
        InitializeNotifyIcon() ;
        InitializeDialogFormGui() ;
        // This check follows InitializeContextMenu because the menu items it hides must already
        // exist.
        if (!_isPrimary)
        {
            _configurationMenuItem.Visible = false ;
            _seperatorMenuItem2.Visible = false ;
        }

        InitializeAttempts() ;
        InitializeDialogForwardingQueue() ;
    }

    /// <summary>
    /// Keeps the form hidden whatever value is requested.
    /// </summary>
    /// <param name="value">
    /// The requested visibility; it is ignored.
    /// </param>
    protected override void SetVisibleCore(bool value)
    {
        // Passing false whatever is asked means Show() or Visible = true never displays the form.
        base.SetVisibleCore(false) ;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            components.Dispose() ;
        }

        base.Dispose(disposing) ;
    }
}
