using RealtorAuto.Core;
using Xunit;

namespace RealtorAuto.Tests;

public sealed class CoreTests : IDisposable
{
    readonly string workspace = Path.Combine(Path.GetTempPath(), "realtorauto-" + Guid.NewGuid().ToString("N"));
    public void Dispose() { if (Directory.Exists(workspace)) Directory.Delete(workspace, true); }

    [Fact]
    public void AccountPauseConfirmsOnlyRestrictionReasons()
    {
        var store = new LocalStore(workspace);
        store.SetPaused(true, FacebookAccountPause.Encode("restricted", FacebookAccountPause.Locked));
        Assert.True(store.IsFacebookRestrictionConfirmed("restricted"));
        store.SetPaused(true, FacebookAccountPause.Encode("login", "Facebook 要求登入或完成安全驗證。"));
        Assert.False(store.IsFacebookRestrictionConfirmed("login"));
        Assert.True(store.IsFacebookAccountHeld("login"));
    }
}
