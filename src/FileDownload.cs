/*
 * Downloads a URL into a local file on a background thread, and resumes from the file's current
 * length when the server honours a byte range. Start creates the thread that runs Download.
 * Download sends the request and opens the file to create or append. It then reads 1 MiB chunks in
 * a loop until the expected total is reached, the abort flag is set, or too many empty reads occur
 * in a row. After each chunk UpdateStats raises the size, received and progress events and pumps
 * messages, so a one-second Forms timer can report speed. Cleanup then raises DownloadCompleted.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;

/// <summary>
/// Downloads SourceUrl into DestinationFile on a background thread, appending to any bytes already
/// in the file (written anew when the server ignores the range), and reports size, bytes received,
/// progress and speed through events raised on that thread.
/// </summary>
public class FileDownload
{

    public string _SourceUrl = "";
    public string _DestFile = "";
    public int _SourceSize = 0;
    public int _TargetSize = 0;
    /// <summary>
    /// Chunk size for each read, 1 MiB, and also the length of the read buffer.
    /// </summary>
    public int _Buffer = 1048576;
    /// <summary>
    /// Bytes received since the last speed tick; SpeedTimer_Tick turns this into a rate and then
    /// resets it.
    /// </summary>
    public int _SizeAcc = 0;
    /// <summary>
    /// Counts consecutive reads that returned no data; any non-empty read resets it to zero.
    /// </summary>
    public int _RetryCNT = 0;
    public int _MaxRetry = 5;
    /// <summary>
    /// The read loop polls this after every chunk; Abort and the Pause setter both set it, and
    /// Start clears it.
    /// </summary>
    public bool _Abort = false;
    public bool ReturnValue = false;
    public bool _Error = false;
    public Thread thrDownload;
    public DateTime _Time_After;
    public DateTime _time_before;
    public string _UserName = "";
    public string _Password = "";
    public FileDownload()
    {
        this._SourceUrl = "";
        this._DestFile = "";
        this._UserName = "";
        this._Password = "";
    }

    public FileDownload(string sUrl)
    {
        this._SourceUrl = sUrl;
        this._DestFile = "";
        this._UserName = "";
        this._Password = "";
    }

    public FileDownload(string sUrl, string sDestFile)
    {
        this._SourceUrl = sUrl;
        this._DestFile = sDestFile;
    }

    public FileDownload(string sUrl, string sDestFile, string sUser, string sPassword)
    {
        this._SourceUrl = sUrl;
        this._DestFile = sDestFile;
        this._UserName = sUser;
        this._Password = sPassword;
    }

    public delegate void DownloadCompletedEventHandler(bool bSuccess);
    public delegate void ProgressEventHandler(int iProgress);
    public delegate void ReceivedEventHandler(long iBytes);
    public delegate void SizeEventHandler(long iBytes);
    public delegate void SpeedEventHandler(string sKb);

    /// <summary>
    /// Handlers are added and removed under a lock on this instance, while the download thread
    /// invokes the field directly, so every handler runs on that background thread.
    /// </summary>
    private DownloadCompletedEventHandler DownloadCompletedEvent;
    public event DownloadCompletedEventHandler DownloadCompleted
    {
        add
        {
            lock (this)
            {
                DownloadCompletedEvent = (DownloadCompletedEventHandler)System.Delegate.Combine(DownloadCompletedEvent, value);
            }
        }
        remove
        {
            lock (this)
            {
                DownloadCompletedEvent = (DownloadCompletedEventHandler)System.Delegate.Remove(DownloadCompletedEvent, value);
            }
        }
    }
    private SpeedEventHandler SpeedEvent;
    public event SpeedEventHandler Speed
    {
        add
        {
            lock (this)
            {
                SpeedEvent = (SpeedEventHandler)System.Delegate.Combine(SpeedEvent, value);
            }
        }
        remove
        {
            lock (this)
            {
                SpeedEvent = (SpeedEventHandler)System.Delegate.Remove(SpeedEvent, value);
            }
        }
    }
    private ProgressEventHandler ProgressEvent;
    public event ProgressEventHandler Progress
    {
        add
        {
            lock (this)
            {
                ProgressEvent = (ProgressEventHandler)System.Delegate.Combine(ProgressEvent, value);
            }
        }
        remove
        {
            lock (this)
            {
                ProgressEvent = (ProgressEventHandler)System.Delegate.Remove(ProgressEvent, value);
            }
        }
    }
    private ReceivedEventHandler ReceivedEvent;
    public event ReceivedEventHandler Received
    {
        add
        {
            lock (this)
            {
                ReceivedEvent = (ReceivedEventHandler)System.Delegate.Combine(ReceivedEvent, value);
            }
        }
        remove
        {
            lock (this)
            {
                ReceivedEvent = (ReceivedEventHandler)System.Delegate.Remove(ReceivedEvent, value);
            }
        }
    }
    private SizeEventHandler SizeEvent;
    public event SizeEventHandler Size
    {
        add
        {
            lock (this)
            {
                SizeEvent = (SizeEventHandler)System.Delegate.Combine(SizeEvent, value);
            }
        }
        remove
        {
            lock (this)
            {
                SizeEvent = (SizeEventHandler)System.Delegate.Remove(SizeEvent, value);
            }
        }
    }
    public string UserName
    {
        get { return _UserName; }
        set { _UserName = value; }
    }
    public string PassWord
    {
        get { return _Password; }
        set { _Password = value; }
    }

    public string SourceUrl
    {
        get { return _SourceUrl; }
        set { _SourceUrl = value; }
    }
    public string DestinationFile
    {
        get { return _DestFile; }
        set { _DestFile = value; }
    }

    /// <summary>
    /// Setting this to true stops the running loop just as Abort does. A later Start sends a new
    /// request that continues from the file's length.
    /// </summary>
    public bool Pause
    {
        get { return _Abort; }
        set { _Abort = value; }
    }

    /// <summary>
    /// Runs once per second while Download pumps messages. Whole kilobytes since the last tick are
    /// divided by the elapsed seconds: for example, 2,097,152 bytes over 2 s gives 2048 / 2 = "1024
    /// kb". If formatting or the handler throws, "0 kb" is sent instead.
    /// </summary>
    private void SpeedTimer_Tick(System.Object sender, System.EventArgs e)
    {
        try
        {
            _Time_After = DateTime.Now;
            TimeSpan span = _Time_After.Subtract(_time_before);
            if (SpeedEvent != null)
            {
                SpeedEvent(Microsoft.VisualBasic.Strings.Format(_SizeAcc / 1024 / span.TotalSeconds, "#######0") + " kb");
            }
        }
        catch (Exception)
        {
            if (SpeedEvent != null)
            {
                SpeedEvent("0 kb");
            }
        }
        // Reset after every tick, so each rate covers only the interval since the previous tick.
        _SizeAcc = 0;
        _time_before = _Time_After;
    }

    /// <summary>
    /// Each call creates a new background thread, so the download does not keep the process alive
    /// when the application exits.
    /// </summary>
    public void Start()
    {
        _Abort = false;
        thrDownload = new Thread(Download);
        thrDownload.IsBackground = true;
        thrDownload.Start();
    }

    public void Abort()
    {
        _Abort = true;
    }

    public void Download()
    {
        WebRequest mRequest = null;
        WebResponse mResponse = null;
        FileStream mFileStream = null;
        Stream mStream = null;
        System.Windows.Forms.Timer SpeedTimer = new System.Windows.Forms.Timer();

        try
        {
            mRequest = WebRequest.Create(_SourceUrl);
            // The 30-second limit applies to obtaining the response.
            mRequest.Timeout = 30000;

            if (System.IO.File.Exists(_DestFile))
            {
                FileInfo f = new FileInfo(_DestFile);
                // A zero-length file requests no range.
                if (f.Length > 0)
                {
                    // Convert.ToInt32 throws OverflowException for a file of 2 GiB or more, and
                    // the outer catch turns that into an error.
                    _TargetSize = Convert.ToInt32(f.Length);
                    // Ask only for the rest, so the server answers 206 with Content-Range.
                    ((HttpWebRequest)mRequest).AddRange(_TargetSize);
                }
            }
            if (_UserName.Length > 0)
            {
                NetworkCredential oCreds = new NetworkCredential(_UserName, _Password);
                // The credentials use the lowercase host name as their domain.
                oCreds.Domain = mRequest.RequestUri.Host.ToLower();
                mRequest.Credentials = oCreds;
            }
            mResponse = mRequest.GetResponse();
            // The header check is a plain substring search over the text of all response headers.
            if (!mResponse.Headers.ToString().Contains("Content-Range") && _TargetSize != 0)
            {
                ReturnValue = true;
                // The server ignored the range and sends the whole file, so it is written anew.
                _TargetSize = 0;
            }
            // Example: 400 bytes already on disk and a reply carrying Content-Range and
            // Content-Length 600 give a total of 1000. If the header is absent, GetValues returns
            // null, the indexing throws, and the catch marks an error.
            string[] cl_header = mResponse.Headers.GetValues("Content-Length");
            // The whole size counts the partial file's bytes too.
            _SourceSize = _TargetSize + Convert.ToInt32(cl_header[0]);
            mStream = mResponse.GetResponseStream();
            // File.Create truncates, so a fresh download or an ignored range overwrites the old
            // bytes; otherwise new bytes go after the existing ones.
            if (!System.IO.File.Exists(_DestFile) || _TargetSize == 0)
            {
                mFileStream = System.IO.File.Create(_DestFile);
            }
            else
            {
                mFileStream = System.IO.File.Open(_DestFile, FileMode.Append, FileAccess.Write, FileShare.Write);
            }
            int BufferLeft = _Buffer;
            byte[] mBuffer = new byte[_Buffer];
            // This Forms timer fires only while the thread processes messages, which UpdateStats
            // does with Application.DoEvents after every chunk.
            SpeedTimer.Tick += SpeedTimer_Tick;
            SpeedTimer.Interval = 1000;
            // Mono starts a timer only on a thread that already has a message queue.
            Application.DoEvents();
            _time_before = DateTime.Now;
            SpeedTimer.Enabled = true;
            while (true)
            {
                // Read may return fewer bytes than the buffer holds; zero means no more data
                // arrived.
                BufferLeft = mStream.Read(mBuffer, 0, _Buffer);
                mFileStream.Write(mBuffer, 0, BufferLeft);
                // _TargetSize holds the running total including any resumed bytes, which is what
                // Received and Progress report.
                _TargetSize += BufferLeft;
                _SizeAcc += BufferLeft;

                UpdateStats();

                if (BufferLeft > 0)
                {
                    BufferLeft = _Buffer;
                    _RetryCNT = 0;
                }
                else if (_TargetSize >= _SourceSize)
                {
                    ReturnValue = true;
                    break;
                }
                else if (_RetryCNT > _MaxRetry)
                {
                    _Abort = true;
                    _Error = true;
                }
                else
                {
                    _RetryCNT += 1;
                }

                // Checked after every chunk, so an abort takes effect within one read.
                if (_Abort)
                {
                    ReturnValue = false;
                    break;
                }
            }
        }
        catch (Exception)
        {
            // Any failure, from creating the request to writing the file, only sets this flag. The
            // cleanup and completion events below still run, with ReturnValue left as it was.
            _Error = true;
        }

        // Resources are released in this order: timer stopped, file closed, then response stream,
        // response and request.
        if (SpeedTimer != null)
        {
            SpeedTimer.Enabled = false;
            SpeedTimer = null;
        }
        if (mFileStream != null)
        {
            mFileStream.Close();
            mFileStream = null;
        }
        if (mStream != null)
        {
            mStream.Close();
            mStream = null;
        }
        if (mResponse != null)
        {
            mResponse.Close();
            mResponse = null;
        }
        if (mRequest != null)
        {
            mRequest.Abort();
            mRequest = null;
        }
        // The final speed reset and the completion notification are raised on every exit path,
        // including after an exception.
        if (SpeedEvent != null)
        {
            SpeedEvent("0 KB");
        }
        if (DownloadCompletedEvent != null)
        {
            DownloadCompletedEvent(ReturnValue);
        }
    }

    /// <summary>
    /// Reports the total size, the bytes so far and the percentage, ignoring any handler exception.
    /// It then pumps the thread's messages so the speed timer can tick.
    /// </summary>
    private void UpdateStats()
    {
        try
        {
            if (SizeEvent != null)
            {
                SizeEvent(_SourceSize);
            }
            if (ReceivedEvent != null)
            {
                ReceivedEvent(_TargetSize);
            }
            if (ProgressEvent != null)
            {
                // The cast to long keeps bytes × 100 from overflowing int on files above about 21
                // MB; for example, 500,000 of 2,000,000 bytes gives 25. A zero total throws, and
                // the empty catch swallows it.
                ProgressEvent((int)((long)_TargetSize * 100 / _SourceSize));
            }
        }
        catch (Exception)
        {
        }
        Application.DoEvents();
    }
}
