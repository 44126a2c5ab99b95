/*
 * Tests FileDownload against a loopback LocalServer. The server sends 300,000 seeded random bytes
 * into a uniquely named temp .flv file, which Dispose deletes. Serve answers both plain and
 * open-ended Range requests and can pace its writes. Run subscribes to DownloadCompleted, starts
 * the download, waits up to 20 seconds and returns the success flag. The tests cover a whole
 * transfer, resuming a partial file, pause and restart, an early-closed connection, Basic
 * authentication and speed reporting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Xunit;

public class FileDownloadTests : IDisposable
{
    private byte[] mSource = new byte[300000];
    private string mFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".flv");
    /// <summary>
    /// Milliseconds slept after each 16 KB write; tests raise it so Pause can land mid-transfer and
    /// speed samples have time to accumulate.
    /// </summary>
    private int mPace = 0;
    /// <summary>
    /// The Range header from the most recent Serve call, or null; the resume test checks it.
    /// </summary>
    private string mRange;

    public FileDownloadTests()
    {
        // The fixed seed gives the same content on every run.
        new Random(7).NextBytes(mSource);
    }

    public void Dispose()
    {
        File.Delete(mFile);
    }

    /// <summary>
    /// Sends mSource, or its rest for a Range request, in 16 KB pieces with mPace ms between them.
    /// </summary>
    private void Serve(HttpListenerContext c)
    {
        mRange = c.Request.Headers["Range"];
        // Drops "bytes=" and the trailing dash, so "bytes=100000-" gives 100000; only the
        // open-ended form is understood.
        int from = mRange == null ? 0 : int.Parse(mRange.Substring(6).TrimEnd('-'));
        if (mRange != null)
        {
            c.Response.StatusCode = 206;
            c.Response.AddHeader("Content-Range", "bytes " + from + "-" + (mSource.Length - 1) + "/" + mSource.Length);
        }
        c.Response.ContentLength64 = mSource.Length - from;
        // 300000 bytes go out as 18 full 16384-byte pieces plus a final 5088-byte piece.
        for (int i = from; i < mSource.Length; i += 16384)
        {
            c.Response.OutputStream.Write(mSource, i, Math.Min(16384, mSource.Length - i));
            Thread.Sleep(mPace);
        }
    }

    private bool Run(FileDownload d)
    {
        bool ok = false;
        ManualResetEvent done = new ManualResetEvent(false);
        d.DownloadCompleted += b => { ok = b; done.Set(); };
        d.Start();
        // Fails the test after 20 seconds instead of letting it hang.
        Assert.True(done.WaitOne(20000), "DownloadCompleted was not raised");
        return ok;
    }

    [Fact]
    public void DownloadArrivesWholeAndReportsSizeAndProgress()
    {
        List<long> sizes = new List<long>();
        List<int> progress = new List<int>();
        using (LocalServer server = new LocalServer(Serve))
        {
            FileDownload d = new FileDownload(server.Url + "a.flv", mFile);
            d.Size += n => sizes.Add(n);
            d.Progress += p => progress.Add(p);
            Assert.True(Run(d));
        }
        Assert.Equal(mSource, File.ReadAllBytes(mFile));
        // Requires that at least one Size report equals the full 300000.
        Assert.Contains(mSource.Length, sizes);
        Assert.Equal(100, progress[progress.Count - 1]);
    }

    [Fact]
    public void PartialFileIsResumedWithARangeRequest()
    {
        // Leaves the first 100000 bytes on disk as the partial file.
        using (FileStream f = File.Create(mFile))
            f.Write(mSource, 0, 100000);
        using (LocalServer server = new LocalServer(Serve))
        {
            Assert.True(Run(new FileDownload(server.Url + "a.flv", mFile)));
        }
        // The resume asked for exactly the bytes after the partial length.
        Assert.Equal("bytes=100000-", mRange);
        Assert.Equal(mSource, File.ReadAllBytes(mFile));
        // A server that ignores Range sends the whole file, which must replace the partial one.
        using (FileStream f = File.Open(mFile, FileMode.Open))
            f.SetLength(100000);
        // This handler ignores Range and answers 200 with the whole body.
        using (LocalServer server = new LocalServer(c => { c.Response.ContentLength64 = mSource.Length; c.Response.OutputStream.Write(mSource, 0, mSource.Length); }))
        {
            Assert.True(Run(new FileDownload(server.Url + "a.flv", mFile)));
        }
        Assert.Equal(mSource, File.ReadAllBytes(mFile));
    }

    [Fact]
    public void PauseStopsTheDownloadAndStartResumesIt()
    {
        // 19 pieces at 20 ms each take about 380 ms, long enough for a pause to arrive early.
        mPace = 20;
        bool paused = false;
        using (LocalServer server = new LocalServer(Serve))
        {
            FileDownload d = new FileDownload(server.Url + "a.flv", mFile);
            // The flag makes the pause happen only once, so the second Run is left to finish.
            d.Received += n => { if (n > 0 && !paused) { paused = true; d.Pause = true; } };
            Assert.False(Run(d));
            Assert.True(new System.IO.FileInfo(mFile).Length < mSource.Length);
            // The same object is started again and resumes through a Range request.
            Assert.True(Run(d));
        }
        Assert.Equal(mSource, File.ReadAllBytes(mFile));
    }

    [Fact]
    public void TransferClosedEarlyEndsAsFailure()
    {
        using (LocalServer server = new LocalServer(c =>
        {
            c.Response.ContentLength64 = mSource.Length;
            // Announces 300000 bytes, sends 50000, then Abort cuts the connection.
            c.Response.OutputStream.Write(mSource, 0, 50000);
            c.Response.Abort();
        }))
        {
            FileDownload d = new FileDownload(server.Url + "a.flv", mFile);
            Assert.False(Run(d));
            Assert.True(d._Error);
        }
    }

    [Fact]
    public void CredentialsAreSentWhenTheServerAsksForBasicAuth()
    {
        string auth = null;
        using (LocalServer server = new LocalServer(c =>
        {
            // A request without credentials gets a 401 challenge; only the retry that carries
            // Authorization is served.
            if (c.Request.Headers["Authorization"] == null)
            {
                c.Response.StatusCode = 401;
                c.Response.AddHeader("WWW-Authenticate", "Basic realm=\"videos\"");
                return;
            }
            // Strips "Basic " and decodes the base64 "user:password" pair.
            auth = Encoding.UTF8.GetString(Convert.FromBase64String(c.Request.Headers["Authorization"].Substring(6)));
            Serve(c);
        }))
        {
            Assert.True(Run(new FileDownload(server.Url + "a.flv", mFile, "tester", "secret")));
        }
        Assert.EndsWith("tester:secret", auth);
        Assert.Equal(mSource, File.ReadAllBytes(mFile));
    }

    [Fact]
    public void SpeedIsReportedInKbAndResetAtTheEnd()
    {
        // With 80 ms between 19 pieces the transfer lasts about 1.5 s, so several speed values are
        // reported.
        mPace = 80;
        List<string> speeds = new List<string>();
        using (LocalServer server = new LocalServer(Serve))
        {
            FileDownload d = new FileDownload(server.Url + "a.flv", mFile);
            d.Speed += s => speeds.Add(s);
            Assert.True(Run(d));
        }
        // The first report must be a positive whole number followed by " kb"; the final one is "0
        // KB".
        Assert.Matches("^[1-9][0-9]* kb$", speeds[0]);
        Assert.Equal("0 KB", speeds[speeds.Count - 1]);
    }
}
