/*
 * Code-behind for the account branding view; it only loads its XAML components.
 */
using System.Windows;
using System.Windows.Controls;

namespace RealtorAuto.Desktop.Views;

public partial class AccountBrandView : UserControl
{
    public AccountBrandView()
    {
        InitializeComponent();
    }
}
