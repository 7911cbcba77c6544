/*
 * Declares image operations: reading an image's size from a source string and producing resized or
 * centered image streams.
 */
using System.IO;
using Xamarin.Forms;

namespace Sign.Services
{
    public interface IImageService
    {
        Size GetImageSize(string src);

        Stream ResizeImage(Stream image, int maxWidth, int maxHeight);

        Stream CenterImage(Stream image, int width, int height);
    }
}
