using System.ComponentModel ;
using System.Windows.Forms ;

/// <summary>
/// <code>InfoPanel</code> is a user control built from its designer layout.
/// </summary>
public sealed partial class InfoPanel : UserControl
{
    private IContainer components ;

    /// <inheritdoc />
    /// <summary>
    /// Creates a new <code>InfoPanel</code>.
    /// </summary>
    public InfoPanel()
    {
        // Creates the child controls declared in the designer layout.
        InitializeComponent() ;
    }

    /// <summary>
    /// The designer container is disposed only when disposing is true; finalizer calls skip it.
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
