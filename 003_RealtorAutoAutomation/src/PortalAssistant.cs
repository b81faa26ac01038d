/*
 * Declares Rakuya inventory states and a disposable reader for inventory and editor snapshots,
 * with inventory reads tied to an expected account email.
 */
using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace RealtorAuto.Automation;

public enum PortalRakuyaInventoryState { Public, Stock, Closed }

public interface IPortalRakuyaOriginalReader : IAsyncDisposable
{
    Task<PortalRakuyaInventorySnapshot> ReadInventoryAsync(string expectedEmail, Action<string> progress, CancellationToken ct);
    Task<PortalRakuyaEditorSnapshot> ReadEditorAsync(string id, CancellationToken ct);
}
