using System.Net;
using System.Net.Sockets;
using System.Reflection;
using ActionClipper.Stubs;
using Microsoft.Win32;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ActionClipper.Tests;

/// <summary>
/// Gives each test a data folder of its own and a fresh trial (the licence's registry copy is
/// removed). The README's test command sets HOME for the test host, so under Mono that registry
/// is the test run's own too.
/// </summary>
public abstract class TestData : IDisposable
{
    protected readonly string Root = Path.Combine(Path.GetTempPath(), "ac-tests-" + Guid.NewGuid().ToString("N"));

    protected TestData()
    {
        Store.RootDir = Root;
        Store.Load();
        Lists.Load();
        Registry.CurrentUser.DeleteSubKeyTree(@"Software\Velbezo\ActionClipper", false);
    }

    public virtual void Dispose()
    {
        Environment.SetEnvironmentVariable("ACTIONCLIPPER_LICENSE_API", null);
        try { Directory.Delete(Root, true); } catch { }
    }

    /// <summary>Starts the licence server stand-in on a free local port and points Licensing at it.</summary>
    protected static LicenseServer StartStandIn()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var server = new LicenseServer(port);
        Environment.SetEnvironmentVariable("ACTIONCLIPPER_LICENSE_API", server.Api);
        return server;
    }

    protected static ActionItem Item(int number, string title, ActionStatus status = ActionStatus.Open, DateTime? due = null, string? owner = null)
        => new() { Number = number, Title = title, Status = status, DueDate = due, Owner = owner };

    /// <summary>A private field of the app's own forms, read the way the form itself uses it.</summary>
    protected static T Field<T>(object target, string name)
        => (T)target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(target);

    protected static void Call(object target, string name, params object[] args)
        => target.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(target, args);
}
