using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Media.Imaging;
using LogHandler;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Helpers shared by the tests: temporary folders, images, waiting and the error log.
    /// </summary>
    public static class Station
    {
        public static string NewFolder()
        {
            string path = Path.Combine(Path.GetTempPath(), "station-tests", Guid.NewGuid().ToString("N")) + "/";
            Directory.CreateDirectory(path);
            return path;
        }

        public static BitmapImage Image(int size, byte fill)
        {
            BitmapImage img = new BitmapImage();
            img.BeginInit();
            img.CacheOption = BitmapCacheOption.OnLoad;
            img.StreamSource = new MemoryStream(Enumerable.Repeat(fill, size).ToArray());
            img.EndInit();
            return img;
        }

        public static byte[] Png(BitmapSource img)
        {
            PngBitmapEncoder encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(img));
            using (MemoryStream ms = new MemoryStream())
            {
                encoder.Save(ms);
                return ms.ToArray();
            }
        }

        public static bool WaitFor(Func<bool> condition, int seconds = 15)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (!Holds(condition))
            {
                if (sw.Elapsed.TotalSeconds > seconds)
                    return false;
                Thread.Sleep(100);
            }
            return true;
        }

        /// <summary>
        /// The scan thread changes the lists while they are read; such a read is tried again.
        /// </summary>
        private static bool Holds(Func<bool> condition)
        {
            try
            {
                return condition();
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }

        /// <summary>
        /// The error log lines that contain the text, from every log file of the folder.
        /// </summary>
        public static string[] LogLines(string text)
        {
            ErrorLog.Instance.CheckAndCreateFolder();
            string folder = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "/ELVABEX/ELVABEX IP Rating Data/Logs/Errorlogs/";
            return Directory.GetFiles(folder).SelectMany(File.ReadAllLines).Where(l => l.Contains(text)).ToArray();
        }
    }
}
