// Stand-in for Topshelf, the Windows service host (not served here). Written from its callers
// (004 Program.cs RunWindowsService, AuthService.cs): only the members they call. The Linux start never
// reaches it; on any system Host.Run() runs the service in the console: start, wait for Ctrl+C / SIGTERM /
// HostControl.Stop(), then stop. Windows-service settings (account, start mode, recovery) are kept, not applied.
using System.Runtime.InteropServices;
using Topshelf.Runtime;

namespace Topshelf
{
    /// <summary>How <see cref="Host.Run"/> ended.</summary>
    public enum TopshelfExitCode
    {
        Ok = 0,
        AbnormalExit = 1,
        StartServiceFailed = 5,
        StopServiceFailed = 6,
    }

    public static class HostFactory
    {
        /// <summary>Builds a host from <paramref name="configure"/>; <see cref="Host.Run"/> runs it.</summary>
        public static Host New(Action<HostConfigurator> configure)
        {
            ArgumentNullException.ThrowIfNull(configure);
            var configurator = new HostConfigurator();
            configure(configurator);
            // This stub always builds a console host and reads no command-line arguments. Topshelf
            // itself parses the process command line (install, uninstall, start and the like) and
            // runs as a real Windows service when the service manager starts it.
            return new ConsoleHost(configurator);
        }
    }

    /// <summary>A configured service host.</summary>
    public interface Host
    {
        /// <summary>Runs the service until it is asked to stop, and tells how that ended.</summary>
        TopshelfExitCode Run();
    }

    /// <summary>Handed to the service's start.</summary>
    public interface HostControl
    {
        /// <summary>Asks the host to stop the service, as Ctrl+C does.</summary>
        void Stop();
    }

    /// <summary>Handed to the before-start hook.</summary>
    public interface HostStartContext
    {
        /// <summary>Gives the start more time than the configured start timeout.</summary>
        void RequestAdditionalTime(TimeSpan timeRemaining);
    }

    public sealed class HostConfigurator
    {
        internal string ServiceName { get; private set; } = string.Empty;
        internal string DisplayName { get; private set; } = string.Empty;
        internal string Description { get; private set; } = string.Empty;
        internal TimeSpan StartTimeout { get; private set; } = TimeSpan.FromSeconds(30);
        internal TimeSpan StopTimeout { get; private set; } = TimeSpan.FromSeconds(30);
        internal bool RunsAsLocalSystem { get; private set; }
        internal bool StartsAutomaticallyDelayed { get; private set; }
        internal ServiceRecoveryConfigurator Recovery { get; } = new();
        internal IServiceRunner? Runner { get; private set; }

        /// <summary>Windows service account: kept only (a console run keeps the current user).</summary>
        public void RunAsLocalSystem() => RunsAsLocalSystem = true;

        /// <summary>Windows service start mode: kept only.</summary>
        public void StartAutomaticallyDelayed() => StartsAutomaticallyDelayed = true;

        public void SetStartTimeout(TimeSpan startTimeOut) => StartTimeout = startTimeOut;

        public void SetStopTimeout(TimeSpan stopTimeOut) => StopTimeout = stopTimeOut;

        public void SetDescription(string description) => Description = description;

        public void SetDisplayName(string name) => DisplayName = name;

        public void SetServiceName(string name) => ServiceName = name;

        /// <summary>Service recovery by the Windows service manager: kept only.</summary>
        public void EnableServiceRecovery(Action<ServiceRecoveryConfigurator> configureServiceRecovery) =>
            configureServiceRecovery(Recovery);

        public void Service<T>(Action<ServiceConfigurator<T>> configureService) where T : class
        {
            var configurator = new ServiceConfigurator<T>();
            configureService(configurator);
            Runner = configurator;
        }
    }

    public sealed class ServiceRecoveryConfigurator
    {
        internal List<TimeSpan> RestartDelays { get; } = new();

        public void RestartService(TimeSpan delay) => RestartDelays.Add(delay);
    }

    public sealed class ServiceConfigurator<T> : IServiceRunner where T : class
    {
        private Func<HostSettings, T>? _factory;
        private Func<T, HostControl, bool>? _start;
        private Action<T>? _stop;
        private readonly List<Action<HostStartContext>> _beforeStarting = new();
        private T? _service;

        public void ConstructUsing(Func<HostSettings, T> serviceFactory) => _factory = serviceFactory;

        public void WhenStarted(Func<T, HostControl, bool> start) => _start = start;

        public void WhenStopped(Action<T> stop) => _stop = stop;

        public void BeforeStartingService(Action<HostStartContext> callback) => _beforeStarting.Add(callback);

        void IServiceRunner.BeforeStart(HostStartContext context)
        {
            foreach (var callback in _beforeStarting)
                callback(context);
        }

        bool IServiceRunner.Start(HostSettings settings, HostControl control)
        {
            if (_factory == null)
                throw new InvalidOperationException("ConstructUsing was not called.");
            _service = _factory(settings);
            return _start == null || _start(_service, control);
        }

        void IServiceRunner.Stop()
        {
            if (_service != null)
                _stop?.Invoke(_service);
        }
    }

    internal interface IServiceRunner
    {
        void BeforeStart(HostStartContext context);
        bool Start(HostSettings settings, HostControl control);
        void Stop();
    }

    internal sealed class ConsoleHost : Host, HostControl, HostStartContext, HostSettings
    {
        private readonly HostConfigurator _configuration;
        private readonly ManualResetEventSlim _stopRequested = new();
        private TimeSpan _additionalStartTime = TimeSpan.Zero;

        public ConsoleHost(HostConfigurator configuration) => _configuration = configuration;

        public void RequestAdditionalTime(TimeSpan timeRemaining) => _additionalStartTime += timeRemaining;

        public void Stop() => _stopRequested.Set();

        public TopshelfExitCode Run()
        {
            var runner = _configuration.Runner;
            if (runner == null)
                return TopshelfExitCode.AbnormalExit;

            var name = string.IsNullOrEmpty(_configuration.DisplayName)
                ? _configuration.ServiceName
                : _configuration.DisplayName;

            var signals = new[] { PosixSignal.SIGINT, PosixSignal.SIGTERM, PosixSignal.SIGQUIT }
                .Select(signal => PosixSignalRegistration.Create(signal, context =>
                {
                    context.Cancel = true; // stop the service first, then let Run return
                    _stopRequested.Set();
                }))
                .ToList();
            try
            {
                runner.BeforeStart(this);
                var start = Task.Run(() => runner.Start(this, this));
                if (!start.Wait(_configuration.StartTimeout + _additionalStartTime) || !start.Result)
                {
                    Console.Error.WriteLine($"{name}: the service did not start.");
                    return TopshelfExitCode.StartServiceFailed;
                }

                Console.WriteLine($"{name}: started; press Ctrl+C to stop.");
                _stopRequested.Wait();

                var stop = Task.Run(runner.Stop);
                if (!stop.Wait(_configuration.StopTimeout))
                {
                    Console.Error.WriteLine($"{name}: the service did not stop in time.");
                    return TopshelfExitCode.StopServiceFailed;
                }

                Console.WriteLine($"{name}: stopped.");
                return TopshelfExitCode.Ok;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine($"{name}: {e}");
                return TopshelfExitCode.AbnormalExit;
            }
            finally
            {
                foreach (var registration in signals)
                    registration.Dispose();
            }
        }
    }
}

namespace Topshelf.Runtime
{
    /// <summary>Handed to the service's constructor; the callers use none of its members.</summary>
    public interface HostSettings
    {
    }
}
