// Stand-in for Silverlight's media types; images carry their bytes, nothing is rendered (Windows Phone runtime stand-in).
using System;
using System.Globalization;
using System.IO;

namespace System.Windows
{
    /// <summary>
    /// Font, color, brush and bitmap types that only hold values. Nothing is drawn or decoded, so
    /// bitmaps keep their encoded bytes, and a BitmapImage's pixel size stays 0, whereas
    /// Silverlight gives the decoded size.
    /// </summary>
    public struct FontWeight
    {
        internal string Name;
        public override string ToString() { return Name ?? "Normal"; }
    }

    public static class FontWeights
    {
        public static FontWeight Normal { get { return new FontWeight { Name = "Normal" }; } }
        public static FontWeight Bold { get { return new FontWeight { Name = "Bold" }; } }
        public static FontWeight SemiBold { get { return new FontWeight { Name = "SemiBold" }; } }
    }

    public struct FontStyle
    {
        internal string Name;
        public override string ToString() { return Name ?? "Normal"; }
    }

    public static class FontStyles
    {
        public static FontStyle Normal { get { return new FontStyle { Name = "Normal" }; } }
        public static FontStyle Italic { get { return new FontStyle { Name = "Italic" }; } }
    }
}

namespace System.Windows.Media
{
    public enum Stretch { None, Fill, Uniform, UniformToFill }

    public class FontFamily
    {
        public FontFamily(string familyName) { Source = familyName; }
        public string Source { get; private set; }
    }

    public struct Color
    {
        public byte A, R, G, B;
        public static Color FromArgb(byte a, byte r, byte g, byte b) { return new Color { A = a, R = r, G = g, B = b }; }

        internal static Color Parse(string text)
        {
            if (text.StartsWith("#"))
            {
                var hex = text.Substring(1);
                if (hex.Length == 6) hex = "FF" + hex;
                uint v = uint.Parse(hex, NumberStyles.HexNumber);
                return FromArgb((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
            }
            var named = typeof(Colors).GetProperty(text);
            return named != null ? (Color)named.GetValue(null) : Colors.Transparent;
        }
    }

    public static class Colors
    {
        public static Color Transparent { get { return Color.FromArgb(0, 255, 255, 255); } }
        public static Color White { get { return Color.FromArgb(255, 255, 255, 255); } }
        public static Color Black { get { return Color.FromArgb(255, 0, 0, 0); } }
        public static Color Red { get { return Color.FromArgb(255, 255, 0, 0); } }
        public static Color Gray { get { return Color.FromArgb(255, 128, 128, 128); } }
        public static Color Orange { get { return Color.FromArgb(255, 255, 165, 0); } }
    }

    public abstract class Brush : DependencyObject
    {
        public double Opacity { get; set; } = 1;
    }

    public class SolidColorBrush : Brush
    {
        public SolidColorBrush() { }
        public SolidColorBrush(Color color) { Color = color; }
        public Color Color { get; set; }
    }


    public abstract class Transform : DependencyObject { }
    public abstract class ImageSource : DependencyObject { }
}

namespace System.Windows.Media.Imaging
{
    [Flags]
    public enum BitmapCreateOptions { None = 0, DelayCreation = 2, IgnoreImageCache = 8, BackgroundCreation = 16 }

    /// <summary>An image: its bytes, no pixels.</summary>
    public abstract class BitmapSource : ImageSource
    {
        internal byte[] Bytes;
        public int PixelWidth { get; internal set; }
        public int PixelHeight { get; internal set; }

        public void SetSource(Stream streamSource)
        {
            var memory = new MemoryStream();
            streamSource.CopyTo(memory);
            Bytes = memory.ToArray();
            SourceSet();
        }

        internal virtual void SourceSet() { }
    }

    public sealed class BitmapImage : BitmapSource
    {
        Uri uriSource;

        public BitmapImage() { }
        public BitmapImage(Uri uriSource) { UriSource = uriSource; }

        public BitmapCreateOptions CreateOptions { get; set; }
        public event EventHandler<RoutedEventArgs> ImageOpened;
        public event EventHandler<ExceptionRoutedEventArgs> ImageFailed;

        /// <summary>Opens the uri as the phone would: a resource of the app or a file of the device; web images are fetched.</summary>
        public Uri UriSource
        {
            get { return uriSource; }
            set
            {
                uriSource = value;
                Bytes = null;
                if (value == null) return;
                if (value.IsAbsoluteUri && (value.Scheme == "http" || value.Scheme == "https"))
                {
                    var uri = value;
                    System.Threading.Tasks.Task.Run(async () =>
                    {
                        try
                        {
                            using (var client = new System.Net.Http.HttpClient())
                            {
                                var bytes = await client.GetByteArrayAsync(uri);
                                Deployment.Current.Dispatcher.BeginInvoke(() =>
                                {
                                    if (uriSource != uri) return;
                                    Bytes = bytes;
                                    ImageOpened?.Invoke(this, new RoutedEventArgs());
                                });
                            }
                        }
                        catch (Exception e)
                        {
                            Deployment.Current.Dispatcher.BeginInvoke(() => ImageFailed?.Invoke(this, new ExceptionRoutedEventArgs { ErrorException = e }));
                        }
                    });
                    return;
                }
                // When no resource is found, the image stays empty and no ImageFailed is raised,
                // whereas Silverlight raises ImageFailed for a source it cannot load.
                var info = Application.GetResourceStream(value);
                if (info != null)
                {
                    using (info.Stream) SetSource(info.Stream);
                }
            }
        }

        internal override void SourceSet()
        {
            // Raised later, as the phone does once the image is decoded: handlers added right after it is made get it.
            Deployment.Current.Dispatcher.BeginInvoke(() => ImageOpened?.Invoke(this, new RoutedEventArgs()));
        }
    }


    public sealed class WriteableBitmap : BitmapSource
    {
        public WriteableBitmap(int pixelWidth, int pixelHeight) { PixelWidth = pixelWidth; PixelHeight = pixelHeight; }
        public WriteableBitmap(BitmapSource source) { Bytes = source?.Bytes; PixelWidth = source?.PixelWidth ?? 0; PixelHeight = source?.PixelHeight ?? 0; }

        /// <summary>Takes the image shown by an Image element.</summary>
        public WriteableBitmap(UIElement element, Transform transform)
        {
            // Silverlight renders the element with the transform into the bitmap. This stub only
            // copies the bytes of an Image's bitmap, ignores the transform and leaves the pixel
            // size at 0.
            var source = (element as Controls.Image)?.Source as BitmapSource;
            Bytes = source?.Bytes;
        }

    }

    public static class Extensions
    {
        /// <summary>Writes the image's bytes (no re-encoding: there is no renderer).</summary>
        public static void SaveJpeg(this WriteableBitmap bitmap, Stream targetStream, int targetWidth, int targetHeight, int orientation, int quality)
        {
            // Silverlight encodes a JPEG at the given size and quality. Here the size, orientation
            // and quality arguments are all ignored.
            if (bitmap.Bytes != null) targetStream.Write(bitmap.Bytes, 0, bitmap.Bytes.Length);
        }

    }
}
