using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Shared.StartupServices;

public enum StartupServiceStartResult
{
    Started
}

public interface IStartupService
{
    Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken);

    Task StopAsync(CancellationToken cancellationToken);
}

/// <summary>
/// Starts the startup services in registration order and stops the started ones in reverse.
/// </summary>
public class StartupServiceController
{
    private readonly IEnumerable<IStartupService> _services;
    private readonly Stack<IStartupService> _started = new();

    public StartupServiceController(IEnumerable<IStartupService> services)
    {
        _services = services;
    }

    public async Task StartAllServicesAsync(CancellationToken cancellationToken)
    {
        // Runs in order. A throwing service ends the loop and is not recorded, while earlier ones
        // stay recorded so StopAllServicesAsync still stops them.
        foreach (var service in _services)
        {
            var result = await service.StartAsync(cancellationToken).ConfigureAwait(false);
            _started.Push(service);
            ApplicationLog.WriteInfo("Startup service {0}: {1}", service.GetType().Name, result);
        }
    }

    /// <summary>
    /// The timeout applies per service: three services at 5 s can take 15 s. A timeout throws and
    /// leaves the rest unstopped.
    /// </summary>
    public async Task StopAllServicesAsync(TimeSpan timeout, CancellationToken cancellationToken)
    {
        while (_started.TryPop(out var service))
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            cts.CancelAfter(timeout);
            // WaitAsync ends the wait at the timeout even if the service ignores the token.
            await service.StopAsync(cts.Token).WaitAsync(cts.Token).ConfigureAwait(false);
        }
    }
}
