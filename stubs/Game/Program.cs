// Stand-in for the game's executable (the game itself is not part of the project): it confirms the
// co-op runtime as the game does, by creating .evdelia-launcher/coop-runtime.started under its
// working directory, prints its arguments and waits for Enter.
Directory.CreateDirectory(".evdelia-launcher");
File.WriteAllText(Path.Combine(".evdelia-launcher","coop-runtime.started"),"");
Console.WriteLine("EVDELIA Co-op stand-in started with: "+string.Join(' ',args));
Console.WriteLine("Press Enter to close.");
Console.ReadLine();
