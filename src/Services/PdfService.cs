/*
 * Renders every page of a PDF file into frozen WPF bitmaps through the Windows PDF API, blocking
 * the calling thread on each asynchronous step.
 */
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Data.Pdf;
using Windows.Storage;
using Windows.Storage.Streams;

namespace MemoTree.Services;

/// <summary>Windows.Data.Pdf を使って PDF を BitmapSource のリストに変換する</summary>
public static class PdfService
{
    /// <summary>
    /// PDF の全ページを BitmapSource のリストに変換して返す。
    /// dpi 指定（デフォルト 150dpi）。
    /// </summary>
    public static List<System.Windows.Media.Imaging.BitmapSource> RenderPages(
        string pdfPath, double dpi = 150)
    {
        var result = new List<System.Windows.Media.Imaging.BitmapSource>();

        // StorageFile を取得して PdfDocument を開く
        var file    = StorageFile.GetFileFromPathAsync(pdfPath).GetAwaiter().GetResult();
        var pdfDoc  = PdfDocument.LoadFromFileAsync(file).GetAwaiter().GetResult();

        for (uint i = 0; i < pdfDoc.PageCount; i++)
        {
            using var page = pdfDoc.GetPage(i);

            using var stream = new InMemoryRandomAccessStream();

            var options = new PdfPageRenderOptions
            {
                DestinationWidth = (uint)(page.Size.Width * dpi / 96.0)
            };

            page.RenderToStreamAsync(stream, options).GetAwaiter().GetResult();
            stream.Seek(0);

            var bitmapImage = new System.Windows.Media.Imaging.BitmapImage();
            bitmapImage.BeginInit();
            // OnLoad decodes the whole stream during EndInit, so the stream can be disposed at the
            // end of the iteration. Freeze then lets the bitmap be used from other threads.
            bitmapImage.CacheOption  = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            bitmapImage.StreamSource = stream.AsStream();
            bitmapImage.EndInit();
            bitmapImage.Freeze();

            result.Add(bitmapImage);
        }

        return result;
    }
}
