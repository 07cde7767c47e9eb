/*
 * Base for UI-bound commands. Subclasses supply Execute and CanExecute, and ParseArgument turns
 * the varied command parameters into a command string plus an optional placement object.
 * TriggerCanExecuteChanged raises CanExecuteChanged through an overridable hook.
 */
using Freda_Maui.Model;
using System.Windows.Input;

namespace Freda_Maui.ViewModel {
	public abstract class FredaCommand : ICommand {
		public enum CommandSource { UserAction, Sync }
		public CommandSource commandSource = CommandSource.UserAction;
		public event EventHandler? CanExecuteChanged;
		public virtual void TriggerCanExecuteChanged() {
			OnCanExecuteChanged(new EventArgs());
		}
		protected virtual void OnCanExecuteChanged(EventArgs e) {
			CanExecuteChanged?.Invoke(this, e);
		}
		public abstract void Execute(object? arg);
		public abstract bool CanExecute(object? arg);
		/// <summary>
		/// Checks the argument types in order. A Button gives its CommandParameter (null if that is
		/// not a string) and the button itself as placement. A bare Point gives an empty string,
		/// and a string gives no placement. Both tuple types split into their two items.
		/// Tuple&lt;string, Point&gt; needs its own branch because it does not match
		/// Tuple&lt;string, object&gt;. Anything else, including null, gives an empty string and
		/// null.
		/// </summary>
		public void ParseArgument(object? arg, out string commandString, out object? placement) {
			if (arg is Microsoft.Maui.Controls.Button) {
				commandString = (arg as Microsoft.Maui.Controls.Button).CommandParameter as string;
				placement = arg;
			} else if (arg is Microsoft.Maui.Graphics.Point) {
				commandString = "";
				placement = arg;
			} else if (arg is string) {
				commandString = (arg as string);
				placement = null;
			} else if (arg is Tuple<string, Microsoft.Maui.Graphics.Point>) {
				commandString = (arg as Tuple<string, Microsoft.Maui.Graphics.Point>).Item1;
				placement = (arg as Tuple<string, Microsoft.Maui.Graphics.Point>).Item2;
			} else if (arg is Tuple<string, object>) {
				commandString = (arg as Tuple<string, object>).Item1;
				placement = (arg as Tuple<string, object>).Item2;
			} else {
				commandString = "";
				placement = null;
			}
		}
	}
}
