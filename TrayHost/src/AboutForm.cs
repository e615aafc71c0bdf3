using System ;
using System.ComponentModel ;
using System.Windows.Forms ;

/// <summary>
/// A dialog box that allows for the user to see details about the
/// application, including the version, website, and copyright.
/// </summary>
public sealed partial class AboutForm : Form
{
    private IContainer components ;

    private Button okButton ;

    private TextBox descriptionTextBox ;

    private Label productLabel ;

    private Label versionLabel ;

    private Label copyrightLabel ;

    private Label companyLabel ;

    private Label descriptionLabel ;

    private LinkLabel websiteLinkLabel ;

    private LinkLabel supportLinkLabel ;

    /// <summary>
    /// Creates a new <code>AboutForm</code>.
    /// </summary>
    public AboutForm()
    {
        InitializeComponent() ;
        // Text is set after InitializeComponent so the designer-created controls already exist
        // when their text is assigned.
        InitializeText() ;

        // Version is static, so only the first AboutForm resolves it; later instances reuse the
        // value already stored.
        if (Version == null)
        {
            InitializeVersion() ;
        }

        InitializeAboutFormGui() ;
    }

    private static Version Version { get; set; }

    /// <summary>
    /// Disposes the designer container only on an explicit dispose, not from a finalizer.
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
