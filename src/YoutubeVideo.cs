/*
 * Fetches a video page as UTF-8 text and pulls a download link, title and description out of the
 * raw HTML with regular expressions. Any failure returns whatever fields were set so far.
 */
using System;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;

public class YoutubeVideo
{
    public struct FileInfo
    {
        public string Url;
        public string Title;
        public string Description;
    }
    public FileInfo FindFlv(string Url)
    {
        Stream s = null;
        StreamReader sr = null;
        FileInfo VideoInfo = new FileInfo();
        try
        {
            WebClient wc = new WebClient();
            s = wc.OpenRead(Url);
            sr = new StreamReader(s, System.Text.Encoding.UTF8, false);
            string h = sr.ReadToEnd();

            // Matches from just after "watch_fullscreen" to the last point on that line preceded
            // by "title", giving the query fragment.
            string u = Regex.Match(h, "\\b(?<=watch_fullscreen).*\\b(?<=title)").ToString();

            // Dropping the leading "?" lets the fragment follow the "?" already in the base URL.
            VideoInfo.Url = "http://www.youtube.com/get_video?" + u.Replace("?video_id=", "video_id=");
            // Takes the text between title tags on one line; lowercasing first lets the prefix
            // removal ignore case.
            VideoInfo.Title = Regex.Match(h, "(?<=<(title)>).*(?=<\\/\\1>)").ToString().ToLower().Replace("youtube - ", "");
            VideoInfo.Description = Regex.Match(h, "(?<=span\\sid=\"vidDescRemain\">).*\\b(?<=/span)\\b").ToString().Replace("</span", "").Replace("<br/>", "\r\n").Replace("<br>", "\r\n");

            return VideoInfo;
        }
        catch (Exception)
        {
            return VideoInfo;
        }
        finally
        {
            if (sr != null)
                sr.Close();
            if (s != null)
                s.Close();
        }
    }
}
