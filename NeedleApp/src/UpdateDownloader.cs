using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using Needle.Diagnostics;
using Needle.Updates;
using Velopack.Sources;

namespace Needle.App
{
  /// <summary>The files and the manifest are downloaded here, with our own client.</summary>
  /// <remarks>
  /// A download that isn't finished stays in a part file, and the next try goes on from
  /// where it stopped. A copy counts as done only when the promised number of bytes has
  /// come, or when the server says the copy in hand is already the whole file. Only then
  /// is the part file moved to its real name.
  /// </remarks>
  internal sealed class UpdateDownloader : IFileDownloader
  {
    /// <summary>
    /// Five tries in all, counting the first, so at most four waits between them.
    /// </summary>
    const int Attempts = 5;

    // One client for the files and one for the texts. Compression is turned off for the
    // files, because the byte ranges asked for have to match the file on the server.
    private static readonly HttpClient files = new (new SocketsHttpHandler
    {
      AutomaticDecompression = DecompressionMethods.None,
      AllowAutoRedirect = true,
      MaxAutomaticRedirections = 10,
      ConnectTimeout = TimeSpan.FromSeconds(30),
      PooledConnectionLifetime = TimeSpan.FromMinutes(10),
    }) { Timeout = Timeout.InfiniteTimeSpan };

