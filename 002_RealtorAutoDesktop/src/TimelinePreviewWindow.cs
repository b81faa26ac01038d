/*
 * Shows a read-only confirmation for one Facebook timeline post. It displays the snapshot title,
 * the text built by FacebookTimelineWorker.Text and every snapshot photo, passing each photo
 * through VerifyPhoto first. The confirm button follows the consent checkbox directly. Confirm
 * closes with DialogResult true unless more than 30 minutes have passed since item.CreatedAt.
 * Nothing here can be edited, and the dialog result is the only output.
 */
using System.Windows;
using System.Windows.Controls;
using RealtorAuto.Automation;
using RealtorAuto.Core;

namespace RealtorAuto.Desktop;

public sealed class TimelinePreviewWindow : Window
{
    private readonly Button confirm;
    private readonly StackPanel body;

    public TimelinePreviewWindow(TimelineAction item, PublicationSnapshot snapshot)
    {
        Title = "核對個人動態牆貼文";
        Width = 1020; Height = 820; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var root = new DockPanel { Margin = new(24) };
        var bottom = new StackPanel(); DockPanel.SetDock(bottom, Dock.Bottom); root.Children.Add(bottom);
        var consent = new CheckBox { Content = "我已確認帳號、公開範圍、照片、價格與聯絡資料，現在可以發佈。" };
        confirm = new() { Content = "確認發到個人動態牆", IsEnabled = false, Style = (Style)FindResource("Primary") };
        // Consent is the only condition for enabling confirm; there is no further validation.
        consent.Checked += (_, _) => confirm.IsEnabled = true; consent.Unchecked += (_, _) => confirm.IsEnabled = false;
        confirm.Click += (_, _) => {
            // Uses strict >, so exactly 30 minutes still passes, unlike the social preview's >=.
            if (DateTimeOffset.UtcNow > item.CreatedAt.AddMinutes(30)) { MessageBox.Show("預覽已超過 30 分鐘，請重新建立。"); return; }
            DialogResult = true; };
        bottom.Children.Add(consent); bottom.Children.Add(confirm);
        body = new();
        Text(snapshot.Title, 26);
        Text("發佈位置：Facebook 個人動態牆\n帳號：" + item.ProfileUrl + "\n分享對象：所有人（公開）\n會建立一篇含照片的新貼文；不另外建立 Marketplace 或分享到社團。30 分鐘內確認才可開始。");
        Text(FacebookTimelineWorker.Text(snapshot));
        Text($"已固定照片：{snapshot.Photos.Length} 張");
        var panel = new WrapPanel(); body.Children.Add(panel);
        foreach (var p in snapshot.Photos)
        {
            PublicationService.VerifyPhoto(p);
            panel.Children.Add(new System.Windows.Controls.Image { Source = AppViewModel.Picture(p.Path), Width = 280, Height = 220, Stretch = System.Windows.Media.Stretch.Uniform, Margin = new(0, 0, 12, 12) });
        }
        root.Children.Add(new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = root;
    }
    private void Text(string text, double size = 17) => body!.Children.Add(new TextBlock { Text = text, FontSize = size, TextWrapping = TextWrapping.Wrap, Margin = new(0, 0, 0, 14) });
}
