using System.ComponentModel ;
using System.Windows.Forms ;

/// <inheritdoc />
/// <summary>
/// <code>ActionPanel</code> is a user control holding a single button.
/// </summary>
public sealed partial class ActionPanel : UserControl
{
    private IContainer components ;

    private Button actionButton ;

    /// <inheritdoc />
    /// <summary>
    /// Creates a new <code>ActionPanel</code>.
    /// </summary>
    public ActionPanel()
    {
        InitializeComponent() ;
        // Runs after InitializeComponent, because the button it labels must already exist.
        InitializeText() ;
    }

    /// <summary>
    /// Releases designer components only on explicit disposal, then defers to the base control.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            components.Dispose() ;
        }
        base.Dispose(disposing) ;
    }
}
