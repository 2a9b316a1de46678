// Stand-in for WPF's PresentationCore imaging classes, which Mono does not have. It decodes and
// renders nothing: an image keeps the bytes it was loaded from, the encoder writes them back.
using System.Collections.Generic;
using System.IO;

namespace System.Windows.Media.Imaging
{
    public enum BitmapCacheOption
    {
        OnLoad,
    }

    public abstract class BitmapSource
    {
        internal byte[] Data = new byte[0];
    }

    public class BitmapImage : BitmapSource
    {
        public BitmapCacheOption CacheOption { get; set; }

        public Stream StreamSource { get; set; }

        public void BeginInit()
        {
        }

        public void EndInit()
        {
            using (MemoryStream ms = new MemoryStream())
            {
                StreamSource.CopyTo(ms);
                Data = ms.ToArray();
            }
        }

        public BitmapImage Clone()
        {
            return new BitmapImage { CacheOption = CacheOption, Data = (byte[])Data.Clone() };
        }
    }

    public class BitmapFrame : BitmapSource
    {
        public static BitmapFrame Create(BitmapSource source)
        {
            return new BitmapFrame { Data = source.Data };
        }
    }

    public class PngBitmapEncoder
    {
        public IList<BitmapFrame> Frames { get; } = new List<BitmapFrame>();

        public void Save(Stream stream)
        {
            stream.Write(Frames[0].Data, 0, Frames[0].Data.Length);
        }
    }
}
