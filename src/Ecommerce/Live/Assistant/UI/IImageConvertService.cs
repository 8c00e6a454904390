using System.Windows.Media;

namespace Ecommerce.Live.Assistant.UI
{
    interface IImageConvertService
    {
        /// <summary>
        /// The image at the address, or null when it cannot be loaded.
        /// </summary>
        ImageSource GetImageSourceFromUri(string uri);
    }
}
