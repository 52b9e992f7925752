using TorreNex.Host.Account;

namespace TorreNex.Host.Dev;

/// <summary>
/// The development stand-in for the Pro entitlements: grants every feature.
/// </summary>
public sealed class DevProEntitlements : IEntitlements
{
    /// <summary>
    /// Every feature check passes, including the guest app.
    /// </summary>
    public bool Has(ProFeature feature) => true;
}
