// The example host: does the phone's part and no more. Installs the device host stand-in, starts the app
// at a phone size, then executes each line typed on standard input, "CommandName [argument]", as a tap on a
// button bound to that command would. Ends at end of input.
using System.Windows.Input;
using Freda_Maui;
using Freda_Maui.Stubs.Host;
using Freda_Maui.ViewModel;
using Microsoft.Maui.Controls;

string dataFolder = Path.Combine(Path.GetTempPath(), "freda-host");
for (int i = 0; i < args.Length - 1; i++)
{
	if (args[i] == "--data") dataFolder = Path.GetFullPath(args[i + 1]);
}

var app = StartApp(dataFolder);

string? line;
while ((line = Console.ReadLine()) != null)
{
	line = line.Trim();
	if (line.Length == 0) continue;
	string name = line.Split(' ', 2)[0];
	string? argument = line.Length > name.Length ? line.Substring(name.Length + 1).Trim() : null;
	Console.WriteLine("> " + line);
	DeviceHost.Dispatcher.Invoke(() => Execute(name, argument));
	DeviceHost.Dispatcher.Drain();
	Thread.Sleep(200);
	DeviceHost.Dispatcher.Drain();
}
// Background work (such as the throttled save of the library) is given time to finish.
Thread.Sleep(1000);
DeviceHost.Dispatcher.Drain();
Console.WriteLine("host: end of input");
return 0;

static Application StartApp(string dataFolder)
{
	Directory.CreateDirectory(dataFolder);
	DeviceHost.Install(dataFolder);
	new MainActivity();
	var app = DeviceHost.StartApp(MauiProgram.CreateMauiApp);
	var until = DateTime.UtcNow.AddSeconds(60);
	while (!(MainViewModel.Instance?.isInitialised ?? false) && DateTime.UtcNow < until)
	{
		Thread.Sleep(20);
	}
	DeviceHost.Dispatcher.Drain();
	return app;
}

// A command of that name on MainViewModel.Instance, else on its CurrentBook.
static void Execute(string name, string? argument)
{
	var vm = MainViewModel.Instance;
	foreach (object? target in new object?[] { vm, vm?.GetType().GetProperty("CurrentBook")?.GetValue(vm) })
	{
		if (target?.GetType().GetProperty(name)?.GetValue(target) is ICommand command)
		{
			if (command.CanExecute(argument))
			{
				command.Execute(argument);
			}
			else
			{
				Console.WriteLine($"host: {name} can't execute now");
			}
			return;
		}
	}
	Console.WriteLine($"host: unknown command {name}");
}
