/*
 * Three feedback states; Inactive is zero and so the default value.
 */
namespace Freda_Maui {
	public enum FeedbackState {
		Inactive,
		FirstReview,
		SecondReview
	}
}
