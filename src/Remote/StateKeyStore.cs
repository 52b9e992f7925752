using TorreNex.Host.Catalog;

namespace TorreNex.Host.Remote;

/// <summary>
/// Keeps the paired devices under one app_state key of the catalog store. A null save clears the
/// key, so an empty list leaves nothing behind.
/// </summary>
public sealed class StateKeyStore(CatalogStore store, string key) : IRemoteDeviceStore
{
    public string? Load() => store.GetState(key);

    public void Save(string? json) => store.SetState(key, json);
}
