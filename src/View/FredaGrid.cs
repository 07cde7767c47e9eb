namespace Freda_Maui.View;

public class FredaKeyDownEventArgs : EventArgs
{
	public int keyCode;
	public bool shiftIsPressed, ctrlIsPressed;
}

public class FredaMouseWheelEventArgs : EventArgs
{
	public double delta;
}

/// <summary>Where a tap, hold or pointer event happened, in layout units of the grid.</summary>
public class FredaPointEventArgs : EventArgs
{
	public Point position;
}

/// <summary>
/// A grid that carries the item its actions are for, and raises taps (primary action), holds and
/// secondary clicks (secondary action), pointer presses, pans, keys and mouse wheel moves. MAUI gives it taps,
/// pointer presses and pans; keys and the wheel come from the platform, which calls RaiseKeyDown and RaiseMouseWheel.
/// </summary>
public class FredaGrid : Grid
{
	public object? ActionParameter { get; set; }

	public bool KeyDownEventsAreHandled { get; set; }

	public event EventHandler<FredaPointEventArgs>? PointerDown, PointerUp, PrimaryAction, SecondaryAction;
	public event EventHandler<FredaPanningEventArgs>? PanStarted, Panning, PanCompleted, PanCancelled;
	public event EventHandler<FredaKeyDownEventArgs>? KeyDown;
	public event EventHandler<FredaMouseWheelEventArgs>? MouseWheelMoved;

	public FredaGrid()
	{
		var tap = new TapGestureRecognizer();
		tap.Tapped += (o, e) => RaiseTap(e.GetPosition(this) ?? new Point(Width / 2, Height / 2));
		var secondary = new TapGestureRecognizer { Buttons = ButtonsMask.Secondary };
		secondary.Tapped += (o, e) => RaiseSecondaryAction(e.GetPosition(this) ?? new Point(Width / 2, Height / 2));
		var pointer = new PointerGestureRecognizer();
		pointer.PointerPressed += (o, e) => PointerDown?.Invoke(this, new FredaPointEventArgs { position = e.GetPosition(this) ?? new Point(Width / 2, Height / 2) });
		var pan = new PanGestureRecognizer();
		double totalX = 0, totalY = 0;
		pan.PanUpdated += (o, e) =>
		{
			// Completed comes with no totals: the pan ended where its last update left it.
			if (e.StatusType != GestureStatus.Completed) (totalX, totalY) = (e.TotalX, e.TotalY);
			var args = new FredaPanningEventArgs(totalX, totalY);
			(e.StatusType switch { GestureStatus.Started => PanStarted, GestureStatus.Running => Panning, GestureStatus.Completed => PanCompleted, _ => PanCancelled })?.Invoke(this, args);
		};
		GestureRecognizers.Add(tap);
		GestureRecognizers.Add(secondary);
		GestureRecognizers.Add(pointer);
		GestureRecognizers.Add(pan);
	}

	/// <summary>A tap at the point: pointer down, pointer up, then the primary action.</summary>
	public void RaiseTap(Point p)
	{
		PointerDown?.Invoke(this, new FredaPointEventArgs { position = p });
		PointerUp?.Invoke(this, new FredaPointEventArgs { position = p });
		PrimaryAction?.Invoke(this, new FredaPointEventArgs { position = p });
	}

	/// <summary>A hold or secondary click at the point.</summary>
	public void RaiseSecondaryAction(Point p) => SecondaryAction?.Invoke(this, new FredaPointEventArgs { position = p });

	/// <summary>
	/// A key pressed on the platform's keyboard (key codes as Windows virtual keys: 32 space, 27 escape,
	/// 37-40 arrows); a modifier counts as pressed when the platform says so or the keyboard service does.
	/// </summary>
	public void RaiseKeyDown(int keyCode, bool shift = false, bool ctrl = false)
	{
		KeyDown?.Invoke(this, new FredaKeyDownEventArgs { keyCode = keyCode, shiftIsPressed = shift || Services.Keyboard.ShiftIsPressed(), ctrlIsPressed = ctrl || Services.Keyboard.ControlIsPressed() });
	}

	/// <summary>The mouse wheel moved; a positive delta is a move up.</summary>
	public void RaiseMouseWheel(double delta) => MouseWheelMoved?.Invoke(this, new FredaMouseWheelEventArgs { delta = delta });
}
