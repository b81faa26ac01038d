/*
 * Builds a modal confirmation of one publishing attempt from the plan, its snapshot and lookups in
 * the store. It shows the account, the original price beside the Marketplace price, whether an
 * existing listing is reused, the target groups, the description, the group share text and the
 * photos. Confirm is enabled only while the attestation box is ticked, and a click is refused once
 * more than 30 minutes have passed since plan.CreatedAt; otherwise it sets DialogResult to true.
 * Items appear in the order the Text helper is called.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RealtorAuto.Core;

namespace RealtorAuto.Desktop;

/// <summary>
/// The beginning of an actual single-house publishing attempt. The window is
/// displayed from the persisted immutable plan/snapshot, so the account, price,
/// photos and group list shown to the realtor are exactly the values queued.
/// </summary>
public sealed class PublishPreviewWindow : Window
{
    public PublishPreviewWindow(LocalStore store, PublicationPlan plan, PublicationSnapshot snapshot, string? existingUrl)
    {
        Title = "核對實際發布內容";
        Width = 1020; Height = 820;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        DockPanel root = new() { Margin = new Thickness(24) };
        StackPanel footer = new() { };
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);
        CheckBox attest = new() { Content = "我已確認帳號正確，售價與換算金額、照片、聯絡資料及社團都沒有問題。" };
        Button confirm = new() { Content = "確認開始刊登", ToolTip = "按下後會安排並開始處理本次刊登，不再只是看預覽。", IsEnabled = false, Style = (Style)FindResource("Primary") };
        attest.Checked += (_, _) => confirm.IsEnabled = true;
        attest.Unchecked += (_, _) => confirm.IsEnabled = false;
        confirm.Click += (_, _) =>
        {
            // For example, a plan created at 10:00 UTC is refused at 10:31 and the window stays
            // open, while at 10:29 it is accepted.
            if (DateTimeOffset.UtcNow > plan.CreatedAt.AddMinutes(30))
            {
                MessageBox.Show("此預覽已超過 30 分鐘，請關閉後重新建立。");
                return;
            }
            DialogResult = true;
        };
        footer.Children.Add(attest);
        footer.Children.Add(confirm);
        StackPanel content = new();
        Text(snapshot.Title, 26); Text("請先檢查下方內容。按「確認開始刊登」後才會安排發文；預覽要在 30 分鐘內確認，確認後也要在 30 分鐘內開始，逾時須重新預覽。這不是預約 30 分鐘後發文。", 16);
        Text("Facebook 帳號：" + store.GetAccount(plan.AccountId).ProfileUrl, 16);
        // The original price comes from the stored version's facts, while the Marketplace figure
        // is the snapshot's PriceYuan with group separators in the current culture, for example
        // 12500000 shown as 12,500,000.
        Text("原始價格：" + new PublicationService(store).GetVersion(snapshot.VersionId).Facts.DisplayPrice + "    →    Marketplace 欄位：" + snapshot.PriceYuan.ToString("N0") + " 元", 24);
        // A null existingUrl means a new Marketplace listing will be created; otherwise that
        // listing is reused and only shared to the groups.
        Text(existingUrl is null ? "將新建一筆 Marketplace 刊登，之後轉分享到下列社團。" : "會使用這次內容已有的 Marketplace 刊登，再分享到選定社團：" + existingUrl, 16);
        // Each group ID is looked up in the store twice, once for its name and once for its URL.
        Text("目標社團：\n" + (plan.GroupIds.Length == 0 ? "本次不轉分享社團。" : string.Join('\n', plan.GroupIds.Select(id => store.GetGroup(id).Name + " · " + store.GetGroup(id).Url))), 16);
        Text("將刊登的完整文案、聯絡資料與證號\n" + snapshot.Description, 16);
        // The share text is shown only when groups are targeted; a null GroupShareText means the
        // product card is shared without extra text.
        if (plan.GroupIds.Length != 0)
            Text(snapshot.GroupShareText is null
                ? "社團分享：商品卡，沒有附加文字（沿用這次已確認的內容）。"
                : "社團分享文案（會附上原 Marketplace 商品卡）\n" + snapshot.GroupShareText, 16);
        Text($"本次刊登照片：{snapshot.Photos.Length} 張（Facebook 一般商品表單最多 10 張；其他原圖留在本機）", 16);
        WrapPanel images = new(); content.Children.Add(images);
        foreach (PhotoFile photo in snapshot.Photos)
        {
            // A photo that fails verification throws here, so the preview window is never built.
            PublicationService.VerifyPhoto(photo);
            images.Children.Add(new Image { Source = AppViewModel.Picture(photo.Path), Width = 280, Height = 220, Margin = new Thickness(0, 0, 12, 12), Stretch = Stretch.UniformToFill });
        }
        root.Children.Add(new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = root;
        // A local function that appends a TextBlock to content with a default size of 16, so the
        // display order follows the call order above.
        void Text(string text, double size = 16) => content.Children.Add(new TextBlock { Text = text, FontSize = size, Margin = new Thickness(0, 0, 12, 14) });
    }
}
