/*
 * Code-behind for the Facebook recovery view that only loads its XAML components.
 */
using System.Windows.Controls;

namespace RealtorAuto.Desktop.Views
{
    /// <summary>
    /// FacebookRecoveryView.xaml 的互動邏輯
    /// </summary>
    public partial class FacebookRecoveryView : UserControl
    {
        public FacebookRecoveryView()
        {
            InitializeComponent();
        }
    }
}
