/*
 * Shows a dialog in which the agent reviews the property facts, the share service and the
 * recipient, then ticks which photos to share, with every photo unticked at first. The send button
 * is enabled only while the attestation box is ticked, and it sets DialogResult only when at least
 * one photo is ticked; the caller then reads SelectedPhotos. Each photo goes through
 * PublicationService.VerifyPhoto before its checkbox is built, so a failing photo stops the window
 * from being built at all.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RealtorAuto.Core;

namespace RealtorAuto.Desktop;

public sealed class OutgoingShareWindow : Window
{
    private readonly Dictionary<CheckBox, PhotoFile> choices = new();
    /// <summary>
    /// Worked out again from the current tick states on each read; it is empty when nothing is
    /// ticked.
    /// </summary>
    public PhotoFile[] SelectedPhotos => choices.Where(p => p.Key.IsChecked == true).Select(p => p.Value).ToArray();

    public OutgoingShareWindow(PublicProperty facts, PhotoFile[] photos, string recipient, string server)
    {
        Title = "把物件分享給同行";
        Width = 950; Height = 820; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Style = (Style)FindResource(typeof(Window));
        DockPanel root = new()
        {
            Margin = new Thickness(24)
        };
        StackPanel footer = new() { };
        // The footer is docked and added first, so the scroll viewer added last fills the
        // remaining space above it.
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);
        CheckBox attest = new() { Content = "我已確認勾選照片沒有個人人像、電話、Logo 或其他個人資料。" };
        Button send = new() { Content = "確認建立分享碼", ToolTip = "確認後才會上傳你核對的房屋資料與照片，產生供同行接收的分享碼。", IsEnabled = false, Style = (Style)FindResource("Primary") };
        attest.Checked += (_, _) => send.IsEnabled = true;
        attest.Unchecked += (_, _) => send.IsEnabled = false;
        send.Click += (_, _) =>
        {
            if (SelectedPhotos.Length == 0)
            {
                MessageBox.Show("請至少選一張乾淨原圖。");
                return;
            }
            // Setting DialogResult closes a window opened with ShowDialog and tells the caller the
            // share was confirmed.
            DialogResult = true;
        };
        footer.Children.Add(attest);
        footer.Children.Add(send);
        StackPanel content = new();
        content.Children.Add(new TextBlock { Text = facts.Title + " · " + facts.DisplayPrice, FontSize = 24, Margin = new Thickness(0, 0, 0, 12) });
        // A blank recipient shows the general description of who may redeem the code; any other
        // value is shown trimmed.
        content.Children.Add(new TextBlock
        {
            Text = "暫存服務：" + server + "\n接收方：" + (string.IsNullOrWhiteSpace(recipient) ? "持有此一次性分享碼的有效會員" : recipient.Trim()) + "\n" + string.Join('\n', facts.Facts().Select(f => "【" + f.Key + "】" + f.Value)) + "\n" + facts.MarketingCopy,
            Margin = new Thickness(0, 0, 0, 16)
        });
        content.Children.Add(new TextBlock { Text = "請勾選沒有加人像、電話或 Logo 的原始照片。如果照片已有這些內容，請回物件頁換圖。分享碼 7 天內有效，對方接收後就不能再用同一個碼下載。", Margin = new Thickness(0, 0, 0, 16) });
        WrapPanel images = new(); content.Children.Add(images);
        foreach (PhotoFile photo in photos)
        {
            PublicationService.VerifyPhoto(photo);
            CheckBox check = new() { Content = new Image { Source = AppViewModel.Picture(photo.Path), Width = 240, Height = 180, Stretch = Stretch.UniformToFill }, IsChecked = false, Margin = new Thickness(0, 0, 16, 16) };
            choices.Add(check, photo);
            images.Children.Add(check);
        }
        ScrollViewer all = new() { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }; root.Children.Add(all);
        Content = root;
    }
}
