/*
 * The process entry point. Launched with exactly the worker switch, the process is a conversion
 * worker: it serves the job channel over standard input and output and exits with the host's
 * result, before any WPF type is loaded. Otherwise it creates the application, loads its XAML and
 * runs it.
 */
using System;
using System.Runtime.CompilerServices;
using SelsaRel.Workers;

namespace SelsaRel.App;

/// <summary>Chooses between the worker process and the desktop application.</summary>
public static class Program
{
	[STAThread]
	public static int Main(string[] args)
	{
		// The worker path stays in its own method, so no WPF type is touched when it is taken.
		if (args is [WorkerLaunch.WorkerSwitch]) return RunWorker();
		return RunApp();
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private static int RunWorker()
	{
		using var input = Console.OpenStandardInput();
		using var output = Console.OpenStandardOutput();
		return WorkerHost.Run(input, output);
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private static int RunApp()
	{
		var app = new App();
		app.InitializeComponent();
		return app.Run();
	}
}
