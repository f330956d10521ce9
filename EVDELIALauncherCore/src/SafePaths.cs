using System.IO;

namespace EVDELIA.Launcher.Core;

public static class SafePaths
{
    public static string Root(string path)
    {
        if(string.IsNullOrWhiteSpace(path)||!Path.IsPathFullyQualified(path))throw new ArgumentException("Choose a complete folder path, including its drive.");
        string full=Path.GetFullPath(path);
        // A drive root keeps its separator; any other folder loses it so callers can append one.
        return full.Length>Path.GetPathRoot(full)!.Length?full.TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar):full;
    }

    public static string Under(string root,string name,bool nested=false)
    {
        ValidateRelative(name);if(!nested&&name.Contains('/'))throw new InvalidDataException($"Invalid file name: {name}");
        root=Root(root);string path=Path.GetFullPath(Path.Combine(root,name.Replace('/',Path.DirectorySeparatorChar)));
        // A drive root already ends in its separator.
        if(!path.StartsWith(Path.EndsInDirectorySeparator(root)?root:root+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException($"The path leaves its folder: {name}");
        return path;
    }

    public static void ValidateRelative(string path)
    {
        if(string.IsNullOrEmpty(path)||Path.IsPathRooted(path)||path.Contains('\\')||path.Contains(':')||path.Split('/').Any(static part=>part is "" or "." or ".."||part.IndexOfAny(Path.GetInvalidFileNameChars())>=0))
            throw new InvalidDataException($"Invalid release path: {path}");
    }

    public static void AtomicWrite(string path,byte[] bytes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);string temporary=path+".tmp";
        // The data is on disk before the move, so the target holds either the old or the new bytes.
        using(var stream=new FileStream(temporary,FileMode.Create,FileAccess.Write,FileShare.None)){stream.Write(bytes);stream.Flush(true);}
        File.Move(temporary,path,true);
    }

    public static void NoLinks(string path)
    {
        // LinkTarget covers symbolic links and junctions, and is null for a path that does not exist.
        if(new FileInfo(path).LinkTarget is not null)throw new IOException($"A linked folder is not allowed here: {path}");
    }
}
