namespace Freda_Maui.Model {
	// legacy but still so useful
	public struct FindParameters {
		/// <summary>
		/// Text that a find operation looks for.
		/// </summary>
		public string searchFor;
	}
}
