// Stand-in for the Android binding types (Android.OS, Android.Provider, Android.App, Android.Content,
// Android.Content.PM, Android.Runtime, Android.Util, Android.Icu.Text): there is no Android here. Instead:
// Build reports fixed plain values of a virtual phone (model "Host", Android 14, API 34); the secure
// Android id is a stable id of this machine (/etc/machine-id, else the host name) and of the data folder, so
// that each data folder is a phone of its own; Activity, Context and
// Application are plain objects that remember what is set on them; ParcelFileDescriptor opens a real file.
// Called members only.
using System.Reflection;

namespace Android.OS
{
    /// <summary>The API level of the stand-in phone (34).</summary>
    public enum BuildVersionCodes
    {
        UpsideDownCake = 34,
    }

    /// <summary>Fixed plain values of the virtual phone this host stands in for.</summary>
    public static class Build
    {
        public static string Model => "Host";

        public static class VERSION
        {
            public static string Release => "14";
            public static BuildVersionCodes SdkInt => BuildVersionCodes.UpsideDownCake;
        }
    }

    /// <summary>Key/value parameters; the code only ever passes null.</summary>
    public class Bundle : Java.Lang.Object
    {
    }

    public enum ParcelFileMode
    {
        ReadOnly = 0x10000000,
    }

    /// <summary>An open file; holds a real <see cref="FileStream"/> on the file.</summary>
    public class ParcelFileDescriptor : Java.Lang.Object
    {
        internal string Path { get; }
        internal FileStream Stream { get; private set; }

        private ParcelFileDescriptor(string path, FileStream stream)
        {
            Path = path;
            Stream = stream;
        }

        /// <summary>Opens the file; a missing file throws <see cref="FileNotFoundException"/> as Android does.</summary>
        public static ParcelFileDescriptor Open(Java.IO.File file, ParcelFileMode mode)
        {
            ArgumentNullException.ThrowIfNull(file);
            if (!System.IO.File.Exists(file.Path))
                throw new FileNotFoundException("No such file: " + file.Path, file.Path);
            var stream = new FileStream(file.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            return new ParcelFileDescriptor(file.Path, stream);
        }

        public void Close()
        {
            Stream?.Dispose();
            Stream = null;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                Close();
            base.Dispose(disposing);
        }
    }
}

namespace Android.Content
{
    /// <summary>Access to content providers; here only a token handed to Settings.Secure.</summary>
    public class ContentResolver : Java.Lang.Object
    {
        internal static readonly ContentResolver Shared = new ContentResolver();
    }

    /// <summary>Base of Activity and Application.</summary>
    public class Context : Java.Lang.Object
    {
        public virtual ContentResolver ContentResolver => ContentResolver.Shared;

        public virtual Android.Content.PM.PackageManager PackageManager => Android.Content.PM.PackageManager.Shared;

        /// <summary>
        /// The package name of the app: that of the activity when one exists (an activity overrides it), else
        /// the entry program's name.
        /// </summary>
        public virtual string PackageName
        {
            get
            {
                Android.App.Activity activity = Android.App.Activity.Current;
                if (activity != null && !ReferenceEquals(activity, this))
                    return activity.PackageName;
                return Assembly.GetEntryAssembly()?.GetName().Name?.ToLowerInvariant() ?? "app";
            }
        }
    }
}

namespace Android.Content.PM
{
    /// <summary>The package manager: no app store installed this app here, so it names no installer.</summary>
    public class PackageManager : Java.Lang.Object
    {
        internal static readonly PackageManager Shared = new PackageManager();

        /// <summary>The store that installed the app: none, unless a test's own call names one.</summary>
        public static string? InstallerPackageName { get; set; }

        public string? GetInstallerPackageName(string packageName) => InstallerPackageName;
    }

    public enum ScreenOrientation
    {
        Unspecified = -1,
        Landscape = 0,
        Portrait = 1,
        User = 2,
    }
}

namespace Android.App
{
    /// <summary>
    /// An activity: owns one <see cref="Android.Views.Window"/> and remembers (and logs) the orientation it asked for.
    /// On this host the device-host program constructs the app's activity.
    /// </summary>
    public class Activity : Android.Content.Context
    {
        internal static Activity Current { get; private set; }

        public Activity()
        {
            Window = new Android.Views.Window();
            Current = this;
        }

        public virtual Android.Views.Window Window { get; }

        private Android.Content.PM.ScreenOrientation requestedOrientation = Android.Content.PM.ScreenOrientation.Unspecified;

        public virtual Android.Content.PM.ScreenOrientation RequestedOrientation
        {
            get => requestedOrientation;
            set
            {
                requestedOrientation = value;
                Freda_Maui.Stubs.Host.DeviceHost.Log($"[Activity] orientation {value}");
            }
        }
    }

    /// <summary>The application object; <see cref="Context"/> is the one application context.</summary>
    public class Application : Android.Content.Context
    {
        private static readonly Application _Context = new Application();

        public static Android.Content.Context Context => _Context;
    }
}

namespace Android.Provider
{
    public static class Settings
    {
        public static class Secure
        {
            public const string AndroidId = "android_id";

            private static readonly Lazy<string> _MachineId = new Lazy<string>(ReadMachineId);

            /// <summary>
            /// <see cref="AndroidId"/> gives a stable id of this machine (contents of /etc/machine-id, else
            /// the host name) and the data folder; any other setting is unknown (null), as on a phone that has no such key.
            /// </summary>
            public static string GetString(Android.Content.ContentResolver resolver, string name)
            {
                if (name == AndroidId)
                    return _MachineId.Value + ":" + Freda_Maui.Stubs.Host.DeviceHost.DataFolder;
                return null;
            }

            private static string ReadMachineId()
            {
                try
                {
                    if (System.IO.File.Exists("/etc/machine-id"))
                    {
                        string id = System.IO.File.ReadAllText("/etc/machine-id").Trim();
                        if (id.Length > 0)
                            return id;
                    }
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
                return Environment.MachineName;
            }
        }
    }
}

namespace Android.Runtime
{
    /// <summary>Marks a parameter or return value that the binding generator turned into an enum.</summary>
    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue | AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class GeneratedEnumAttribute : Attribute
    {
    }
}

// Namespaces only imported by the code (a namespace needs a type to exist in a referenced assembly).
namespace Android.Util
{
    internal static class NamespaceMarker { }
}

namespace Android.Icu.Text
{
    internal static class NamespaceMarker { }
}
