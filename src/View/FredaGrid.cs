namespace Freda_Maui.View;

/// <summary>
/// A grid that carries the item its actions are for.
/// </summary>
public class FredaGrid : Grid
{
	public object? ActionParameter { get; set; }
}
