/*
 * Builds a modal review dialog for one social draft: it shows the account and price, an editable
 * or read-only caption with the disclosure split off, and one checkbox per photo. Every change to
 * a photo checkbox, the caption or the consent box runs Changed. Changed recomputes whether the
 * draft is valid and enables confirm only when the draft is valid and consent is checked. On
 * confirm the window rejects drafts 30 or more minutes old, stores an edited copy of the draft in
 * Result and closes with DialogResult true.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using RealtorAuto.Core;

namespace RealtorAuto.Desktop;

public sealed class SocialPreviewWindow : Window
{
    private readonly SocialLocalDraft draft;
    private StackPanel? body;
    /// <summary>
    /// Pairs each checkbox with its photo in draft.Photos order, so the selected photos keep the
    /// draft's order.
    /// </summary>
    private List<(CheckBox Box, PhotoFile Photo)>? choices;
    private TextBox? caption;
    private TextBlock? count;
    private Button? confirm;
    private CheckBox? consent;

    /// <summary>
    /// Stays null unless confirm succeeds.
    /// </summary>
    public SocialLocalDraft? Result { get; private set; }

    public SocialPreviewWindow(SocialLocalDraft draft, bool editable, bool dailyRotation = false)
    {
        this.draft = draft;
        Title = $"核對 {draft.Platform} 貼文";
        Width = 1060; Height = 850; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var root = new DockPanel { Margin = new(24) };
        var bottom = new StackPanel(); DockPanel.SetDock(bottom, Dock.Bottom); root.Children.Add(bottom);
        count = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new(0, 8, 0, 8) }; bottom.Children.Add(count);
        consent = new CheckBox { Content = dailyRotation ? "我已核對這份圖文，同意工作台依每日輪播順序公開發布。" : "我已核對帳號、選取照片、售價與聯絡資料，同意把這份內容公開發布。", Margin = new(0, 6, 0, 6) }; bottom.Children.Add(consent);
        confirm = new Button { Content = dailyRotation ? "確認加入每日輪播" : editable ? "確認發布這份內容" : "確認接續同一份內容", IsEnabled = false, Style = (Style)FindResource("Primary") }; bottom.Children.Add(confirm);
        body = new StackPanel();
        Text(draft.Title, 25);
        Text($"發布位置：{draft.Platform}｜@{draft.Username}\n售價／月租金：{draft.PriceYuan:N0} 元\n{draft.ProfileUrl}");
        Text(dailyRotation ? "只有輪到這筆時才會上傳已選照片與下方文案。已核對的圖文會反覆輪播；物件或品牌資料修改後，請重新核對加入。" : "照片保持比例，以白邊補成正方形。確認後只上傳這次選取的照片及下方文案到會員服務，再交給平台公開發布。預覽需在 30 分鐘內確認；本頁不會建立 Marketplace 或社團貼文。");
        Text(editable ? "可修改文案；下方聯絡與法定揭露會完整附在結尾。" : "這是上次已確認的原內容，接續時不會換照片或改文案。");
        // Removes the disclosure suffix so the text box holds only the main text. For example, a
        // caption "A\n\nD" with disclosure "D" becomes "A". The disclosure is shown separately and
        // added back on confirm.
        var main = draft.Caption.EndsWith(draft.Disclosure, StringComparison.Ordinal) ? draft.Caption[..^draft.Disclosure.Length].TrimEnd() : draft.Caption;
        caption = new() { Text = main, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 150, FontSize = 17, VerticalContentAlignment = VerticalAlignment.Top, IsReadOnly = !editable }; body.Children.Add(caption);
        Text(draft.Disclosure);
        Text(draft.Photos.Length > 20 & editable ? "這份物件超過 20 張照片，請明確勾選 1～20 張。尚未替你選取。" : "勾選要發布的照片（1～20 張）");
        var panel = new WrapPanel(); body.Children.Add(panel);
        choices = new();
        foreach (var p in draft.Photos)
        {
            PublicationService.VerifyPhoto(p);
            var col = new StackPanel { Width = 280, Margin = new(0, 0, 14, 14) };
            col.Children.Add(new System.Windows.Controls.Image { Source = AppViewModel.Picture(p.Path), Width = 280, Height = 280, Stretch = System.Windows.Media.Stretch.Uniform });
            // Read-only drafts start with every photo checked and locked. Editable drafts start
            // fully checked only with 20 or fewer photos, so with 25 photos nothing is
            // preselected.
            var box = new CheckBox { Content = $"第 {choices.Count + 1} 張", IsChecked = !editable || draft.Photos.Length <= 20, IsEnabled = editable }; choices.Add((box, p)); col.Children.Add(box); panel.Children.Add(col);
            box.Checked += (_,_) => Changed(); box.Unchecked += (_,_) => Changed();
        }
        caption.TextChanged += (_,_) => Changed();
        consent.Checked += (_,_) => Changed(); consent.Unchecked += (_,_) => Changed();
        confirm.Click += (_,_) =>
        {
            // Runs validation again before reading IsEnabled, so the click is checked against the
            // current state.
            Changed();
            if (!confirm.IsEnabled) return;
            // Uses >=, so a draft exactly 30 minutes old is already expired.
            if (DateTimeOffset.UtcNow >= draft.CreatedAt.AddMinutes(30)) { MessageBox.Show("這份預覽已超過 30 分鐘，請重新預覽。"); return; }
            Result = draft with { Caption = SocialContent.Caption(caption.Text, draft.Disclosure), Photos = choices.Where(c => c.Box.IsChecked == true).Select(c => c.Photo).ToArray() }; DialogResult = true;
        };
        // Runs Changed once at the end so the count line and the disabled confirm state are
        // correct before any input.
        root.Children.Add(new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }); Content = root; Changed();
    }
    private void Text(string text, double size = 17) => body!.Children.Add(new TextBlock { Text = text, FontSize = size, TextWrapping = TextWrapping.Wrap, Margin = new(0, 0, 0, 12) });
    private void Changed()
    {
        var selected = choices!.Where(c => c.Box.IsChecked == true).Select(c => c.Photo).ToArray(); var text = SocialContent.Caption(caption!.Text, draft.Disclosure);
        // The size limit is 41,943,040 bytes, summed over the checked photos. The long literal
        // keeps the product out of int range issues.
        var valid = selected.Length is >= 1 and <= 20 && selected.Sum(p => p.Size) <= 40L * 1024 * 1024 && !string.IsNullOrWhiteSpace(caption.Text);
        // Only ArgumentException counts as an invalid text; any other exception passes through.
        try { SocialText.Validate(text, draft.Platform); } catch (ArgumentException) { valid = false; }
        count!.Text = $"已選 {selected.Length} 張｜文案含聯絡資料 {SocialText.Count(text, draft.Platform)}／{SocialText.Limit(draft.Platform)} 字。" + (valid ? "" : " 請調整勾選張數或縮短文案；聯絡資料會保留。 ");
        confirm!.IsEnabled = valid && consent!.IsChecked == true;
    }
}
