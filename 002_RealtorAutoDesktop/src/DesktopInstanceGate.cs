/*
 * Keeps one running copy of the desktop app per Windows user through a named mutex, and lets a
 * later launch wake the running copy through a named auto-reset event. The constructor tries the
 * mutex without waiting; a copy that fails to get it signals the event at once. Only the owner
 * calls Listen, whose callback runs on a thread-pool thread each time the event is signaled.
 */
using System.Security.Principal;

namespace RealtorAuto.Desktop;

/// <summary>同一 Windows 使用者登入階段的桌面程式單例；直接 IO 會在輪次之間繼續佔住瀏覽器目錄，因此不能只靠配置前的單次讀取。</summary>
internal sealed class DesktopInstanceGate : IDisposable
{
    private readonly Mutex mutex;
    private readonly EventWaitHandle activation;
    private RegisteredWaitHandle? listener;

    public bool IsOwner { get; }

    public DesktopInstanceGate()
    {
        var owner = WindowsIdentity.GetCurrent().User?.Value
            ?? throw new InvalidOperationException("無法辨識目前的 Windows 使用者。");
        // The Global\ prefix and the user's SID make both names shared across every session of the
        // same user.
        var scope = $@"Global\RealtorAuto.Desktop.{owner}";

        mutex = new Mutex(false, scope + ".Owner");
        // An abandoned mutex means the previous owner exited without releasing it, yet this thread
        // now holds it.
        try { IsOwner = mutex.WaitOne(0); } catch (AbandonedMutexException) { IsOwner = true; }
        try { activation = new EventWaitHandle(false, EventResetMode.AutoReset, scope + ".Activate"); }
        catch
        {
            // Releasing before rethrowing lets the next launch become the owner.
            if (IsOwner) mutex.ReleaseMutex();
            mutex.Dispose();
            throw;
        }
        if (!IsOwner) activation.Set();
    }

    public void Listen(Action activate)
    {
        if (!IsOwner) throw new InvalidOperationException("只有原本開啟的程式可以接收喚回視窗通知。");
        // executeOnlyOnce is false, so every later launch triggers activate again.
        listener = ThreadPool.RegisterWaitForSingleObject(activation, (_, _) => activate(), null, Timeout.Infinite, false);
    }

    public void Dispose()
    {
        listener?.Unregister(null);
        activation.Dispose();
        if (IsOwner) mutex.ReleaseMutex();
        mutex.Dispose();
    }
}
