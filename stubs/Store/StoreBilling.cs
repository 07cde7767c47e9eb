// Stand-in for the app store's billing service (a phone's store app): it answers unpaid. No purchase is
// ever found, and a purchase flow ends without one, as when the user backs out of the store's dialog.
// Called members only.
using Freda_Maui.Stubs.Host;

namespace Freda_Maui.Stubs.Store;

/// <summary>What the store reports for a product: no purchase, a purchase whose payment is pending, or a paid one.</summary>
public enum StorePurchaseState { None, Pending, Purchased }

public static class StoreBilling
{
    /// <summary>The purchase of the product this user holds: none here.</summary>
    public static Task<StorePurchaseState> QueryPurchaseAsync(string productId)
    {
        DeviceHost.Log($"[Store] purchase of {productId} queried: none");
        return Task.FromResult(StorePurchaseState.None);
    }

    /// <summary>Runs the store's purchase dialog for the product: it ends unpaid here.</summary>
    public static Task<StorePurchaseState> PurchaseAsync(string productId)
    {
        DeviceHost.Log($"[Store] purchase of {productId} started: it ends unpaid");
        return Task.FromResult(StorePurchaseState.None);
    }
}
