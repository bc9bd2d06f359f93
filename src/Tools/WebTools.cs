using System;
using System.Diagnostics;
using System.Net.Http;
using System.Threading.Tasks;

namespace CalvoMex.Tools
{
    public static class WebTools
    {
        public static async Task<bool> ValidateUrlWithHttpClient(string url)
        {
            using var client = new HttpClient();
            try
            {
                // HEAD fetches only status and headers; any non-2xx status counts as missing.
                var response = await client.SendAsync(new HttpRequestMessage(HttpMethod.Head, url));
                return response.IsSuccessStatusCode;
            }
            catch (Exception)
            {
                // Malformed URLs and network failures return false rather than throwing.
                return false;
            }
        }

        /// <summary>
        /// Use this function after testing ValidateUrlWithHttpClient if the download is continued based on URL.
        /// This is necessary as for some URLs the HttpClient doesn't work. E.g. NBSlink is a xml.gz file and not working with the httpclient.
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        public static bool URLExists(string url)
        {
            // since we are calling httpclient, we need to make it appear at the min on an other thread to avoid block the UI
            try
            {
                // Running on the thread pool stops the await from resuming on the caller's
                // context, so blocking on Result cannot deadlock a UI thread.
                return Task.Run(async () => await ValidateUrlWithHttpClient(url)).Result;
            }
            catch
            {
                return false;
            }
        }

        public static void LaunchURL(string url)
        {
            try
            {
                // UseShellExecute lets the shell open the URL with its default handler instead of
                // treating it as an executable.
                var ps = new ProcessStartInfo(url)
                {
                    UseShellExecute = true
                };
                _ = Process.Start(ps);
            }
            catch (Exception) { }
        }

        public static void LaunchExe(string exename, string arguments)
        {
            try
            {
                var ps = new ProcessStartInfo(exename, arguments)
                {
                    UseShellExecute = true
                };
                _ = Process.Start(ps);
            }
            catch (Exception) { }
        }
    }
}
