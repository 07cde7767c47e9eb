// Stand-in for CommunityToolkit.Maui and CommunityToolkit.Maui.Markup (no registry here serves them):
// only the Markup extension methods the app calls, MediaElement, and the namespaces it only imports.
using Microsoft.Maui.Controls;

namespace CommunityToolkit.Maui.Markup
{
	public static class ElementExtensions
	{
		public static T Assign<T>(this T bindable, out T variable) where T : BindableObject
		{
			variable = bindable;
			return bindable;
		}

		public static T Invoke<T>(this T bindable, Action<T> action) where T : BindableObject
		{
			action?.Invoke(bindable);
			return bindable;
		}

		public static T Row<T>(this T bindable, int row) where T : BindableObject
		{
			Grid.SetRow(bindable, row);
			return bindable;
		}

		public static T Column<T>(this T bindable, int column) where T : BindableObject
		{
			Grid.SetColumn(bindable, column);
			return bindable;
		}

		public static T Column<T>(this T bindable, int column, int columnSpan) where T : BindableObject
		{
			Grid.SetColumn(bindable, column);
			Grid.SetColumnSpan(bindable, columnSpan);
			return bindable;
		}

		public static T Margin<T>(this T view, double horizontal, double vertical) where T : Microsoft.Maui.Controls.View
		{
			view.Margin = new Thickness(horizontal, vertical);
			return view;
		}

		public static T Bind<T>(this T bindable, BindableProperty targetProperty, string path, BindingMode mode) where T : BindableObject
		{
			bindable.SetBinding(targetProperty, new Binding(path, mode));
			return bindable;
		}
	}
}

namespace CommunityToolkit.Maui.Views
{
	/// <summary>
	/// Media player view: logs the state a real player would be in; there is no sound device here. As an
	/// element without a handler does nothing on a phone, it plays, pauses and stops only while it is on a shown page.
	/// </summary>
	public class MediaElement : Microsoft.Maui.Controls.View
	{
		public MediaSource? Source { get; set; }
		public void Play() => SetState("Playing");
		public void Pause() => SetState("Paused");
		public void Stop() => SetState("Stopped");

		void SetState(string state)
		{
			if (Window == null) return;
			Freda_Maui.Stubs.Host.DeviceHost.Log($"[MediaElement] {state} {Source?.Path}");
		}
	}

	/// <summary>What a media element plays: a file.</summary>
	public class MediaSource
	{
		public string Path { get; private init; } = "";
		public static MediaSource FromFile(string path) => new MediaSource { Path = path };
	}
}

// The namespaces the app only imports (a namespace needs a type to be seen from another assembly).
namespace CommunityToolkit.Maui.Core { internal class NamespaceMarker { } }
namespace CommunityToolkit.Maui.Core.Extensions { internal class NamespaceMarker { } }
namespace CommunityToolkit.Maui.Core.Primitives { internal class NamespaceMarker { } }
namespace CommunityToolkit.Maui.Alerts { internal class NamespaceMarker { } }
namespace CommunityToolkit.Maui.Storage { internal class NamespaceMarker { } }
namespace CommunityToolkit.Maui.Extensions { internal class NamespaceMarker { } }
