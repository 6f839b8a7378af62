/*
 * Declares downloading a URL's bytes within a given timeout.
 */
namespace ThreeDML.Db.SFS;

internal interface IWebDownloader
{
    byte[] DownloadWithTimeout(string url, int timeout);
}
