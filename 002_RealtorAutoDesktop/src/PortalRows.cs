/*
 * Wraps portal inventory items, candidates, field comparisons and upload records in read-only rows
 * whose computed properties give the text a list shows, and builds a modal confirmation prompt.
 * Candidate rows build an item row to get their state text, so both show the same wording. The
 * prompt gives a true result only through its accept button; cancel, Esc, the timeout or a
 * cancelled token end it without one.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using RealtorAuto.Automation;
using Microsoft.Win32;
using RealtorAuto.Core;

namespace RealtorAuto.Desktop;

public sealed record Portal591CandidateRow(Portal591Candidate Candidate)
{
    public string Id => Candidate.Item.Id;
    public string Title => Candidate.Item.Title;
    public string Reason => Candidate.Reason;
    /// <summary>
    /// Builds a temporary Portal591ItemRow and uses its State, instead of mapping the item state to
    /// text a second time here.
    /// </summary>
    public string State => new Portal591ItemRow(Candidate.Item).State;
    public override string ToString() => $"{Id} · {Title} · {State} · {Reason}";
}

public sealed record Portal591FieldRow(string Key, string Source, string Website, bool Missing = false)
{
    public string Label => Key switch
    {
        "title" => "廣告標題", "price" => "售價（萬元）", "city" => "縣市", "district" => "鄉鎮市區",
        "road" => "路段", "lane" => "巷", "alley" => "弄", "number" => "門牌號碼", "numberPart" => "門牌之號",
        "floor" => "出售樓層", "unit" => "樓層之號", "totalFloor" => "總樓層", "community" => "社區名稱",
        "houseArea" => "權狀坪數", "mainArea" => "主建物坪數", "attachedArea" => "附屬建物坪數",
        "sharedArea" => "共有部分坪數", "landArea" => "土地坪數", "rooms" => "房", "halls" => "廳", "bathrooms" => "衛",
        "balconies" => "陽台", "rocYear" => "完工民國年", "month" => "完工月", "day" => "完工日",
        "managementFee" => "每月管理費", "direction" => "朝向", "lease" => "帶租約", "decoration" => "裝潢程度",
        "downPaymentPercent" => "自備款比例（%）", "areaUnit" => "坪數單位", "areaParking" => "車位面積計入方式",
        "priceParking" => "車位價格計入方式", "ageType" => "完工類型", "managementPeriod" => "管理費繳費週期",
        "description" => "完整說明與聯絡揭露", "entrustment" => "委託種類", "photos" => "房屋照片張數",
        _ => Key
    };
    public string SourceDisplay => Display(Source);
    public string WebsiteDisplay => Display(Website);
    /// <summary>
    /// Missing is checked first, so a field whose source still needs confirming never shows as
    /// equal. The string comparison is exact and ordinal, so "12" and "12.0" show as different.
    /// </summary>
    public string Result => Missing ? "來源待確認，先不回填" : Source == Website ? "相同" : "不同，請核對";
    /// <summary>
    /// Empty shows 未填, and values up to 80 characters show as they are, newlines included. A
    /// 100-character description shows its first 80 characters with newlines turned into spaces,
    /// followed by an ellipsis.
    /// </summary>
    static string Display(string value) => value.Length == 0 ? "未填" :
        value.Length <= 80 ? value : value[..80].Replace('\n', ' ') + "…";
}
public sealed record Portal591FieldContext(
    string Alias, Guid PropertyId, string OriginalId, string SourceHash);

public sealed class Portal591PromptWindow : Window
{
    public Portal591PromptWindow(string title, string message,
        string accept, CancellationToken ct = default)
    {
        Title = title; Width = 600; SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // FindResource throws if the Window style or the Primary style is not found in the
        // resources.
        ResizeMode = ResizeMode.NoResize; Style = (Style)FindResource(typeof(Window));
        var panel = new StackPanel { Margin = new Thickness(28) };
        panel.Children.Add(new TextBlock { Text = title, FontSize = 25, FontWeight = FontWeights.SemiBold });
        panel.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap,
            FontSize = 17, Margin = new Thickness(0, 16, 0, 22) });
        var yes = new Button { Content = accept, HorizontalAlignment = HorizontalAlignment.Left,
            Style = (Style)FindResource("Primary") };
        // Setting DialogResult on a window opened with ShowDialog also closes it.
        yes.Click += (_, _) => DialogResult = true;
        panel.Children.Add(yes);
        var no = new Button { Content = "取消，保留原本的連接", HorizontalAlignment = HorizontalAlignment.Left, IsCancel = true };
        no.Click += (_, _) => DialogResult = false;
        panel.Children.Add(no);
        Content = panel;
        // Stale prompts expire after 20 minutes; cancellation closes the prompt right away.
        var timer = new System.Windows.Threading.DispatcherTimer
        { Interval = TimeSpan.FromMinutes(20) };
        timer.Tick += (_, _) => DialogResult = false;
        Loaded += (_, _) => timer.Start();
        // The token callback can run on any thread, so Close is sent through the dispatcher. If
        // the token is already cancelled, the callback runs at once.
        var registration = ct.Register(() => Dispatcher.BeginInvoke(Close));
        // The timer is stopped and the registration disposed, so neither one acts on a window that
        // is already closed.
        Closed += (_, _) => { timer.Stop(); registration.Dispose(); };
    }
}


public sealed record PortalUploadRow(Guid Id, DateTimeOffset SentAt, string Title, string Platform, string Result)
{
    public string LocalTime => TimeZoneInfo.ConvertTime(SentAt, TaiwanClock.Zone).ToString("yyyy/MM/dd HH:mm");
}

public sealed record PortalRakuyaItemRow(PortalRakuyaInventoryItem Item)
{
    public string Id => Item.Id;
    public string Title => Item.Title;
    public string Address => Item.Address;
    /// <summary>
    /// Converts yuan to 萬元 by dividing by 10,000. For example, 12,345,000 shows as "1,234.5 萬元":
    /// trailing zeros are dropped, at most four decimals are kept, and separators follow the
    /// current culture.
    /// </summary>
    public string Price => ((decimal)Item.PriceYuan / 10_000m).ToString("#,0.####", CultureInfo.CurrentCulture) + " 萬元";
    /// <summary>
    /// Any state other than Public or OpenOnly shows as closed.
    /// </summary>
    public string State => Item.State switch
    {
        PortalRakuyaInventoryState.Public => "公開上架", PortalRakuyaInventoryState.Stock => "可售庫存（可分享網址）", _ => "停售關閉"
    };
}

public sealed record PortalRakuyaCandidateRow(PortalRakuyaCandidate Candidate)
{
    public string Id => Candidate.Item.Id;
    public string Title => Candidate.Item.Title;
    public string Reason => Candidate.Reason;
    /// <summary>
    /// Reuses the item row's state text, as the 591 candidate row does.
    /// </summary>
    public string State => new PortalRakuyaItemRow(Candidate.Item).State;
}
