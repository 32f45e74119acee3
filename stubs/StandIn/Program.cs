// Stand-in for the launcher's own server and, on the same address, for the outside services the
// launcher reaches through BRAVELIO_UPSTREAM_BASE. Not the real services: it answers their calls from
// the data folder given on its command line.
// Usage: dotnet run --project stubs/StandIn -- http://127.0.0.1:5080 stubs/data
namespace StandIn;

public static class Program
{
    public static void Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.Error.WriteLine("usage: StandIn <http://127.0.0.1:port> <data folder>");
            Environment.Exit(2);
        }
        var app = Server.Start(args[0], args[1]);
        Console.WriteLine("stand-in listening on " + string.Join(", ", app.Urls) + ", data " + Path.GetFullPath(args[1]));
        app.WaitForShutdown();
    }
}
