// Stand-in for the game's download server (https://downloads.gamehost.example/): publishes a folder
// as one release signed with the development key, and serves it on 127.0.0.1 only.
using System.Security.Cryptography;
using EVDELIA.Launcher.Core;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.OpenSsl;

namespace EVDELIA.Launcher.Stubs;

public static class ReleaseHost
{
    private const int ChunkSize=1024*1024;

    public static Ed25519PrivateKeyParameters ReadKey(string path){using var reader=File.OpenText(path);return (Ed25519PrivateKeyParameters)new PemReader(reader).ReadObject();}

    public static byte[] Sign(byte[] payload,Ed25519PrivateKeyParameters key)
    {
        var signer=new Ed25519Signer();signer.Init(true,key);signer.BlockUpdate(payload,0,payload.Length);
        return ReleaseFormat.Serialize(new SignedEnvelope(Convert.ToBase64String(payload),Convert.ToBase64String(signer.GenerateSignature())));
    }

    // Returns the signed envelope and, for each chunk, where its bytes lie in the folder; a chunk that repeats is kept once.
    public static (byte[] Envelope,Dictionary<string,(string Path,long Offset,int Size)> Chunks) Publish(string folder,Ed25519PrivateKeyParameters key,string version,string? offline,DateTimeOffset now)
    {
        folder=Path.GetFullPath(folder);var chunks=new Dictionary<string,(string,long,int)>();var files=new List<ReleaseFile>();byte[] buffer=new byte[ChunkSize];
        foreach(string path in Directory.EnumerateFiles(folder,"*",SearchOption.AllDirectories).Order(StringComparer.Ordinal))
        {
            using var stream=File.OpenRead(path);using var whole=IncrementalHash.CreateHash(HashAlgorithmName.SHA256);var list=new List<Chunk>();int read;
            for(long offset=0;(read=stream.ReadAtLeast(buffer,ChunkSize,false))>0;offset+=read)
            {
                string hash=Convert.ToHexStringLower(SHA256.HashData(buffer.AsSpan(0,read)));whole.AppendData(buffer,0,read);
                list.Add(new Chunk(hash,read));chunks.TryAdd(hash,(path,offset,read));
            }
            files.Add(new ReleaseFile(Path.GetRelativePath(folder,path).Replace('\\','/'),Convert.ToHexStringLower(whole.GetHashAndReset()),stream.Length,list));
        }
        var release=new ReleaseManifest(1,"EVDELIA Co-op","alpha",now.ToUnixTimeSeconds(),version,now,now.AddDays(30),offline is null,offline,files);
        return (Sign(ReleaseFormat.Serialize(release),key),chunks);
    }

    public static WebApplication Serve(byte[] envelope,Dictionary<string,(string Path,long Offset,int Size)> chunks,int port)
    {
        var builder=WebApplication.CreateSlimBuilder();builder.WebHost.UseUrls($"http://127.0.0.1:{port}/");
        var app=builder.Build();
        app.MapGet("/alpha/release.json",()=>Results.Bytes(envelope,"application/json"));
        // Range requests are honoured so a paused download resumes where it stopped.
        app.MapGet("/chunks/{hash}",(string hash)=>chunks.TryGetValue(hash,out var chunk)?Results.Bytes(Read(chunk),"application/octet-stream",enableRangeProcessing:true):Results.NotFound());
        return app;
    }

    private static byte[] Read((string Path,long Offset,int Size) chunk)
    {
        using var stream=File.OpenRead(chunk.Path);stream.Position=chunk.Offset;byte[] bytes=new byte[chunk.Size];stream.ReadExactly(bytes);return bytes;
    }
}
