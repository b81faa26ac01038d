/*
 * Bindable helpers and small windows for the desktop UI. Types that derive from Notify raise
 * change notifications so bindings refresh. The converters work one way and throw on ConvertBack.
 * The close dialog reports its pick through Choice together with a true DialogResult.
 * DailyUpdateCheck allows one check per calendar day by keeping the date and any newer version in
 * a JSON file in the workspace, so the result survives restarts.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Data;
using RealtorAuto.Core;
namespace RealtorAuto.Desktop;
/// <summary>
/// Key, Label and Multiline are fixed at construction, while Value and IsReadOnly notify bindings
/// when they change.
/// </summary>
public sealed class EditField(string key, string label, string value = "", bool multiline = false) : Notify {
	string value = value; bool isReadOnly;
	public string Key => key; public string Label => label;
	public string Value { get => value; set => Set(ref this.value, value); }
	public bool Multiline => multiline;
	public bool IsReadOnly { get => isReadOnly; set => Set(ref isReadOnly, value); }
}
public sealed class TaipeiConverter : IValueConverter {
	/// <summary>
	/// Anything that is not a DateTimeOffset, including null, shows a dash. Times are converted to
	/// the Taiwan zone and shown without a year.
	/// </summary>
	public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => value is DateTimeOffset time ? TimeZoneInfo.ConvertTime(time, TaiwanClock.Zone).ToString("MM/dd HH:mm") : "—";
	public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => throw new NotSupportedException("時間僅供顯示。");
}
public sealed class PlainMessageConverter : IValueConverter {
	public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		=> value is ScheduledTask task ? PlainMessage.ForTask(task) : PlainMessage.ForUser(value as string);
	public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => throw new NotSupportedException();
}
public sealed class StatusLabelConverter : IValueConverter {
	/// <summary>
	/// Known status, action and size names map to fixed labels. Unknown values show their own text,
	/// and null shows a dash.
	/// </summary>
	public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => (value?.ToString()) switch {
		"VerifyImportedListing" => "核對原 Marketplace 刊登",
		"Publish" => "建立 Marketplace 刊登",
		"Share" => "分享到社團",
		"DeleteGroupPost" => "刪除社團貼文",
		"DeleteListing" => "刪除 Marketplace 刊登",
		"Queued" => "等待開始",
		"Running" => "正在處理",
		"Done" => "已完成",
		"AwaitingReview" => "等待確認結果",
		"Pending" => "等待 Facebook 審核",
		"NeedsUser" => "需要你處理",
		"Cancelled" => "已取消",
		"InFlight" => "正在處理，請稍候",
		"Submitted" => "已送到 Facebook",
		"Verified" => "已確認成功",
		"Unknown" => "結果不明，請先查詢",
		"ProvenAbsent" => "已封存原刊登",
		"Failed" => "未完成，請查看原因",
		"Marketplace" => "Marketplace 簡短文案",
		"Small" => "小",
		"Medium" => "中",
		"Large" => "大",
		_ => value?.ToString() ?? "—"
	};
	public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => throw new NotSupportedException("狀態僅供顯示。");
}
public sealed class CatalogGroupChoice(MyGroup group, Action changed) : Notify {
	bool selected; string status = "尚未查詢", detail = "";
	public MyGroup Group { get; } = group;
	/// <summary>
	/// The changed callback fires only on a real change, because Set returns false when the value
	/// is equal.
	/// </summary>
	public bool Selected { get => selected; set { if (Set(ref selected, value)) changed(); } }
	public string Status { get => status; set => Set(ref status, value); }
	public string Detail { get => detail; set => Set(ref detail, value); }
}
internal sealed class CloseWorkWindow : Window
{
	public CloseWorkChoice Choice { get; private set; }

	public CloseWorkWindow()
	{
		// An implicit style keyed by Window does not reach a derived window type, so the Window
		// style is referenced explicitly.
		SetResourceReference(StyleProperty, typeof(Window));
		Title = "貼文怪獸 · 關閉前選擇";
		Width = 540;
		SizeToContent = SizeToContent.Height;
		ResizeMode = ResizeMode.NoResize;
		WindowStartupLocation = WindowStartupLocation.CenterOwner;
		ShowInTaskbar = false;

		var panel = new System.Windows.Controls.StackPanel { Margin = new Thickness(24) };
		panel.Children.Add(new System.Windows.Controls.TextBlock
		{
			Text = "要讓貼文怪獸繼續工作嗎？",
			FontSize = 24,
			FontWeight = FontWeights.SemiBold,
			Margin = new Thickness(0, 0, 0, 16)
		});
		panel.Children.Add(new System.Windows.Controls.TextBlock
		{
			Text = "縮小視窗後，原排程與手機遠端指令仍可執行。請保持電腦開機、連網。\n\n暫停並結束後，程式會先完成正在處理的一筆，再關閉。之後無法執行新的排程或手機指令，直到重新開啟程式並繼續工作。",
			Margin = new Thickness(0, 0, 0, 20)
		});

		// FindResource throws if the Primary style cannot be found in the resources.
		var keep = new System.Windows.Controls.Button { Content = "縮小視窗，繼續工作", Style = (Style)FindResource("Primary") };
		keep.Click += (_, _) => Choose(CloseWorkChoice.KeepWorking);
		var stop = new System.Windows.Controls.Button { Content = "暫停工作並結束程式" };
		stop.Click += (_, _) => Choose(CloseWorkChoice.StopAndExit);
		// The back button is both cancel and default, so Enter and Esc return to the program.
		// ShowDialog then does not return true, and Choice keeps its default value.
		var back = new System.Windows.Controls.Button { Content = "返回程式", IsCancel = true, IsDefault = true };
		back.Click += (_, _) => Close();

		panel.Children.Add(keep);
		panel.Children.Add(stop);
		panel.Children.Add(back);
		Content = panel;
	}

	private void Choose(CloseWorkChoice choice)
	{
		Choice = choice;
		// Setting DialogResult closes the modal window and makes ShowDialog return true.
		DialogResult = true;
	}
}
internal sealed class DailyUpdateCheck
{
	private readonly string path;
	private readonly Version installed;
	private DateTime checkedOn;
	/// <summary>
	/// Counts Record calls on this instance and is not saved to the file.
	/// </summary>
	public int Revision { get; private set; }
	public string? Available { get; private set; }
	public string Notice => Available == null ? "" : "有新版 " + Available + "，請到「我的」→「程式更新」檢查並下載新版。";

	public DailyUpdateCheck(string workspace, string current)
	{
		path = Path.Combine(workspace, "daily-update.json");
		installed = Version.Parse(current);
		try
		{
			// If the file is missing or unreadable, the fields keep their defaults, so checkedOn
			// is DateTime.MinValue and IsDue reports true.
			if (File.Exists(path) && JsonSerializer.Deserialize<State>(File.ReadAllText(path)) is { } value)
			{
				checkedOn = value.Day;
				// The stored version is filtered again against the installed one. If the stored
				// version is 1.2.0 and 1.2.0 is installed, Available stays null and no notice
				// shows.
				Available = Newer(value.Available);
			}
		}
		catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException) { }
	}

	/// <summary>
	/// Unparsable or not-greater versions give null. If installed is 1.2.0 and the value is "1.3",
	/// the result is "1.3".
	/// </summary>
	private string? Newer(string? value) => Version.TryParse(value, out var version) && version > installed ? version.ToString() : null;

	/// <summary>
	/// Only the date part is compared, and the caller decides which clock supplies today.
	/// </summary>
	public bool IsDue(DateTime today) => checkedOn != today.Date;
	public string? Record(DateTime today, string version) {
		Revision++; checkedOn = today.Date; Available = Newer(version);
		// Writing to a temporary file and then moving it over the old one keeps a partly written
		// file from replacing good data. If the write fails, the in-memory date still blocks
		// another check today.
		try { File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(new State(checkedOn, Available))); File.Move(path + ".tmp", path, true); }
		catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
		return Notice;
	}
	private record State(DateTime Day, string? Available);
}
