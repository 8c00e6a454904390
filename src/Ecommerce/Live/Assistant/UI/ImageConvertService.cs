/*
 * Turns an image URL into a WPF ImageSource. The bytes are downloaded synchronously, decoded with
 * System.Drawing, re-encoded as PNG into memory and passed to the ImageSource type converter. Any
 * failure, from the request to the decoding, returns null instead of throwing.
 */
using Calabash.Common;
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Drawing;
using System.Drawing.Imaging;

using System.Windows.Media;

namespace Ecommerce.Live.Assistant.UI
{
    [Inject(LifetimeType.Singleton)]
    public class ImageConvertService : IImageConvertService
    {
        public ImageSource GetImageSourceFromUri(string uri)
        {
            try
            {
                using (var client = new HttpClient())
                {
                    // .Result blocks the calling thread until the response arrives.
                    using var rsp = client.GetAsync(uri).Result;
                    using var stream = rsp.Content.ReadAsStreamAsync().Result;
                    MemoryStream ms = new MemoryStream();
                    using Image img = Image.FromStream(stream);
                    img.Save(ms, ImageFormat.Png);
                    // Read back from the start of the saved image.
                    ms.Position = 0;
                    return TypeDescriptor.GetConverter(typeof(System.Windows.Media.ImageSource)).ConvertFrom(ms) as ImageSource;

                }
            }
            catch
            {
                return null;
            }
        }
    }
}
