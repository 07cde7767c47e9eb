/*
 * An ICommand that passes Execute and CanExecute to optional delegates given at construction: with
 * no action Execute does nothing, and with no predicate CanExecute is always true.
 * CanExecuteChanged is raised only by TriggerCanExecuteChanged, so callers must call it when the
 * state the predicate reads changes.
 */
using System;

namespace Freda_Maui.View
{
    public class FredaUiCommand : System.Windows.Input.ICommand
    {
        private Action<object> commandAction;
        private Predicate<object> canExecutePredicate;
        public FredaUiCommand(Action<object> _commandAction = null, Predicate<object> _canExecutePredicate = null) {
            this.commandAction = _commandAction;
            this.canExecutePredicate = _canExecutePredicate;
        }

        public event EventHandler CanExecuteChanged;
        public void TriggerCanExecuteChanged() {
            this.OnCanExecuteChanged(new EventArgs());
        }

        public void Execute(object arg) {
            if (this.commandAction != null) {
                this.commandAction(arg);
            }
        }

        public bool CanExecute(object arg) {
            return ((this.canExecutePredicate == null) || this.canExecutePredicate(arg));
        }

        private void OnCanExecuteChanged(EventArgs e) {
            if (CanExecuteChanged != null) {
                CanExecuteChanged(this, e);
            }
        }

    }
}
