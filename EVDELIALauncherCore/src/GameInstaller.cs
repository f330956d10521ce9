/*
 * Installs a signed release into a game folder as a journaled transaction and can undo it. Install
 * verifies the release, takes an exclusive lock file and finishes any interrupted transaction. It
 * then finds the files that differ, downloads their chunks into a shared cache, assembles them in
 * a staging folder and checks every hash. Only after that does it write a journal and move files,
 * parking each replaced or removed file in a rollback folder. Recover and Rollback validate every
 * backup and target against that journal before restoring in reverse order. Install, Recover and
 * Rollback all hold the lock and refuse while the game runs from this folder.
 */
using System.Diagnostics;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;

namespace EVDELIA.Launcher.Core;

public sealed class GameInstaller
{
    private readonly DownloadSource source;
    private readonly string publicKey;
    private readonly string channel;
    private readonly string cache;
    /// <summary>
    /// Asked before and during changes. It defaults to IsGameRunning, and the constructor stores
    /// any replacement it is given.
    /// </summary>
    private readonly Func<string, bool> gameRunning;

    public GameInstaller(DownloadSource source,string publicKey,string channel,string cacheDirectory,Func<string,bool>? running=null)
    {
        this.source=source;this.publicKey=publicKey;this.channel=channel;cache=SafePaths.Root(cacheDirectory);gameRunning=running??IsGameRunning;
    }

    /// <summary>
    /// Called with the 1-based count of entries committed so far. Returning true throws partway
    /// through the commit, so the catch path's recovery can be exercised.
    /// </summary>
    public Func<int,bool>? CommitFaultForTests {get;init;}
    /// <summary>
    /// All launcher bookkeeping lives in this folder inside the game root: the state record, the
    /// journal, the rollback and staging folders, and the lock file.
    /// </summary>
    public static string Metadata(string root)=>SafePaths.Under(root,".evdelia-launcher",false);
    private static string StatePath(string root)=>SafePaths.Under(Metadata(root),"installed.json",false);
    private static string JournalPath(string root)=>SafePaths.Under(Metadata(root),"active-transaction.json",false);
    private static string BackupPath(string root)=>SafePaths.Under(Metadata(root),"rollback",false);
    private static string StagingPath(string root)=>SafePaths.Under(Metadata(root),"staging",false);

    /// <summary>
    /// The stream is opened with FileShare.None and held by the caller's using for the whole
    /// operation. A second operation on the same root therefore fails to open it and gets a
    /// readable IOException. The file itself is left in place.
    /// </summary>
    private static FileStream Lock(string root)
    {
        string directory=Metadata(root);Directory.CreateDirectory(directory);
        try{return new FileStream(SafePaths.Under(directory,"operation.lock",false), FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);}
        catch(IOException){throw new IOException("Another launcher operation is using this installation.");}
    }

    public static bool IsGameRunning(string root)
    {
        // A process counts as running from this copy when its executable path starts with root
        // plus a separator, either as reported or after PhysicalPath resolves it. An unknown path
        // or any listed access error also counts, so uncertainty blocks changes.
        foreach(string name in new[]{"EvdeLia_SM-Win64-Shipping","EVDELIAOnline"})foreach(Process process in Process.GetProcessesByName(name))using(process)
        {
            try{string? path=process.MainModule?.FileName;if(path is null || path.StartsWith(root+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)||LaunchCompatibility.PhysicalPath(path).StartsWith(root+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))return true;}
            catch(Exception error)when(error is System.ComponentModel.Win32Exception or InvalidOperationException or IOException or UnauthorizedAccessException){return true;}
        }
        return false;
    }

    private void AssertStopped(string root){if(gameRunning(root))throw new IOException("Close this game copy before updating, repairing or restoring files.");}

