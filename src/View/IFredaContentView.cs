namespace Freda_Maui.View;

/// <summary>
/// A content view that pages and the start page's panorama host; FredaView raises its loaded and
/// unloaded events.
/// </summary>
public interface IFredaContentView
{
}
