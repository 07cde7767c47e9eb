using SkiaSharp;
using System.ComponentModel;

namespace Freda_Maui.Model
{
	//
	// Delegates needed to pass progress updates back to the import page
	//

	public delegate void DBImportProgressDelegate(string statusUpdate);

	/// <summary>
	/// Carries true when the import succeeded, false when it failed.
	/// </summary>
	public delegate void DBImportResultDelegate(bool trueIfSucceeded);

	public delegate void DoWorkEventHandler(object sender, DoWorkEventArgs e);

}