    /// <summary>
    /// Returns null when no record exists. Otherwise the record is accepted only if its stored
    /// envelope verifies and carries the same sequence and version as the record.
    /// </summary>
    public InstallationState? Installed(string root)
    {
        root=SafePaths.Root(root);string path=StatePath(root);if(!File.Exists(path))return null;
        var state=JsonSerializer.Deserialize<InstallationState>(File.ReadAllBytes(path),ReleaseFormat.Json)??throw new InvalidDataException("Invalid installation record.");
        var release=ReleaseFormat.Verify(Convert.FromBase64String(state.EnvelopeBase64),publicKey,channel,true);
        if(release.Sequence!=state.Sequence||release.Version!=state.Version)throw new InvalidDataException("Invalid installation record.");
        return state;
    }

    public async Task<InstallResult> Install(string root,byte[] signedBytes,IProgress<WorkProgress>? progress=null,CancellationToken token=default)
    {
        root=SafePaths.Root(root);var release=ReleaseFormat.Verify(signedBytes,publicKey,channel,false);
        if(!release.Available)throw new IOException(release.Message);
        // Recovering before the installed state is read means a half-applied transaction is undone
        // first, so the comparison below sees a consistent folder.
        Directory.CreateDirectory(root);using var _=Lock(root);AssertStopped(root);await RecoverCore(root);
        // An equal sequence passes, which lets the same release be reapplied to repair files; only
        // a lower one is refused.
        var old=Installed(root);if(old is not null&&release.Sequence<old.Sequence)throw new InvalidDataException("An older update was rejected. Use Restore previous version to roll back.");
        var changes=new List<ReleaseFile>();long scanned=0,total=release.Files.Sum(static f=>f.Size);
        foreach(var file in release.Files)
        {
            token.ThrowIfCancellationRequested();string target=SafePaths.Under(root,file.Path,true);
            progress?.Report(new WorkProgress("Checking files",file.Path,scanned,total));
            // A file is queued if it is missing, has the wrong size or has a different hash.
            // Checking the size first lets wrong-sized files skip hashing.
            if(!File.Exists(target)||new FileInfo(target).Length!=file.Size||await ReleaseFormat.HashFile(target,token)!=file.Sha256)changes.Add(file);
            scanned+=file.Size;
        }
        // Lists files that the previously installed release had but the new one lacks, comparing
        // paths case-insensitively.
        var removed=old is null?[]:ReleaseFormat.Verify(Convert.FromBase64String(old.EnvelopeBase64),publicKey,channel,true).Files.Where(f=>!release.Files.Any(n=>n.Path.Equals(f.Path,StringComparison.OrdinalIgnoreCase))).ToList();
        // With nothing to change and identical envelope bytes, nothing is written. If the envelope
        // differs but the files match, execution continues with an empty journal, so only the
        // state record is replaced.
        if(changes.Count==0&&removed.Count==0)
        {
            if(old?.EnvelopeBase64==Convert.ToBase64String(signedBytes)){progress?.Report(new WorkProgress("Ready to play","All files are up to date",1,1));return new InstallResult(0,0,release.Version);}
        }
        // Deduplicating by hash means a chunk shared by several files is downloaded once.
        var chunks=changes.SelectMany(static f=>f.Chunks).DistinctBy(static c=>c.Sha256).ToList();
        long needBytes=chunks.Sum(static c=>c.Size),stagingBytes=changes.Sum(static f=>f.Size),cacheToUse=0;
        foreach(var chunk in chunks)
        {
            string ready=SafePaths.Under(cache,chunk.Sha256+".bin",false),partial=SafePaths.Under(cache,chunk.Sha256+".part",false);
            // Bytes already cached count against the need: a 4 MiB chunk with a 1 MiB partial file
            // adds 3 MiB.
            long existing=File.Exists(ready)?new FileInfo(ready).Length:File.Exists(partial)?new FileInfo(partial).Length:0;
            cacheToUse+=Math.Max(0,chunk.Size-existing);
        }
        bool sameDrive=string.Equals(Path.GetPathRoot(root),Path.GetPathRoot(cache),StringComparison.OrdinalIgnoreCase);
        // The game drive needs room for the staged files plus 128 MiB, and also for the cache
        // growth when the cache shares its drive root. For 2 GiB staged and 1 GiB of cache growth
        // that is 3.125 GiB, reported as 4 GB.
        CheckSpace(root,stagingBytes+(sameDrive?cacheToUse:0)+128L*1024*1024);
        Directory.CreateDirectory(cache);CheckSpace(cache,cacheToUse+32L*1024*1024);
        // Staging is emptied first because files are created with CreateNew, which fails on
        // leftovers.
        string stage=StagingPath(root);ClearOwnedDirectory(stage);Directory.CreateDirectory(stage);long downloaded=0,done=0;
        foreach(var chunk in chunks)
        {
            token.ThrowIfCancellationRequested();
            // downloaded sums what the source reports fetching. done advances by the full chunk
            // size, so progress still moves for chunks already cached.
            downloaded+=await source.Chunk(chunk,cache,progress,done,needBytes,token);done+=chunk.Size;progress?.Report(new WorkProgress("Downloading","Game files downloaded",done,needBytes));
        }
        long assembled=0;
        foreach(var file in changes)
        {
            string path=SafePaths.Under(stage,file.Path,true);Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Each file is the concatenation of its chunks in listed order, read from the cache's
            // completed .bin files.
            await using(var output=new FileStream(path,FileMode.CreateNew,FileAccess.Write,FileShare.None,128*1024,true))
            {
                foreach(var chunk in file.Chunks)
                {
                    await using var input=new FileStream(SafePaths.Under(cache,chunk.Sha256+".bin",false),FileMode.Open,FileAccess.Read,FileShare.Read,128*1024,true);
                    await input.CopyToAsync(output,token);
                }
                await output.FlushAsync(token);output.Flush(true);
            }
            if(new FileInfo(path).Length!=file.Size||await ReleaseFormat.HashFile(path,token)!=file.Sha256)throw new InvalidDataException("An assembled file failed its integrity check.");
            assembled+=file.Size;progress?.Report(new WorkProgress("Preparing installation",file.Path,assembled,stagingBytes));
        }
        // Cancellation is last honoured here and in the hashing below; once the journal is
        // written, the move loop takes no token.
        token.ThrowIfCancellationRequested();AssertStopped(root);string backup=BackupPath(root);ClearOwnedDirectory(backup);Directory.CreateDirectory(backup);
        var entries=new List<JournalEntry>();
        foreach(var file in changes)
        {
            // The old hash is null when the target does not exist yet. Restore reads that as
            // deleting the file if it still matches its new hash.
            string target=SafePaths.Under(root,file.Path,true);string? oldHash=File.Exists(target)?await ReleaseFormat.HashFile(target,token):null;
            entries.Add(new JournalEntry(file.Path,oldHash,file.Sha256));
        }
        foreach(var file in removed)
        {
            string target=SafePaths.Under(root,file.Path,true);
            // A removed file is journaled only while it still matches the old release, so edited
            // copies are left untouched. Its null new hash means it is only moved to backup.
            if(File.Exists(target)){string oldHash=await ReleaseFormat.HashFile(target,token);if(oldHash==file.Sha256)entries.Add(new JournalEntry(file.Path,oldHash,null));}
        }
        // The previous state record is carried inside the journal. Restore can then put it back
        // byte for byte, or delete the record when there was none.
        string? oldState=File.Exists(StatePath(root))?Convert.ToBase64String(File.ReadAllBytes(StatePath(root))):null;
        var journal=new Journal(entries,oldState,"applying");
        // The journal is written with status applying before any file moves. An interruption
        // therefore leaves a record that RecoverCore undoes on the next operation.
        SafePaths.AtomicWrite(JournalPath(root),ReleaseFormat.Serialize(journal));
        try
        {
            int index=0;
            foreach(var item in entries)
            {
                // The running check repeats for each file, so a game started mid-commit stops the
                // loop before the next move.
                AssertStopped(root);string target=SafePaths.Under(root,item.Path,true),backupFile=SafePaths.Under(backup,item.Path,true);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // Replaced files are moved, not deleted, to the matching path under the rollback
                // folder, where ValidateRestore later checks them against OldHash.
                if(item.OldHash!=null){Directory.CreateDirectory(Path.GetDirectoryName(backupFile)!);File.Move(target,backupFile);}
                if(item.NewHash!=null)File.Move(SafePaths.Under(stage,item.Path,true),target);
                index++;if(CommitFaultForTests?.Invoke(index)==true)throw new IOException("Injected transaction interruption.");
                progress?.Report(new WorkProgress("Installing",item.Path,index,entries.Count));
            }
            // State is recorded before the journal is marked complete. A crash between the two
            // leaves status applying, so recovery restores the old files and the old record.
            SafePaths.AtomicWrite(StatePath(root),ReleaseFormat.Serialize(new InstallationState(release.Sequence,release.Version,Convert.ToBase64String(signedBytes))));
            SafePaths.AtomicWrite(JournalPath(root),ReleaseFormat.Serialize(journal with{Status="complete"}));
        }
        catch{if(!gameRunning(root))await RecoverCore(root);throw;}
        // Staging is cleared only after success. The rollback folder and the complete journal are
        // kept so Rollback can return to the previous version.
        ClearOwnedDirectory(stage);
        progress?.Report(new WorkProgress("Ready to play",release.Version,1,1));
        return new InstallResult(changes.Count,downloaded,release.Version);
    }

