/*
 * Backs the property list screen with two display converters, a checkbox that reports clicks
 * instead of flipping itself, and code-behind handlers that work on AppViewModel. Row buttons
 * select a row and open a tool tab, while edit and delete act on the selected row. Photo
 * reordering is a press, move and drop sequence: mouse-down records a candidate, moving past the
 * system drag distance starts a drag, drag-over checks the drop and scrolls near the edges, and
 * drop asks the model to move the photo. The drag handlers share their state through the fields
 * below.
 */
namespace RealtorAuto.Desktop.Views;

public sealed class PropertyListTextConverter : System.Windows.Data.IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        // Null, non-string, empty and whitespace-only values all show the fixed placeholder; any
        // other string passes through unchanged.
        return value is string text && !string.IsNullOrWhiteSpace(text) ? text : "未填寫";
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        return System.Windows.Data.Binding.DoNothing;
    }
}

public sealed class PhotoThumbnailConverter : System.Windows.Data.IValueConverter
{
    // The card preview is physically small; full-resolution originals were decoded repeatedly when switching properties.
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        return value is string photoPath ? AppViewModel.PhotoPreview(photoPath, 260) : null;
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        return System.Windows.Data.Binding.DoNothing;
    }
}

// A WPF CheckBox changes its visual state before Click fires. This control applies the saved state once.
public sealed class SavedStateCheckBox : System.Windows.Controls.CheckBox
{
    /// <summary>
    /// Raised in place of the normal toggle, so a handler decides what the saved state becomes.
    /// </summary>
    public event EventHandler ToggleRequested;

    protected override void OnToggle()
    {
        // Base OnToggle is never called, so a click does not flip IsChecked; it changes only
        // through its binding or code.
        ToggleRequested?.Invoke(this, EventArgs.Empty);
    }
}

public partial class PropertiesView
{
    // A custom data format name prevents collision with files/text.
    private const string PhotoReorderFormat = "PostMonster.PropertyPhotoReorder";

    /// <summary>
    /// Path of the photo under the last left press; it is kept until the pointer passes the drag
    /// distance, then cleared.
    /// </summary>
    private string dragCandidate;
    /// <summary>
    /// Path of the photo being dragged; it is non-null only while DoDragDrop runs.
    /// </summary>
    private string draggedPhoto;
    /// <summary>
    /// Id of the property selected when the drag began, compared on every drag-over and drop.
    /// </summary>
    private Guid? draggedProperty;
    private System.Windows.Point mouseDown;
    /// <summary>
    /// Environment.TickCount64 value before which edge scrolling is skipped.
    /// </summary>
    private long nextScroll;

    public PropertiesView()
    {
        InitializeComponent();
    }

    private void ShowPropertyCleanup_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // The clicked element's DataContext is its row, so the selection follows the row whose
        // button was pressed.
        if (sender is not System.Windows.FrameworkElement { DataContext: PropertyScheduleRow row } ||
            DataContext is not AppViewModel model)
        {
            return;
        }

