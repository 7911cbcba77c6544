/*
 * Downloads a document over HTTP into a local file, with the address passed through
 * FSMOnline.ServerUrl first.
 */
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace Sign.Services.FileDownload
{
    /// <summary>
    /// Downloads a job's document into a local file.
    /// </summary>
    public static class FileDownloader
    {
        static readonly HttpClient client = new HttpClient();

        public static async Task DownloadAsync(string url, string filePath)
        {
            LoggingService.Log("FileDownloader.DownloadAsync: " + url);
            using (var response = await client.GetAsync(FSMOnline.ServerUrl(url)))
            {
                // Throws before the target file is touched, so an earlier file at that path is
                // kept on an HTTP error.
                response.EnsureSuccessStatusCode();
                using (var file = File.Create(filePath))
                    await response.Content.CopyToAsync(file);
            }
        }
    }
}
