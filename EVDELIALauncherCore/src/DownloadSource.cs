using System.IO;
using System.Net;
using System.Net.Http.Headers;

namespace EVDELIA.Launcher.Core;

public sealed class DownloadSource : IDisposable
{
    private readonly HttpClient client;

    public DownloadSource(Uri origin,bool allowHttp)
    {
        // Plain http is only for the loopback test origin; the release host itself is always https.
        if(!origin.IsAbsoluteUri||!(origin.Scheme==Uri.UriSchemeHttps||allowHttp&&origin.Scheme==Uri.UriSchemeHttp))throw new ArgumentException("The download origin must use HTTPS.");
        client=new HttpClient{BaseAddress=origin};
    }

    public Task<byte[]> Feed(string channel,CancellationToken token)=>client.GetByteArrayAsync(channel+"/release.json",token);

    public async Task<long> Chunk(Chunk chunk,string cache,IProgress<WorkProgress>? progress,long done,long total,CancellationToken token)
    {
        string ready=SafePaths.Under(cache,chunk.Sha256+".bin",false),partial=SafePaths.Under(cache,chunk.Sha256+".part",false);
        async Task<bool> Intact(string path)=>new FileInfo(path).Length==chunk.Size&&await ReleaseFormat.HashFile(path,token)==chunk.Sha256;
        if(File.Exists(ready)&&await Intact(ready))return 0;
        long have=File.Exists(partial)?new FileInfo(partial).Length:0,fetched=0;
        // A complete .part left by an interrupted run only needs its check; asking for more would be refused.
        if(have<chunk.Size)
        {
            using var request=new HttpRequestMessage(HttpMethod.Get,"chunks/"+chunk.Sha256);
            if(have>0)request.Headers.Range=new RangeHeaderValue(have,null);
            using var response=await client.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,token);response.EnsureSuccessStatusCode();
            // A server that ignores the range sends the whole chunk, so the partial file starts over.
            if(response.StatusCode!=HttpStatusCode.PartialContent)have=0;
            await using var input=await response.Content.ReadAsStreamAsync(token);
            await using var output=new FileStream(partial,have>0?FileMode.Append:FileMode.Create,FileAccess.Write,FileShare.None,128*1024,true);
            byte[] buffer=new byte[128*1024];int read;
            while((read=await input.ReadAsync(buffer,token))>0)
            {
                await output.WriteAsync(buffer.AsMemory(0,read),token);fetched+=read;
                progress?.Report(new WorkProgress("Downloading","Game files downloaded",done+have+fetched,total));
            }
        }
        if(!await Intact(partial))
        {
            File.Delete(partial);throw new InvalidDataException("A downloaded file failed its integrity check.");
        }
        File.Move(partial,ready,true);return fetched;
    }

    public void Dispose()=>client.Dispose();
}
