/*
 * Code-behind for the portal draft view; it only loads its XAML.
 */
namespace RealtorAuto.Desktop.Views;

public partial class PortalDraftView
{
    public PortalDraftView()
    {
        InitializeComponent();
    }
}