    private static readonly HttpClient texts = new (new SocketsHttpHandler
    {
      AutomaticDecompression = DecompressionMethods.All,
      AllowAutoRedirect = true,
      MaxAutomaticRedirections = 10,
      ConnectTimeout = TimeSpan.FromSeconds(20),
      PooledConnectionLifetime = TimeSpan.FromMinutes(10),
    }) { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>
    /// Only ever changed through Interlocked, because Received can be read from another thread
    /// while a download is writing.
    /// </summary>
    long received;

    /// <summary>The bytes that were written, since it started.</summary>
    /// <remarks>
    /// Measured where they're written, not off the file growing.
    /// </remarks>
    public long Received => Interlocked.Read(ref received);


    /// <summary>
    /// Sets the running count back to 0. A part file already on disk isn't counted again when the
    /// next download goes on from it.
    /// </summary>
    public void Reset()
    {
      Interlocked.Exchange(ref received, 0);
    }

    /// <summary>
    /// The timeout given here isn't used. A connection that stalls is ended by DownloadRetry.Stall,
    /// and a long download is never cut short just for taking long.
    /// </summary>
    public async Task DownloadFile(string url, string targetFile, Action<int> progress,
                           IDictionary<string, string>? headers, double timeout,
                           CancellationToken cancelToken = default)
    {
      var resume = targetFile + ".resume";
      var name = Path.GetFileName(targetFile);

      // The part file is left in place between tries, so every try after a failure asks only for
      // the bytes still missing.
      for (var attempt = 1; ; attempt++)
      {
        try
        {
          await Attempt(url, resume, progress, headers, cancelToken).ConfigureAwait(false);
          break;
        }
        catch (Exception e) when (!cancelToken.IsCancellationRequested &&
                                  attempt < Attempts &&
                                  DownloadRetry.Again(e))
        {
          var wait = DownloadRetry.Wait(attempt);
          // The size of the part file shows how far this try got before it failed.
          Log.Info($"update: {name}: attempt {attempt} of {Attempts} failed at {Mb(Length(resume))} ({Say(e)}); again in {wait.TotalSeconds:0} s");
          // A cancel during the wait ends the loop with the cancel itself and not with the last
          // failure.
          await Task.Delay(wait, cancelToken).ConfigureAwait(false);
        }
      }

      // Only the finished file gets its real name.
      File.Move(resume, targetFile, true);
    }

    /// <summary>One request, appending to the part file where the server goes on from it.</summary>
    async Task Attempt(string url, string resume, Action<int> progress,
                           IDictionary<string, string>? headers, CancellationToken cancel)
    {
      // Read again on every try, because the last try may have added to the part file or deleted
      // it.
      var have = Length(resume);

      using var request = Request(url, headers);

      // Asks for the bytes as stored, so that the offset in the Range header counts bytes of the
      // file itself.
      request.Headers.AcceptEncoding.Add(new StringWithQualityHeaderValue("identity"));

      // With no part file yet, no Range is sent and the server answers with the whole file.
      if (have > 0)
        request.Headers.Range = new RangeHeaderValue(have, null);

      using var stall = CancellationTokenSource.CreateLinkedTokenSource(cancel);
      // Stall ends the request when no data has come for this long. It is set again after every
      // chunk that arrives.
      stall.CancelAfter(DownloadRetry.Stall);

      try
      {
        using var response = await files.SendAsync(request,
          HttpCompletionOption.ResponseHeadersRead, stall.Token).ConfigureAwait(false);

        var content = response.Content.Headers.ContentRange;

        // Answer looks at the status, where the sent range starts and the whole length, against
        // the bytes in hand, and picks the next step.
        var step = DownloadRetry.Answer((int)response.StatusCode,
                                        content?.From, content?.Length, have);
        switch (step)
        {
          case DownloadRetry.Step.Complete:
            // The copy in hand is already the whole file.
            progress(100);
            return;

          case DownloadRetry.Step.Restart:

            // The server won't go on from the copy in hand: start over.
            File.Delete(resume);
            // Once the part file is deleted, the next try starts from 0, and this exception is
            // what gets it retried.
            throw new IOException($"the server didn't continue from {have} bytes ({(int)response.StatusCode}); starting over");

          case DownloadRetry.Step.Stop:
            // An error status throws here. A success status that still doesn't fit a known step
            // throws on the next line.
            response.EnsureSuccessStatusCode();
            throw new HttpRequestException("unexpected answer " + (int)response.StatusCode,
                                           null, response.StatusCode);
        }

        // Anything but Resume means the body is the whole file, so it is written over the part
        // file.
        var ranged = step == DownloadRetry.Step.Resume;

        // The progress is measured against the whole file, not just the part being sent.
        var total = ranged
                 ? content?.Length ?? (have + (response.Content.Headers.ContentLength ?? 0))
                 : response.Content.Headers.ContentLength ?? 0;

        // When the download goes on from a part file, the count starts at the bytes already in
        // hand, so the percentage keeps rising instead of jumping back to 0.
        long done = ranged ? have : 0;

        if (have > 0)
          Log.Info($"update: {Path.GetFileName(url)}: " + (ranged ? $"going on from {Mb(have)}" : "the server sent it whole again"));

        await using var file = new FileStream(resume,
          ranged ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.Read, 81920, true);
        await using var body = await response.Content.ReadAsStreamAsync(stall.Token).ConfigureAwait(false);
        var buffer = new byte[81920];
        // -1 means no percentage has been shown yet, so the first chunk always reports one.
        var shown = -1;

        while (true)
        {
          var n = await body.ReadAsync(buffer.AsMemory(), stall.Token).ConfigureAwait(false);
          if (n == 0)
            break;

          // The bytes go down before they're counted.
          await file.WriteAsync(buffer.AsMemory(0, n), cancel).ConfigureAwait(false);
          done += n;
          Interlocked.Add(ref received, n);

          // Whatever's arriving counts as a sign of life for as long as it's coming.
          stall.CancelAfter(DownloadRetry.Stall);

          // With no known length, no percentage can be given, and the loop just copies until the
          // body ends.
          if (total <= 0)
            continue;

          // For example, 30,000,000 of 120,000,000 bytes gives 25. A server that sends more than
          // it promised can push this past 100, so it is capped.
          var percent = (int)(done * 100 / total);
          if (percent == shown)
            continue;

          shown = percent;
          // Reported only when the whole percentage changes, not on every chunk.
          progress(Math.Min(percent, 100));
        }

        // A body that ran out before the promised length is not the whole file: the copy
        // stays, and the next try goes on from where this one stopped.
        if (total > 0 && done < total)
          throw new IOException($"the connection closed at {done} of {total} bytes");

        // Reached when the length was unknown too, so the caller always sees 100 at the end.
        progress(100);
      }
      catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
      {

        // A stalled connection is reported as a timeout rather than as a cancel.
        throw new TimeoutException($"no data for {DownloadRetry.Stall.TotalSeconds:0} s");
      }
    }

    public async Task<byte[]> DownloadBytes(string url, IDictionary<string, string>? headers, double timeout)
    {
      // The timeout given here isn't used. The texts client has its own timeout of 30 s.
      return await Text(url, headers, r => r.Content.ReadAsByteArrayAsync()).ConfigureAwait(false);
    }

    public async Task<string> DownloadString(string url, IDictionary<string, string>? headers, double timeout)
    {
      return await Text(url, headers, r => r.Content.ReadAsStringAsync()).ConfigureAwait(false);
    }

    static async Task<T> Text<T>(string url, IDictionary<string, string>? headers,
                                 Func<HttpResponseMessage, Task<T>> read)
    {
      // A failure on the way is asked again once. An error answer isn't retried.
      for (var attempt = 1; ; attempt++)
      {
        try
        {
          using var request = Request(url, headers);
          using var response = await texts.SendAsync(request).ConfigureAwait(false);
          response.EnsureSuccessStatusCode();
          return await read(response).ConfigureAwait(false);
        }
        catch (Exception ex) when (attempt < 2 &&
                                   (DownloadRetry.Again(ex) ||
                                    ex is TaskCanceledException))
        {
          // Any query string is dropped before the name is logged.
          Log.Info($"update: {Path.GetFileName(new Uri(url).AbsolutePath)}: {Say(ex)}; asked again in 2 s");
          // The wait for the first retry is used. The message says 2 s, so it assumes Wait(1) is
          // about that long.
          await Task.Delay(DownloadRetry.Wait(1)).ConfigureAwait(false);
        }
      }
    }

    /// <summary>A GET request with Velopack's user agent and the given headers.</summary>
    static HttpRequestMessage Request(string url, IDictionary<string, string>? headers)
    {
      var request = new HttpRequestMessage(HttpMethod.Get, url);
      request.Headers.UserAgent.Add(HttpClientFileDownloader.UserAgent);

      // Headers the caller gives are added as given, without checking, and after the user agent.
      foreach (var (key, value) in headers ?? new Dictionary<string, string>())
        request.Headers.TryAddWithoutValidation(key, value);

      return request;
    }

    /// <summary>The size of the part file, or 0 when there is none or it can't be read.</summary>
    static long Length(string file)
    {
      try
      {
        // If the part file can't be read, it counts as empty, and the next try asks for the whole
        // file.
        return File.Exists(file) ? new FileInfo(file).Length : 0;
      }
      catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
      {
        return 0;
      }
    }

    internal static string Mb(long bytes) =>
      string.Format(CultureInfo.InvariantCulture, "{0:0.0} MB", bytes / 1e6);

    /// <summary>What went wrong, on one line, with paths scrubbed.</summary>
    internal static string Say(Exception e) =>
      LogScrub.Paths(e.GetType().Name + ": " + e.Message.ReplaceLineEndings(" "));
  }
}