    public async Task Recover(string root)
    {
        root=SafePaths.Root(root);using var _=Lock(root);AssertStopped(root);await RecoverCore(root);
    }

    /// <summary>
    /// True only for a completed transaction that left something to restore: an earlier state
    /// record or at least one replaced file.
    /// </summary>
    public bool CanRollback(string root)
    {
        root=SafePaths.Root(root);if(!File.Exists(JournalPath(root)))return false;
        var journal=ReadJournal(root);return journal.Status=="complete"&&(journal.OldStateBase64!=null||journal.Files.Any(static f=>f.OldHash!=null));
    }

    /// <summary>
    /// The journal is marked restoring before files move. If this is interrupted, RecoverCore,
    /// which skips only complete journals, finishes the restore later.
    /// </summary>
    public async Task Rollback(string root)
    {
        root=SafePaths.Root(root);using var _=Lock(root);AssertStopped(root);Journal journal=ReadJournal(root);
        if(journal.Status!="complete")throw new IOException("No previous installation is available.");
        await ValidateRestore(root,journal);
        SafePaths.AtomicWrite(JournalPath(root),ReleaseFormat.Serialize(journal with{Status="restoring"}));
        await Restore(root,journal);
    }

    /// <summary>
    /// Rejects records over 8 MiB, unknown statuses, invalid relative paths and malformed hashes
    /// before any caller acts on them.
    /// </summary>
    private Journal ReadJournal(string root)
    {
        byte[] bytes=File.ReadAllBytes(JournalPath(root));if(bytes.Length>8*1024*1024)throw new InvalidDataException("Invalid transaction record.");
        var journal=JsonSerializer.Deserialize<Journal>(bytes,ReleaseFormat.Json)??throw new InvalidDataException("Invalid transaction record.");
        if(journal.Status is not("applying" or "restoring" or "complete"))throw new InvalidDataException("Invalid transaction status.");
        foreach(var file in journal.Files)
        {
            SafePaths.ValidateRelative(file.Path);
            if((file.OldHash is not null&&!ReleaseFormat.HashValid(file.OldHash))||(file.NewHash is not null&&!ReleaseFormat.HashValid(file.NewHash)))
                throw new InvalidDataException("Invalid transaction hash.");
        }
        return journal;
    }

