/*
 * Command that forwards parsed command text to the current book reader page.
 */
using Freda_Maui.Model;
using Freda_Maui.View.Pages;

namespace Freda_Maui.ViewModel {
	public class ReaderCommand : FredaCommand {
		BookViewModel bvm;
		public ReaderCommand(BookViewModel bvm) {
            this.bvm = bvm;
            this.CanExecuteChanged += (sender, e) => { };
		}
		public override bool CanExecute(object? arg) {
			return true;
		}
		/// <summary>
		/// Empty command text is ignored. Otherwise the text and placement are dispatched to the UI
		/// thread, and the null check on BookReaderPage.Static runs there, so no page means nothing
		/// happens.
		/// </summary>
		public override void Execute(object arg) {
			string commandText;
			object? popupAt;
			this.ParseArgument(arg, out commandText, out popupAt);
			if (!String.IsNullOrEmpty(commandText)) {
				DispatcherHelper.CheckBeginInvokeOnUI(() => {
					if (BookReaderPage.Static != null) {
						BookReaderPage.Static.ObeyCommandText(commandText, popupAt);
					}
				});
			}
		}
	}
}
