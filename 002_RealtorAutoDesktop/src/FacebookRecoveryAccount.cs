/*
 * Pairs an account id with its display name for a Facebook button.
 */
namespace RealtorAuto.Desktop;

/// <summary>可交還 Facebook 補救的 Chrome 帳號；名稱只作顯示，實際定位仍由該帳號專屬瀏覽器目錄驗證。</summary>
public sealed record FacebookRecoveryAccount(string Id, string Name)
{
    public string ButtonLabel => $"在 Facebook 查看 {Name}";
}
