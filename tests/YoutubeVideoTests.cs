/*
 * Tests FindFlv against a canned watch page served by LocalServer, and against a loopback port
 * where nothing answers.
 */
using System.Text;
using Xunit;

public class YoutubeVideoTests
{
    [Fact]
    public void FindFlvReadsUrlTitleAndDescriptionFromThePage()
    {
        string page = "<html><head><title>YouTube - My First Clip</title></head><body>\n"
            + "<script>var fullscreenUrl = '/watch_fullscreen?video_id=abc123&t=tok9&title=My First Clip';</script>\n"
            + "<span id=\"vidDescRemain\">Line one<br/>Line two<br>Line three</span>\n</body></html>";
        using (LocalServer server = new LocalServer(c =>
        {
            byte[] b = Encoding.UTF8.GetBytes(page);
            c.Response.OutputStream.Write(b, 0, b.Length);
        }))
        {
            YoutubeVideo.FileInfo info = new YoutubeVideo().FindFlv(server.Url + "watch?v=abc123");
            // The video_id and t values are taken from fullscreenUrl and placed on a get_video URL
            // that ends at "&title".
            Assert.Equal("http://www.youtube.com/get_video?video_id=abc123&t=tok9&title", info.Url);
            // Expected lowercased and without the "YouTube - " prefix.
            Assert.Equal("my first clip", info.Title);
            // Both the <br/> and <br> forms become CRLF.
            Assert.Equal("Line one\r\nLine two\r\nLine three", info.Description);
        }
    }

    [Fact]
    public void FindFlvWhereNothingAnswersReturnsEmptyFields()
    {
        // Nothing listens on port 1, and the test expects empty fields instead of an exception.
        YoutubeVideo.FileInfo info = new YoutubeVideo().FindFlv("http://127.0.0.1:1/watch?v=x");
        Assert.True(string.IsNullOrEmpty(info.Url + info.Title + info.Description));
    }
}