    /// <summary>
    /// Does nothing without a journal or with a complete one; an applying or restoring journal is
    /// rolled back.
    /// </summary>
    private async Task RecoverCore(string root)
    {
        if(!File.Exists(JournalPath(root)))return;
        var journal=ReadJournal(root);if(journal.Status=="complete")return;
        await ValidateRestore(root,journal);
        await Restore(root,journal);
    }

    /// <summary>
    /// Checks the whole journal before Restore moves anything. Each backup must match its OldHash,
    /// and each present target must be either its old or its new version. A file that existed
    /// before must have a backup or already be back at its old hash. Any mismatch throws and leaves
    /// files as they are.
    /// </summary>
    private async Task ValidateRestore(string root,Journal journal)
    {
        if(journal.OldStateBase64!=null)
        {
            var state=JsonSerializer.Deserialize<InstallationState>(Convert.FromBase64String(journal.OldStateBase64),ReleaseFormat.Json)??throw new InvalidDataException("Invalid backup installation record.");
            var release=ReleaseFormat.Verify(Convert.FromBase64String(state.EnvelopeBase64),publicKey,channel,true);
            if(release.Sequence!=state.Sequence||release.Version!=state.Version)throw new InvalidDataException("Invalid backup installation record.");
        }
        foreach(var entry in journal.Files)
        {
            string target=SafePaths.Under(root,entry.Path,true),backup=SafePaths.Under(BackupPath(root),entry.Path,true);
            if(File.Exists(backup)&&await ReleaseFormat.HashFile(backup)!=entry.OldHash)throw new IOException("A backup file is damaged. Preserve this folder before continuing.");
            if(File.Exists(target))
            {
                string actual=await ReleaseFormat.HashFile(target);
                if(actual!=entry.OldHash&&actual!=entry.NewHash)throw new IOException("A file changed after installation. Preserve your edits before restoring.");
            }
            if(entry.OldHash!=null&&!File.Exists(backup)&&(!File.Exists(target)||await ReleaseFormat.HashFile(target)!=entry.OldHash))
                throw new IOException("A required backup is missing. No files were restored.");
        }
    }

