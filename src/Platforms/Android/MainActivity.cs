namespace Freda_Maui
{
    /// <summary>
    /// The app's Android entry activity. The services reach the running activity through
    /// <see cref="Instance"/> (window flags, orientation, package name, text-to-speech context).
    /// </summary>
    public class MainActivity : Android.App.Activity
    {
        /// <summary>The activity most recently created; null until one is.</summary>
        public static MainActivity Instance { get; private set; } = null!;

        public MainActivity()
        {
            Instance = this;
        }

        /// <summary>The application's package name.</summary>
        public override string PackageName => "freda_maui";
    }
}
