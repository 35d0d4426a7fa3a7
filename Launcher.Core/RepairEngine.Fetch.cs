using System.Net;
using System.Net.Http.Headers;

namespace Launcher.Core;

public sealed partial class RepairEngine
{
    /// <summary>
    /// One transfer of <paramref name="f"/> from one source into its partial. A partial that
    /// already holds a prefix is resumed with a range request; a source that answers with the
    /// whole file starts it over. Done means the partial is complete and hashes right.
    /// </summary>
    private async Task<(Step Step, string? Error)> FetchAsync(
        string url,
        ManifestFile f,
        string partialPath,
        Action<long> onBytes,
        CancellationToken ct)
    {
        var have = Length(partialPath);
        long offset = have > 0 && have < f.Size ? have : 0;
        try
        {
            var uri = new Uri(url);
            HttpResponseMessage? resp = null;
            Stream source;
            if (uri.IsFile)
            {
                // HttpClient does not serve file://: read the local file from the same offset.
                source = new FileStream(uri.LocalPath, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize, useAsync: true);
                source.Seek(offset, SeekOrigin.Begin);
            }
            else
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, uri);
                if (offset > 0)
                    req.Headers.Range = new RangeHeaderValue(offset, null);
                resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode)
                {
                    var status = (int)resp.StatusCode;
                    resp.Dispose();
                    return (Step.NextSource, $"HTTP {status} from {url}");
                }

                // Only a 206 continues the partial; a 200 carries the file from byte 0.
                if (resp.StatusCode != HttpStatusCode.PartialContent)
                    offset = 0;
                source = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            }

            long total = offset;
            using (resp)
            await using (source)
            await using (var fs = new FileStream(partialPath, offset > 0 ? FileMode.Append : FileMode.Create,
                FileAccess.Write, FileShare.None, BufferSize, useAsync: true))
            {
                var buffer = new byte[BufferSize];
                int read;
                while ((read = await source.ReadAsync(buffer.AsMemory(0, buffer.Length), ct).ConfigureAwait(false)) > 0)
                {
                    if (total + read > f.Size)
                        return (Step.RetryFull, $"{url} sent more than the {f.Size} bytes of {f.Path}");
                    await fs.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                    total += read;
                    onBytes(total);
                }
            }

            // A short transfer keeps its bytes so that the next source resumes them.
            if (total < f.Size)
                return (Step.NextSource, $"{url} ended after {total} of {f.Size} bytes");
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or UnauthorizedAccessException
                                       or OperationCanceledException or UriFormatException)
        {
            return (Step.NextSource, ex.Message);
        }

        // The bytes were already reported as they arrived, so hashing them reports nothing more.
        var hash = await HashFileAsync(partialPath, _ => { }, ct).ConfigureAwait(false);
        return hash.Equals(f.Sha256, StringComparison.OrdinalIgnoreCase)
            ? (Step.Done, null)
            : (Step.RetryFull, $"{f.Path} from {url} does not match its SHA-256");
    }
}
