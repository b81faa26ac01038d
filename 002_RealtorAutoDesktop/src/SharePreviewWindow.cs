/*
 * Shows a modal preview of a listing received from a colleague, next to the currently selected
 * local draft, and lets the user choose how to receive it. The constructor builds the layout: the
 * title, the local and received prices, one line per incoming fact (with the local value where it
 * differs), the marketing copy, and the decoded photos. Three radio buttons share one group and
 * decide `Selection`. The caller reads `Selection` after the confirm button sets `DialogResult` to
 * true.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using RealtorAuto.Core;

namespace RealtorAuto.Desktop;

public sealed class SharePreviewWindow : Window
{
    /// <summary>
    /// `all` is checked by default, so when both merge options are disabled the result stays "All".
    /// </summary>
    public string Selection =>
        price.IsChecked == true ? "Price" :
        contentOnly.IsChecked == true ? "Content" : "All";

    private readonly RadioButton all = new() { Content = "新增一份完整物件", IsChecked = true, GroupName = "Receive" };
    private readonly RadioButton price = new() { Content = "只更新目前選取物件的價格", GroupName = "Receive" };
    private readonly RadioButton contentOnly = new() { Content = "另存新內容，但使用我目前的價格", GroupName = "Receive" };

    public SharePreviewWindow(SharePreview incoming, PropertyDraft? current)
    {
        Title = "同行分享預覽與差異"; Width = 940; Height = 800; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var root = new StackPanel { Margin = new Thickness(24) };
        var header = new DockPanel();
        var body = new StackPanel { Margin = new Thickness(24, 8, 24, 20) };
        // `body` is docked to the bottom and added first, so the `ScrollViewer` added last fills
        // the rest of the `DockPanel`.
        DockPanel.SetDock(body, Dock.Bottom);
        header.Children.Add(body);
        // One flag enables both merge options. With no current draft, the null check
        // short-circuits and `CanMerge` is never called.
        price.IsEnabled = contentOnly.IsEnabled = current is not null && ShareImportService.CanMerge(incoming.Facts, current.Facts);
        if (price.IsEnabled is false) body.Children.Add(new TextBlock { Text = "目前沒有選到相同來源、相同出售／出租類別的物件，所以這次只能新增物件，不能只更新價格。", Margin = new Thickness(0, 0, 0, 10) });
        foreach (var option in new[] { all, price, contentOnly }) body.Children.Add(option);
        // `FindResource` throws when no "Primary" style is in scope. Setting `DialogResult` closes
        // a window opened with `ShowDialog`.
        var close = new Button { Content = "確認接收，不會發文", ToolTip = "依上方選擇存入物件或更新價格。相同完整門牌已有物件時，不能再新增第二筆。", Style = (Style)FindResource("Primary") }; close.Click += (_, _) => DialogResult = true;
        body.Children.Add(close);
        root.Children.Add(new TextBlock { Text = incoming.Facts.Title, FontSize = 24, Margin = new Thickness(0, 0, 0, 14) });
        root.Children.Add(new TextBlock { Text = $"本機目前價格：{current?.Facts.DisplayPrice ?? "未選擇"}\n收到價格：{incoming.Facts.DisplayPrice}\n換算成 Facebook 欄位要填的金額：{incoming.Facts.PriceYuan:N0} 元", FontSize = 21, Margin = new Thickness(0, 0, 0, 18) });
        // With no current draft this dictionary is empty, so no fact line gets a local annotation.
        var prior = current?.Facts.Facts().ToDictionary() ?? new();
        // A local value is appended only when the key exists locally and its value differs; keys
        // missing locally, or with equal values, show the incoming value alone.
        root.Children.Add(new TextBlock { Text = string.Join('\n', incoming.Facts.Facts().Select(f => "【" + f.Key + "】" + f.Value + (prior.TryGetValue(f.Key, out var old) && old != f.Value ? "（本機：" + old + "）" : ""))) + "\n" + incoming.Facts.MarketingCopy, Margin = new Thickness(0, 0, 0, 18) });
        var photos = new WrapPanel();
        root.Children.Add(new TextBlock { Text = $"分享者提供的原圖 {incoming.PhotoBase64.Length} 張；接收後會使用你自己已儲存的刊登資料。", Margin = new Thickness(0, 0, 0, 12) });
        root.Children.Add(photos);
        foreach (var encoded in incoming.PhotoBase64)
        {
            // Invalid base64 makes `FromBase64String` throw, and the exception leaves the
            // constructor.
            using var stream = new MemoryStream(Convert.FromBase64String(encoded));
            var image = new BitmapImage();
            // `OnLoad` decodes during `EndInit`, so disposing the stream at the end of each
            // iteration is fine. Decoding at 360 pixels wide keeps large photos small in memory.
            image.BeginInit(); image.CacheOption = BitmapCacheOption.OnLoad; image.DecodePixelWidth = 360; image.StreamSource = stream; image.EndInit(); image.Freeze();
            photos.Children.Add(new Image { Source = image, Width = 260, Height = 190, Stretch = System.Windows.Media.Stretch.Uniform, Margin = new Thickness(0, 0, 12, 12) });
        }
        header.Children.Add(new ScrollViewer { Content = root, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = header;
    }
}
