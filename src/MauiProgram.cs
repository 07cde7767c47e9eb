/*
 * Builds the MAUI app around App and registers two bundled font files under the alias names they
 * are looked up by.
 */
namespace Freda_Maui;

public static class MauiProgram
{
	public static MauiApp CreateMauiApp()
	{
		var builder = MauiApp.CreateBuilder();
		builder
			.UseMauiApp<App>()
			.ConfigureFonts(fonts =>
			{
				fonts.AddFont("FluentSystemIcons-Regular.ttf", "FluentSystemIcons-Regular");
				fonts.AddFont("FiraMono-Regular.ttf", "FiraMonoRegular");
			});
		return builder.Build();
	}
}
