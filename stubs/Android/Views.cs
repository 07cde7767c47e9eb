// Stand-in for the Android binding types Android.Views and Android.Widget: there is no Android window or
// view here. Instead: a Window remembers its flags (Attributes.Flags), which system bars its insets
// controller hid or showed (DecorView.RootWindowInsets.IsVisible, logged), and the decor view's system UI flags.
// Nothing is drawn: colours set on views are dropped. Called members only.
namespace Android.Views
{
    [Flags]
    public enum WindowManagerFlags
    {
        KeepScreenOn = 0x00000080,
        LayoutInScreen = 0x00000100,
        Fullscreen = 0x00000400,
        ForceNotFullscreen = 0x00000800,
    }

    [Flags]
    public enum SystemUiFlags
    {
        Visible = 0,
        LowProfile = 0x00000001,
        HideNavigation = 0x00000002,
        Fullscreen = 0x00000004,
        LayoutStable = 0x00000100,
        LayoutHideNavigation = 0x00000200,
        LayoutFullscreen = 0x00000400,
        Immersive = 0x00000800,
        ImmersiveSticky = 0x00001000,
    }

    /// <summary>The window's layout parameters; <see cref="Flags"/> holds what AddFlags/ClearFlags set.</summary>
    public class WindowManagerLayoutParams : Java.Lang.Object
    {
        public WindowManagerFlags Flags { get; set; }

        /// <summary>The window's screen brightness, 0 to 1, or -1 for the system's (here remembered and logged).</summary>
        public float ScreenBrightness { get; set; } = -1;
    }

    /// <summary>Insets of a window; here only which inset types (system bars) are visible.</summary>
    public sealed class WindowInsets : Java.Lang.Object
    {
        internal int VisibleTypes { get; set; } = Type.SystemBars();

        public bool IsVisible(int typeMask) => (VisibleTypes & typeMask) == typeMask;

        public static class Type
        {
            public static int StatusBars() => 1;
            public static int NavigationBars() => 2;
            public static int CaptionBar() => 4;
            public static int SystemBars() => StatusBars() | NavigationBars() | CaptionBar();
        }
    }

    public interface IWindowInsetsController
    {
        void Hide(int types);
        void Show(int types);
    }

    internal sealed class WindowInsetsController : IWindowInsetsController
    {
        private readonly WindowInsets insets;

        internal WindowInsetsController(WindowInsets insets) => this.insets = insets;

        public void Hide(int types)
        {
            insets.VisibleTypes &= ~types;
            Freda_Maui.Stubs.Host.DeviceHost.Log($"[Window] system bars hidden ({types})");
        }

        public void Show(int types)
        {
            insets.VisibleTypes |= types;
            Freda_Maui.Stubs.Host.DeviceHost.Log($"[Window] system bars shown ({types})");
        }
    }

    /// <summary>The activity's window: flags, insets controller and decor view, all remembered.</summary>
    public class Window : Java.Lang.Object
    {
        private readonly ViewGroup decorView = new ViewGroup();
        private WindowManagerLayoutParams attributes = new WindowManagerLayoutParams();
        private readonly IWindowInsetsController insetsController;

        public Window()
        {
            insetsController = new WindowInsetsController(decorView.RootWindowInsets);
        }

        public WindowManagerLayoutParams Attributes
        {
            get => attributes;
            set { attributes = value; Freda_Maui.Stubs.Host.DeviceHost.Log($"[Window] screen brightness {value.ScreenBrightness}"); }
        }

        public View DecorView => decorView;

        public IWindowInsetsController InsetsController => insetsController;

        public void AddFlags(WindowManagerFlags flags) => attributes.Flags |= flags;

        public void ClearFlags(WindowManagerFlags flags) => attributes.Flags &= ~flags;
    }

    public class View : Java.Lang.Object
    {
        private readonly WindowInsets rootWindowInsets = new WindowInsets();

        /// <summary>The (deprecated) system UI visibility flags of the view.</summary>
        public SystemUiFlags SystemUiFlags { get; set; }

        public WindowInsets RootWindowInsets => rootWindowInsets;

        public void SetBackgroundColor(Android.Graphics.Color color) { }
    }

    public class ViewGroup : View
    {
        private readonly List<View> children = new List<View>();

        public int ChildCount => children.Count;

        public View GetChildAt(int index) => index >= 0 && index < children.Count ? children[index] : null;
    }
}

namespace Android.Widget
{
    public class TextView : Android.Views.View
    {
        public void SetTextColor(Android.Graphics.Color color) { }
    }
}
