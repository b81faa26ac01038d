/*
 * Shows a modal waiting dialog while the agent signs in, and starts the supplied read delegate
 * once the dialog has rendered, sending each progress text both to the dialog's status line and to
 * the caller's callback. One linked token combines the caller's token, the 20-minute limit and
 * closing the dialog. How the read ends decides the result: the snapshot, null if the user closed
 * the dialog, NeedsUserException if the limit ran out, or the caller's own cancellation. The read
 * closes the dialog when it finishes, which ends ShowDialog.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using RealtorAuto.Automation;
using RealtorAuto.Core;

namespace RealtorAuto.Desktop;

/// <summary>
/// One label/value row read from the official Rakuya page.
/// </summary>
public sealed record PortalRakuyaOriginalRow(string Label, string Value);

/// <summary>
/// Shown while the user signs in through 刊登會員, where entering the password
/// or verification code is finished in the real Chrome window. Resolves with
/// the member snapshot once it has been read; cancelling leaves the existing
/// connection untouched, and letting the 20-minute limit expire asks the user
/// to finish signing in.
/// </summary>
internal sealed class PortalRakuyaSignInWindow : Window
{
    internal static readonly TimeSpan Limit = TimeSpan.FromMinutes(20);
    private readonly TextBlock status = new()
    {
        Margin = new Thickness(0, 14, 0, 14),
        TextWrapping = TextWrapping.Wrap
    };

    private PortalRakuyaSignInWindow(Window owner)
    {
        Owner = owner;
        Title = "等候樂屋登入";
        Width = 560;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;
        Style = (Style)FindResource(typeof(Window));
        StackPanel panel = new() { Margin = new Thickness(26) };
        panel.Children.Add(new TextBlock
        {
            Text = "請在樂屋視窗選「刊登會員」並登入。密碼或驗證碼直接填在樂屋。回到會員首頁後會自動接續。",
            FontSize = 17,
            TextWrapping = TextWrapping.Wrap
        });
        status.Text = "正在確認樂屋目前的頁面…";
        // Step changes are announced: the next instruction stands alone without
        // the spatial relationship to this window that a sighted user has.
        AutomationProperties.SetLiveSetting(status, AutomationLiveSetting.Polite);
        panel.Children.Add(status);
        Button cancel = new() { Content = "取消並保留原連接", IsCancel = true, HorizontalAlignment = HorizontalAlignment.Left };
        cancel.Click += (_, _) => Close();
        panel.Children.Add(cancel);
        Content = panel;
    }

    /// <summary>
    /// Shows the waiting window and reads the member snapshot once it is
    /// rendered. Returns null when the user closes the window.
    /// </summary>
    public static async Task<PortalRakuyaMemberSnapshot?> WaitAsync(Window owner, Func<Action<string>, CancellationToken, Task<PortalRakuyaMemberSnapshot>> read, Action<string> progress, CancellationToken ct)
    {
        // Throwing here, before the window exists, means an already-cancelled call never shows a
        // dialog.
        ct.ThrowIfCancellationRequested();
        PortalRakuyaSignInWindow window = new(owner);
        using CancellationTokenSource waiting = CancellationTokenSource.CreateLinkedTokenSource(ct);
        waiting.CancelAfter(Limit);
        bool closed = false;
        Task<PortalRakuyaMemberSnapshot?>? reading = null;
        // The flag is set before cancelling so the catch filters in ReadAsync can tell a user
        // close from the time limit.
        window.Closed += (_, _) => { closed = true; waiting.Cancel(); };
        // The read starts only after the window has rendered, and ??= keeps it to one read even if
        // ContentRendered fires again.
        window.ContentRendered += (_, _) => reading ??= ReadAsync();
        // ShowDialog blocks in a nested message loop until the window closes, and the read's
        // continuations run inside that loop.
        window.ShowDialog();
        // No read started means the window closed before rendering, so the result is null unless
        // the caller's token was cancelled.
        if (reading is null)
        {
            ct.ThrowIfCancellationRequested();
            return null;
        }
        return await reading;

        async Task<PortalRakuyaMemberSnapshot?> ReadAsync()
        {
            try
            {
                return await read(text => { window.status.Text = text; progress(text); }, waiting.Token);
            }
            catch (OperationCanceledException) when (closed && !ct.IsCancellationRequested)
            {
                return null;
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                throw new NeedsUserException("等候結束，樂屋尚未完成登入或安全驗證，原連接保留。");
            }
            finally
            {
                // Closing here ends ShowDialog once the read has finished; the guard skips a
                // window the user has already closed.
                if (!closed)
                    window.Close();
            }
        }
    }
}
