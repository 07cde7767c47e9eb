/*
 * Carries a download's state and progress to listeners. Only the state is required: the counts
 * default to -1, the percentage to 0, and the path to empty.
 */
using Freda_Maui.Model;

namespace Freda_Maui.ViewModel {
	public class FredaDownloadEventArgs : EventArgs {
		public DownloadTask.State state;
		public double percentDone = 0;
		public string pathToDownloadedFile = "";
		public int soFar = -1;
		public int size = -1;
		public FredaDownloadEventArgs(DownloadTask.State _state, 
				string _pathToDownloadedFile = "", int _soFar = -1, int _size = -1, 
				double _percentDone = 0) {
			this.state = _state;
			this.pathToDownloadedFile = _pathToDownloadedFile;
			this.soFar = _soFar;
			this.size = _size;
			this.percentDone = _percentDone;
		}
	}
}  // end namespace
