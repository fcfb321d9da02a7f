// Stand-in for the TV host's SDK, which can't be had here: an image fetched over HTTP. The
// constructor throws when the fetch fails; SaveToFile writes exactly the fetched bytes.
using System.IO;
using System.Net.Http;

namespace Tizen.TV.FLUX
{
    public class ImageBuffer
    {
        private static readonly HttpClient client = new HttpClient();
        private readonly byte[] bytes;

        public ImageBuffer(string url)
        {
            using (HttpResponseMessage response = client.GetAsync(url).GetAwaiter().GetResult())
            {
                response.EnsureSuccessStatusCode();
                bytes = response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
            }
        }

        public void SaveToFile(string fileName)
        {
            File.WriteAllBytes(fileName, bytes);
        }
    }
}
