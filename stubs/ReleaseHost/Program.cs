// Stand-in for the game's download server: see ReleaseHost.cs.
// dotnet run --project stubs/ReleaseHost -- <folder> [--port 5080] [--version 1.0.0] [--offline "message"]
using EVDELIA.Launcher.Stubs;

if(args.Length==0||args.Length%2==0){Console.Error.WriteLine("Usage: ReleaseHost <folder> [--port 5080] [--version 1.0.0] [--offline \"message\"]");return 2;}
int port=5080;string version="1.0.0";string? offline=null;
for(int i=1;i<args.Length;i+=2)
{
    switch(args[i]){case "--port":port=int.Parse(args[i+1]);break;case "--version":version=args[i+1];break;case "--offline":offline=args[i+1];break;
    default:Console.Error.WriteLine($"Unknown argument: {args[i]}");return 2;}
}
var (envelope,chunks)=ReleaseHost.Publish(args[0],ReleaseHost.ReadKey(Path.Combine(AppContext.BaseDirectory,"release-private.pem")),version,offline,DateTimeOffset.UtcNow);
var app=ReleaseHost.Serve(envelope,chunks,port);
Console.WriteLine($"Published {chunks.Count} chunks of {args[0]} as version {version}. Start the launcher with --test-origin http://127.0.0.1:{port}/");
await app.RunAsync();
return 0;
