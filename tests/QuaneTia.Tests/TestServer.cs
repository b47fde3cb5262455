using Stubs;

// The server address is read from the environment, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuaneTia;

/// <summary>The stand-in member server, hosted in this process on 127.0.0.1, with QUANETIA_SERVER pointed at it.</summary>
internal static class TestServer
{
    public static readonly ProviderServer Server = Start();
    private static int _members;

    private static ProviderServer Start()
    {
        var s = new ProviderServer(Path.GetTempFileName());
        Environment.SetEnvironmentVariable("QUANETIA_SERVER", s.StartAsync("http://127.0.0.1:0").GetAwaiter().GetResult() + "/");
        return s;
    }

    public static string NewMember()
    {
        var id = "member" + Interlocked.Increment(ref _members);
        Server.AddMember(id, "pw 1");
        return id;
    }

    /// What make returns, made while QUANETIA_SERVER points at a port where nothing listens.
    public static T WhileDown<T>(Func<T> make)
    {
        var old = Environment.GetEnvironmentVariable("QUANETIA_SERVER");
        Environment.SetEnvironmentVariable("QUANETIA_SERVER", "http://127.0.0.1:9/");
        try { return make(); }
        finally { Environment.SetEnvironmentVariable("QUANETIA_SERVER", old); }
    }
}
