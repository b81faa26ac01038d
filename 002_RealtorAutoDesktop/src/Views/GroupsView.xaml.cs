/*
 * Forwards group availability checkbox changes from the list to the view model.
 */
using System.Windows;
using System.Windows.Controls;

namespace RealtorAuto.Desktop.Views;

public partial class GroupsView : UserControl
{
    public GroupsView()
    {
        InitializeComponent();
    }

    private void ToggleGroupAvailability(object sender, EventArgs e)
    {
        // Acts only for a SavedStateCheckBox bound to a GroupRow under an AppViewModel; any other
        // sender is ignored.
        if (DataContext is AppViewModel model && sender is SavedStateCheckBox { DataContext: GroupRow row })
            model.ChangeGroupAvailability(row);
    }
}
