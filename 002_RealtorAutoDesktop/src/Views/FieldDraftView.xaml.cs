/*
 * Handles a row's open button. It marks the button busy, yields to the dispatcher and awaits the
 * model's open call. Any exception message is shown in model.Message, and the busy state is
 * cleared afterwards.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace RealtorAuto.Desktop.Views
{
    public partial class FieldDraftView : UserControl
    {
        public FieldDraftView() => InitializeComponent();

        private async void OpenDraft_Click(object sender, RoutedEventArgs e)
        {
            // A button that is already busy is ignored, so repeated clicks do not start a second
            // open.
            if (DataContext is not AppViewModel model
                || sender is not Button button
                || button.DataContext is not FieldDraftRow row
                || ActionButtonState.GetIsBusy(button))
                return;

            ActionButtonState.SetIsBusy(button, true);
            try
            {
                // Yielding at Background priority lets pending UI work, such as showing the busy
                // state, run before the open starts.
                await Dispatcher.Yield(DispatcherPriority.Background);
                await model.OpenFieldDraftFromListAsync(row);
            }
            catch (Exception ex)
            {
                model.Message = ex.Message;
            }
            finally
            {
                // ClearValue restores the property's default or styled value instead of forcing
                // false.
                button.ClearValue(ActionButtonState.IsBusyProperty);
            }
        }
    }
}