    /// <summary>
    /// Walks entries in the reverse of commit order. A backup always replaces its target; without
    /// one, a file the transaction added is deleted only if it still matches its new hash. The
    /// journal is deleted last, so an interruption before that point leaves it for the restore to
    /// run again.
    /// </summary>
    private async Task Restore(string root,Journal journal)
    {
        foreach(var entry in journal.Files.AsEnumerable().Reverse())
        {
            string target=SafePaths.Under(root,entry.Path,true),backupFile=SafePaths.Under(BackupPath(root),entry.Path,true);
            if(File.Exists(backupFile))
            {
                if(File.Exists(target))File.Delete(target);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);File.Move(backupFile,target);
            }
            else if(entry.OldHash==null&&File.Exists(target)&&await ReleaseFormat.HashFile(target)==entry.NewHash)File.Delete(target);
        }
        if(journal.OldStateBase64==null){if(File.Exists(StatePath(root)))File.Delete(StatePath(root));}
        else
        {
            byte[] oldBytes=Convert.FromBase64String(journal.OldStateBase64);
            var oldState=JsonSerializer.Deserialize<InstallationState>(oldBytes,ReleaseFormat.Json)??throw new InvalidDataException("Invalid backup installation record.");
            // The old record's envelope is verified again before its bytes are written back.
            ReleaseFormat.Verify(Convert.FromBase64String(oldState.EnvelopeBase64),publicKey,channel,true);
            SafePaths.AtomicWrite(StatePath(root),oldBytes);
        }
        File.Delete(JournalPath(root));ClearOwnedDirectory(StagingPath(root));
    }

    /// <summary>
    /// A drive that is not ready skips the check. The message rounds the need up to whole GiB.
    /// </summary>
    private static void CheckSpace(string directory,long bytes)
    {
        var drive=new DriveInfo(Path.GetPathRoot(Path.GetFullPath(directory))!);
        if(drive.IsReady&&drive.AvailableFreeSpace<bytes)throw new IOException($"Not enough free space. At least {Math.Ceiling(bytes/(double)(1L<<30))} GB is required.");
    }

    /// <summary>
    /// Deletes depth-first, calling NoLinks on the folder and on each entry before recursing into
    /// or deleting it. A missing folder is left alone.
    /// </summary>
    private static void ClearOwnedDirectory(string directory)
    {
        SafePaths.NoLinks(directory);if(!Directory.Exists(directory))return;
        foreach(string path in Directory.EnumerateFileSystemEntries(directory))
        {
            SafePaths.NoLinks(path);
            if(Directory.Exists(path))ClearOwnedDirectory(path);else File.Delete(path);
        }
        Directory.Delete(directory);
    }
}
