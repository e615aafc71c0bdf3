using System.ComponentModel ;
using System.Windows.Forms ;

/// <inheritdoc />
/// <summary>
/// <code>ConfirmPanel</code> is a user control holding an OK and a Cancel button.
/// </summary>
public sealed partial class ConfirmPanel : UserControl
{
    private IContainer components ;

    private Button buttonOk ;

    private Button buttonCancel ;

    /// <inheritdoc />
    /// <summary>
    /// Creates a new <code>ConfirmPanel</code>.
    /// </summary>
    public ConfirmPanel()
    {
        // Builds the OK and Cancel buttons from the designer layout.
        InitializeComponent() ;
        // Must follow InitializeComponent so both buttons exist before their captions are set.
        InitializeText() ;
    }

    /// <summary>
    /// Container disposal happens only on an explicit dispose; finalizer runs go straight to the
    /// base.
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
