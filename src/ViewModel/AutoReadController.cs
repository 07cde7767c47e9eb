using System.Windows.Input;

namespace Freda_Maui.ViewModel;

/// <summary>
/// The reader's automatic reading (scrolling, speed reading) as the ribbon sees it; the controllers
/// themselves are a later issue. Closing the autoread ribbon stops it through StopCommand.
/// </summary>
public class AutoReadController : Freda_Maui.Common.BindableBase
{
	public ICommand StopCommand { get; set; }
}
