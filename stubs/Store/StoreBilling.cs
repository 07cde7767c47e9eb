// Stand-in for the app store's billing service (a phone's store app): it answers unpaid. No purchase is
// ever found, and a purchase flow ends without one, as when the user backs out of the store's dialog; only a
// test's own call sets another answer. Called members only.
using Freda_Maui.Stubs.Host;

namespace Freda_Maui.Stubs.Store;

/// <summary>What the store reports for a product: no purchase, a purchase whose payment is pending, or a paid one.</summary>
public enum StorePurchaseState { None, Pending, Purchased }

public static class StoreBilling
{
    /// <summary>What the store reports: no purchase, unless a test's own call sets another answer.</summary>
    public static StorePurchaseState Answer { get; set; } = StorePurchaseState.None;

    /// <summary>The purchase of the product this user holds.</summary>
    public static Task<StorePurchaseState> QueryPurchaseAsync(string productId)
    {
        DeviceHost.Log($"[Store] purchase of {productId} queried: {Answer}");
        return Task.FromResult(Answer);
    }

    /// <summary>Runs the store's purchase dialog for the product and reports how it ended.</summary>
    public static Task<StorePurchaseState> PurchaseAsync(string productId)
    {
        DeviceHost.Log($"[Store] purchase of {productId} ended: {Answer}");
        return Task.FromResult(Answer);
    }
}