        model.SelectedPropertyRow = row;
        OpenPropertyTab(PropertyCleanupTab);
    }

    private async void EditSelectedProperty_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // The row is captured before the await so the fallback can tell whether the selection
        // moved while the editor was open.
        if (DataContext is not AppViewModel model || model.SelectedPropertyRow is not { } row)
        {
            return;
        }

        if (await model.OpenSelectedPropertyEditorAsync(row.Draft))
        {
            return;
        }

        // Otherwise fall back to the details tab, unless the selection changed meanwhile.
        if (model.SelectedPropertyRow?.Draft.Id == row.Draft.Id)
        {
            OpenPropertyTab(PropertyDetailsTab);
        }
    }

    private void OpenPropertyTab(System.Windows.Controls.TabItem tab)
    {
        // The tools panel may be collapsed; open it before selecting the tab.
        PropertyToolsToggle.IsChecked = true;
        tab.IsSelected = true;
        if (tab.Content is System.Windows.Controls.ScrollViewer scroll)
        {
            scroll.ScrollToTop();
        }
    }

    private void DeleteSelectedProperty_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (DataContext is not AppViewModel model || model.SelectedPropertyRow is not { } row)
        {
            return;
        }

        var draft = row.Draft;
        // The dialog is owned by this view's window and defaults to No, so pressing Enter keeps
        // the listing.
        var result = System.Windows.MessageBox.Show(
            System.Windows.Window.GetWindow(this),
            $"從物件列表刪除「{draft.Facts.Title}」？\n\n刪除會停止後續排程，已刊登的貼文和原始照片會保留。需要一起下架時，請先用「成交／下架」。",
            "刪除物件",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Warning,
            System.Windows.MessageBoxResult.No);
        if (result == System.Windows.MessageBoxResult.Yes)
        {
            model.RemoveSelectedProperty(draft);
        }
    }

    private void ToggleProperty(object sender, EventArgs e)
    {
        if (sender is not SavedStateCheckBox { DataContext: PropertyScheduleRow row })
        {
            return;
        }

        row.ToggleFromUser();
    }

    private void ShowFieldDrafts_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (DataContext is AppViewModel model)
        {
            model.ShowFieldDrafts = true;
        }
    }

    private void HideFieldDrafts_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (DataContext is AppViewModel model)
        {
            model.ShowFieldDrafts = false;
        }
    }

    private void PhotoMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Never call DoDragDrop directly here. Draggable thumbnail children own mouse-down too.
        dragCandidate = PhotoAt(e.OriginalSource)?.Content as string;
        mouseDown = e.GetPosition(PhotoList);
    }

    private void PhotoMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
        // Moves without a held left button or a candidate, or while the draft cannot be saved,
        // start nothing.
        if (e.LeftButton != System.Windows.Input.MouseButtonState.Pressed || dragCandidate is not { } path ||
            DataContext is not AppViewModel model || !model.CanSaveTraditionalDraft)
        {
            return;
        }

        var delta = e.GetPosition(PhotoList) - mouseDown;
        // A drag starts once either axis reaches its system minimum; with a horizontal minimum of
        // 4, a 5 px sideways move alone is enough.
        if (Math.Abs(delta.X) < System.Windows.SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(delta.Y) < System.Windows.SystemParameters.MinimumVerticalDragDistance)
        {
            return;
        }

        // Clearing the candidate first means one press starts at most one drag.
        dragCandidate = null;
        draggedPhoto = path;
        draggedProperty = model.SelectedProperty?.Id;
        try
        {
            // The data object only carries a marker, and the path stays in draggedPhoto, so drags
            // from other sources fail CanDropPhoto. DoDragDrop blocks until the drag ends.
            System.Windows.DragDrop.DoDragDrop(
                PhotoList,
                new System.Windows.DataObject(PhotoReorderFormat, true),
                System.Windows.DragDropEffects.Move);
        }
        finally
        {
            // Esc or a drop outside the list must not leave a stale dragged photo.
            draggedPhoto = null;
        }
    }

    private System.Windows.Controls.ListBoxItem PhotoAt(object source)
    {
        // Maps any element inside an item template up to its ListBoxItem; elements outside the
        // items give null.
        return source is System.Windows.DependencyObject dependency
            ? System.Windows.Controls.ItemsControl.ContainerFromElement(PhotoList, dependency) as
                System.Windows.Controls.ListBoxItem
            : null;
    }

    private bool CanDropPhoto(System.Windows.DragEventArgs e)
    {
        // Also rejects the drop if the selected property changed since the drag began, so a photo
        // never lands in another listing's list.
        return draggedPhoto is not null && e.Data.GetDataPresent(PhotoReorderFormat, false) &&
            DataContext is AppViewModel model &&
            model.CanSaveTraditionalDraft && draggedProperty == model.SelectedProperty?.Id;
    }

    private void PhotoDragOver(object sender, System.Windows.DragEventArgs e)
    {
        // Starts as handled with no effect, so an invalid drag shows the no-drop cursor.
        e.Handled = true;
        e.Effects = System.Windows.DragDropEffects.None;
        if (!CanDropPhoto(e))
        {
            return;
        }

        e.Effects = System.Windows.DragDropEffects.Move;
        var y = e.GetPosition(PhotoList).Y;
        // Scrolling needs y within 24 px of either edge; in a 400 px list, y=390 is past 376 and
        // scrolls down.
        if (Environment.TickCount64 < nextScroll || (y > 24 && y < PhotoList.ActualHeight - 24))
        {
            return;
        }

        // Dragging near the list edge scrolls it in small, throttled steps.
        nextScroll = Environment.TickCount64 + 110;
        var scroll = FindScrollViewer(PhotoList);
        scroll?.ScrollToVerticalOffset(scroll.VerticalOffset + (y <= 24 ? -36 : 36));
    }

    private void PhotoDrop(object sender, System.Windows.DragEventArgs e)
    {
        e.Handled = true;
        // Drops on empty list space find no item and are ignored.
        if (!CanDropPhoto(e) || PhotoAt(e.OriginalSource) is not { } item ||
            DataContext is not AppViewModel model)
        {
            return;
        }

        model.MovePhotoTo(draggedPhoto, PhotoList.ItemContainerGenerator.IndexFromContainer(item));
    }

    private static System.Windows.Controls.ScrollViewer FindScrollViewer(
        System.Windows.DependencyObject element)
    {
        // Depth-first: returns the element itself if it is a ScrollViewer, otherwise the first one
        // among its visual descendants, or null.
        if (element is System.Windows.Controls.ScrollViewer scroll)
        {
            return scroll;
        }

        for (var index = 0; index < System.Windows.Media.VisualTreeHelper.GetChildrenCount(element); index++)
        {
            var found = FindScrollViewer(
                System.Windows.Media.VisualTreeHelper.GetChild(element, index));
            if (found is not null)
            {
                return found;
            }
        }

        return null;
    }
}
