using System.Diagnostics;
using System.IO;

namespace EVDELIA.Launcher.Core;

public static class GameSession
{
    private const string Executable="EvdeLia_SM/Binaries/Win64/EvdeLia_SM-Win64-Shipping.exe";
    // The co-op runtime inside the game creates this file once it has started.
    private static string Started(string root)=>SafePaths.Under(GameInstaller.Metadata(root),"coop-runtime.started",false);

    public static bool Exists(string root)=>File.Exists(SafePaths.Under(root,Executable,true));

    public static ProcessStartInfo Prepare(string root,string nickname,bool remoteSession)
    {
        nickname=nickname.Trim();if(nickname.Length==0)throw new ArgumentException("Enter a nickname in Settings.");
        // A confirmation left by an earlier run would make WaitForRuntime return at once.
        string started=Started(root);if(File.Exists(started))File.Delete(started);
        string launch=LaunchCompatibility.LaunchRoot(root);
        var start=new ProcessStartInfo(SafePaths.Under(launch,Executable,true)){WorkingDirectory=launch,UseShellExecute=false};
        start.ArgumentList.Add("-nickname="+nickname);
        // A remote desktop session gets a window instead of taking over the full screen.
        if(remoteSession)start.ArgumentList.Add("-windowed");
        return start;
    }

    public static async Task WaitForRuntime(Process process,string root,CancellationToken token)
    {
        string started=Started(root);var limit=Stopwatch.StartNew();
        while(true)
        {
            // Exit is read before the file, so a game that confirms and then quits still counts as started.
            bool exited=process.HasExited;if(File.Exists(started))return;
            if(exited)throw new IOException("The game closed before co-op started.");
            if(limit.Elapsed>TimeSpan.FromMinutes(2))throw new TimeoutException("The co-op runtime did not start within two minutes.");
            await Task.Delay(250,token);
        }
    }
}
