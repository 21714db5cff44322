/*
 * Hosts the program as a Windows service, or as a console process with --console. In both cases it
 * runs the request server and the licence worker on a shared cancellation token. Stopping or
 * shutting down cancels that token and then calls Server.UnmountAll.
 */
using System.Threading;
using System.Threading.Tasks;

namespace CrossDisk;

/// The Windows service: runs the request server and the licence watcher.
public sealed class Service : System.ServiceProcess.ServiceBase
{
    public const string Name = "CrossDiskService";
    private readonly CancellationTokenSource _stop = new();

    public Service()
    {
        ServiceName = Name;
        CanStop = true;
        CanShutdown = true;
    }

    protected override void OnStart(string[] args)
    {
        // Both workers are started without awaiting, so OnStart returns at once.
        _ = Task.Run(() => Server.Run(_stop.Token));
        _ = Task.Run(() => Licence.Run(_stop.Token));
    }

    protected override void OnStop()
    {
        _stop.Cancel();
        Server.UnmountAll();
    }

    protected override void OnShutdown() => OnStop();

    public static void Main(string[] args)
    {
        if (args.Length > 0 && args[0] == "--console")
        {
            // local testing without installing the service
            using var stop = new CancellationTokenSource();
            // Ctrl+C cancels the token instead of ending the process, so the unmount below still
            // runs.
            System.Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
            _ = Task.Run(() => Licence.Run(stop.Token));
            // Blocks until the server task completes.
            Server.Run(stop.Token).Wait();
            Server.UnmountAll();
            return;
        }
        System.ServiceProcess.ServiceBase.Run(new Service());
    }
}
