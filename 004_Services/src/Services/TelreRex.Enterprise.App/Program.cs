/*
 * Entry point that chooses the hosting mode by operating system. On Linux it runs the auth service
 * directly. On other systems it hands AuthService to Topshelf as a Windows service that runs as
 * LocalSystem, starts delayed-automatic and is restarted immediately after a failure.
 */
using System;
using System.Runtime.InteropServices;
using Topshelf;

namespace TelreRex.Enterprise.App
{
	public class Program
	{
		const string ServerServiceName = "DominationManagementServer";
		const string ServerServiceDisplayName = "Domination Management Server";
		const string ServerServiceDescription = "Domination Management Server service";

		public static void Main()
		{
			RunService();
		}

		static void RunService()
		{
			if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
				RunLinuxService();
			else
				RunWindowsService();
		}

		static void RunLinuxService()
		{
			AuthService.CreateAndRun();
		}

		static void RunWindowsService()
		{
			var serviceHost = HostFactory.New(host =>
			{
				host.RunAsLocalSystem();
				host.SetStartTimeout(TimeSpan.FromSeconds(20));
				host.SetStopTimeout(TimeSpan.FromSeconds(10));

				host.StartAutomaticallyDelayed();

				host.SetDescription(ServerServiceDescription);
				host.SetDisplayName(ServerServiceDisplayName);
				host.SetServiceName(ServerServiceName);

				host.EnableServiceRecovery(recovery => { recovery.RestartService(TimeSpan.Zero); });

				host.Service<AuthService>(starter =>
				{
					starter.ConstructUsing(settings => new AuthService(settings));
					starter.WhenStarted((tc, hostControl) => tc.Start(hostControl));
					// Asks the service control manager for 120 extra seconds before Start runs, on
					// top of the 20-second start timeout set above.
					starter.BeforeStartingService(a => a.RequestAdditionalTime(TimeSpan.FromSeconds(120)));
					starter.WhenStopped(tc => tc.Stop());
				});
			});

			// Run blocks until the host stops, then returns a Topshelf exit code, which is printed
			// by name.
			Console.WriteLine(serviceHost.Run().ToString());
		}
	}
}
