/*
 * Fetches a signed update manifest and individual update files from a base address, writing files
 * to disk with resume support. The constructor validates and normalizes the base URI.
 * FetchManifestAsync downloads the manifest bytes and the signature text through a two-attempt
 * retry helper. DownloadFileAsync resolves each manifest file against the same base, checks it
 * with the same scheme rule, and streams the body to disk through StreamToDiskAsync. One
 * HttpClient serves all requests and is disposed only when this instance created it.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using DalvaRio.Launcher.Core.Models;

namespace DalvaRio.Launcher.Core.Update;

public sealed class HttpUpdateSource : IUpdateSource, IDisposable
{
    private readonly HttpClient _http;
    private readonly bool _ownsHttpClient;
    private readonly Uri _baseUri;
    /// <summary>
    /// Kept so that file URLs taken from the manifest are checked with the same HTTP allowance as
    /// the base address.
    /// </summary>
    private readonly bool _allowInsecureHttp;

    public const string DefaultCdnBaseUrl = "https://cdn.launcher-site.example/updates/client/";

    public HttpUpdateSource(Uri baseUri, HttpClient? httpClient = null, bool allowInsecureHttp = false)
    {
        _allowInsecureHttp = allowInsecureHttp;
        // Validation runs before any host rewriting, so a rejected scheme throws ArgumentException
        // even when the host would later be replaced by the CDN default.
        if (!IsAllowedBaseUri(baseUri, allowInsecureHttp))
            throw new ArgumentException(
                "Адрес обновлений должен использовать HTTPS (HTTP разрешён только для localhost или при явно включённом режиме изолированного теста).",
                nameof(baseUri));
        var resolvedBase = baseUri;
        // A base whose host is exactly launcher-site.example is replaced by DefaultCdnBaseUrl, and
        // any path it had is discarded.
        if (resolvedBase.Host.Equals("launcher-site.example", StringComparison.OrdinalIgnoreCase)
            && !resolvedBase.Host.Equals("cdn.launcher-site.example", StringComparison.OrdinalIgnoreCase))
        {
            resolvedBase = new Uri(DefaultCdnBaseUrl);
        }
        // A trailing slash is needed because new Uri(base, "manifest.json") replaces the last path
        // segment: ".../client" would resolve to ".../manifest.json" instead of
        // ".../client/manifest.json".
        _baseUri = resolvedBase.AbsoluteUri.EndsWith('/') ? resolvedBase : new Uri(resolvedBase.AbsoluteUri + "/");
        // With an infinite client timeout, stalls are caught only by the 60-second per-read limit
        // in StreamToDiskAsync; a client passed in by the caller keeps its own timeout.
        _http = httpClient ?? new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        _ownsHttpClient = httpClient is null;
        // The header goes into the client's default headers, so a client passed in by the caller
        // also gets it, once for each instance constructed on it.
        _http.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("DalvaRioLauncher", "1.0"));
    }

    public async Task<ManifestPayload> FetchManifestAsync(CancellationToken cancellationToken)
    {
        // The two fetches run one after the other, and a failure that outlasts the retry in
        // GetBytesAsync propagates. The signature is only decoded as UTF-8 here and is not
        // verified.
        var json = await GetBytesAsync(new Uri(_baseUri, "manifest.json"), cancellationToken);
        var signature = await GetStringAsync(new Uri(_baseUri, "manifest.sig"), cancellationToken);

        // When the manifest is under 1000 bytes and the base host does not contain the CDN host, a
        // second fetch from DefaultCdnBaseUrl is tried. That pair is returned only if its manifest
        // exceeds 2000 bytes. Any exception there, including cancellation, is swallowed and the
        // original pair is returned.
        if (json.Length < 1000 && !_baseUri.Host.Contains("cdn.launcher-site.example"))
        {
            try
            {
                var cdnUri = new Uri(DefaultCdnBaseUrl);
                var cdnJson = await GetBytesAsync(new Uri(cdnUri, "manifest.json"), cancellationToken);
                var cdnSig = await GetStringAsync(new Uri(cdnUri, "manifest.sig"), cancellationToken);
                if (cdnJson.Length > 2000)
                {
                    return new ManifestPayload(cdnJson, cdnSig);
                }
            }
            catch
            {
            }
        }

        return new ManifestPayload(json, signature);
    }

    public async Task DownloadFileAsync(
        ManifestFile file,
        string destinationPath,
        IProgress<long>? progress,
        CancellationToken cancellationToken)
    {
        var uri = ResolveFileUri(file);
        long existingBytes = 0;
        if (File.Exists(destinationPath))
        {
            existingBytes = new FileInfo(destinationPath).Length;
            // When the manifest gives a positive Size, that Size decides whether an existing file
            // counts as complete. For example, Size 1000 with 1000 bytes on disk reports 1000 and
            // returns without any request; the content is not checked.
            if (file.Size > 0 && existingBytes == file.Size)
            {
                progress?.Report(existingBytes);
                return;
            }
            // A file longer than the expected Size cannot be a prefix, so it is deleted (errors
            // ignored) and the download starts from zero. With Size 0, any existing file is
            // resumed from its current length.
            if (file.Size > 0 && existingBytes > file.Size)
            {
                try { File.Delete(destinationPath); } catch { }
                existingBytes = 0;
            }
        }

        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        if (existingBytes > 0)
            request.Headers.Range = new RangeHeaderValue(existingBytes, null);

        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);

        // The offset is kept only on a 206 response. A 200 reply to a Range request carries the
        // whole body, so writing starts at 0 and the file is truncated.
        var useRange = response.StatusCode == HttpStatusCode.PartialContent;

        if (!response.IsSuccessStatusCode)
        {
            // A 416 means the requested offset is at or past the server's end. If the local length
            // equals Size, the file is treated as done; otherwise it is deleted and fetched again
            // without a Range header.
            if (response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
            {
                if (file.Size > 0 && existingBytes == file.Size)
                {
                    progress?.Report(existingBytes);
                    return;
                }
                try { File.Delete(destinationPath); } catch { }
                using var retryRequest = new HttpRequestMessage(HttpMethod.Get, uri);
                using var retryResponse = await _http.SendAsync(retryRequest, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
                retryResponse.EnsureSuccessStatusCode();
                await StreamToDiskAsync(retryResponse, destinationPath, 0, progress, cancellationToken);
                return;
            }

            var statusCode = (int)response.StatusCode;
            // Status 429 and statuses 500 to 504 raise their own HttpRequestException that carries
            // the status code. Any other failure status is thrown by EnsureSuccessStatusCode.
            if (statusCode == (int)HttpStatusCode.TooManyRequests)
                throw new HttpRequestException(
                    "\u0421\u0435\u0440\u0432\u0435\u0440 \u0432\u0440\u0435\u043c\u0435\u043d\u043d\u043e \u043e\u0433\u0440\u0430\u043d\u0438\u0447\u0438\u043b \u043a\u043e\u043b\u0438\u0447\u0435\u0441\u0442\u0432\u043e \u0437\u0430\u043f\u0440\u043e\u0441\u043e\u0432 (HTTP 429 Too Many Requests).",
                    null, response.StatusCode);
            if (statusCode >= 500 && statusCode <= 504)
                throw new HttpRequestException(
                    $"\u0421\u0435\u0440\u0432\u0435\u0440 \u043e\u0431\u043d\u043e\u0432\u043b\u0435\u043d\u0438\u0439 \u0432\u0440\u0435\u043c\u0435\u043d\u043d\u043e \u043d\u0435\u0434\u043e\u0441\u0442\u0443\u043f\u0435\u043d (HTTP {statusCode} {response.ReasonPhrase}).",
                    null, response.StatusCode);
            response.EnsureSuccessStatusCode();
        }

        await StreamToDiskAsync(response, destinationPath, useRange ? existingBytes : 0, progress, cancellationToken);
    }

    private static async Task StreamToDiskAsync(
        HttpResponseMessage response,
        string destinationPath,
        long initialOffset,
        IProgress<long>? progress,
        CancellationToken cancellationToken)
    {
        // Append is used only when the offset is positive, so new bytes follow the existing
        // initialOffset bytes; otherwise Create truncates the file.
        var fileMode = initialOffset > 0 ? FileMode.Append : FileMode.Create;
        Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)!);
        await using var input = await response.Content.ReadAsStreamAsync(cancellationToken);
        await using var output = new FileStream(destinationPath, fileMode, FileAccess.Write, FileShare.None, 131072, true);

        var buffer = new byte[131072];
        // Progress reports a cumulative count that includes bytes already on disk. For example,
        // resuming at 4000 and then reading 1000 bytes reports 5000.
        var total = initialOffset;
        progress?.Report(total);

        while (true)
        {
            // A new linked source for each read makes 60 seconds an inactivity limit rather than a
            // total limit. Only that timeout becomes TimeoutException; cancellation by the caller
            // propagates as OperationCanceledException.
            using var readCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            readCts.CancelAfter(TimeSpan.FromSeconds(60));

            int read;
            try
            {
                read = await input.ReadAsync(buffer.AsMemory(), readCts.Token);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                throw new TimeoutException(
                    "\u041f\u0440\u0435\u0432\u044b\u0448\u0435\u043d\u043e \u0432\u0440\u0435\u043c\u044f \u043e\u0436\u0438\u0434\u0430\u043d\u0438\u044f \u0434\u0430\u043d\u043d\u044b\u0445 \u043e\u0442 \u0441\u0435\u0440\u0432\u0435\u0440\u0430 (\u0442\u0430\u0439\u043c\u0430\u0443\u0442 \u043d\u0435\u0430\u043a\u0442\u0438\u0432\u043d\u043e\u0441\u0442\u0438 60\u0441).");
            }

            if (read <= 0) break;
            await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            total += read;
            progress?.Report(total);
        }

        await output.FlushAsync(cancellationToken);
    }

    private Uri ResolveFileUri(ManifestFile file)
    {
        // file.Url may be relative, resolved against the normalized base, or absolute. Either way
        // the result must pass IsAllowedBaseUri.
        if (!Uri.TryCreate(_baseUri, file.Url, out var uri))
            throw new InvalidDataException($"Некорректный адрес файла '{file.Url}'.");
        if (!IsAllowedBaseUri(uri, _allowInsecureHttp))
            throw new InvalidDataException($"Адрес файла '{file.Url}' не использует HTTPS.");
        return uri;
    }

    public static bool IsAllowedBaseUri(Uri uri, bool allowInsecureHttp = false)
    {
        // HTTPS is always allowed. Plain HTTP is allowed only for loopback, for "localhost", or
        // when allowInsecureHttp is set. Every other scheme is rejected.
        if (!uri.IsAbsoluteUri) return false;
        if (uri.Scheme == Uri.UriSchemeHttps) return true;
        if (uri.Scheme != Uri.UriSchemeHttp) return false;
        return allowInsecureHttp || uri.IsLoopback || uri.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase);
    }

    private async Task<byte[]> GetBytesAsync(Uri uri, CancellationToken cancellationToken)
    {
        // Two attempts are made, 500 ms apart, and only an HttpRequestException (including a
        // non-success status) triggers the retry. On the second attempt the filter no longer
        // matches, so that exception reaches the caller.
        for (var attempt = 1; attempt <= 2; attempt++)
        {
            try
            {
                using var response = await _http.GetAsync(uri, cancellationToken);
                response.EnsureSuccessStatusCode();
                return await response.Content.ReadAsByteArrayAsync(cancellationToken);
            }
            catch (HttpRequestException) when (attempt < 2)
            {
                await Task.Delay(500, cancellationToken);
            }
        }
        throw new HttpRequestException("Unable to fetch manifest.");
    }

    private async Task<string> GetStringAsync(Uri uri, CancellationToken cancellationToken)
    {
        var bytes = await GetBytesAsync(uri, cancellationToken);
        return Encoding.UTF8.GetString(bytes);
    }

    public void Dispose()
    {
        // Only a client created by the constructor is disposed; a client passed in stays usable by
        // its owner.
        if (_ownsHttpClient) _http.Dispose();
    }
}
