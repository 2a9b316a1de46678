/*
 * Writes one test result as an XML file holding a header (test settings, identifiers, outcome) and
 * the list of measurements. The file goes into a per-day folder under the local results path, and
 * a second copy goes under the shared results path when that path exists. One lazily created
 * instance is exposed. A static lock serializes writes so that concurrent calls cannot choose the
 * same file name. Failures are logged instead of being thrown.
 */
using System;
using LogHandler;
using Model;
using Model.Test;
using Model.Test.Result;
using System.Threading.Tasks;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace XmlHandler
{
    public sealed class XmlSer
    {
        private static volatile XmlSer instance = null;
        private static object lockInstance = new object();
        private static readonly object writinglocker = new object();

        public static XmlSer Instance
        {
            get
            {
                // Double-checked locking: the volatile field lets this unlocked path see only a
                // fully built instance, and the re-check inside the lock stops two threads that
                // both saw null from each creating one.
                if (instance != null) return instance;
                lock (lockInstance)
                {
                    if (instance == null)
                    {
                        instance = new XmlSer();
                    }
                }
                return instance;
            }
        }

        private XmlSer() { }

        public async void Serialize(TestResult data)
        {
            // Yielding here hands control back to the caller, so the file work below runs after
            // the caller has moved on.
            await Task.Delay(1);
            // The lock covers both the free-name search and the saves, so no other call can take a
            // name between its check and its write.
            lock (writinglocker)
            {
                try
                {
                    // The day folder is named day-month-year with dashes. The trailing slash lets
                    // the file name be appended directly.
                    string fileNameInDateFolder = Settings.LocalVacuumResultsPath + DateTime.Now.ToString("dd-MM-yyyy") + "/";
                    string fileNameInDateFolder2 = Settings.DropboxVacuumResultsPath + DateTime.Now.ToString("dd-MM-yyyy") + "/";

                    // Characters that Path rejects in file names are dropped from the Id text
                    // before ".xml" is added.
                    string fileName = new string(data.Header.Id.ToString().Where(c => !Path.GetInvalidFileNameChars().Contains(c)).ToArray()) + ".xml";

                    if (!Directory.Exists(fileNameInDateFolder))
                    {
                        Directory.CreateDirectory(fileNameInDateFolder);
                    }

                    if (Directory.Exists(Settings.DropboxVacuumResultsPath))
                    {
                        if (!Directory.Exists(fileNameInDateFolder2))
                        {
                            Directory.CreateDirectory(fileNameInDateFolder2);
                        }

                        // Underscores are prefixed until the name is free in both folders, so the
                        // same name serves both copies. For example, if "42.xml" exists, "_42.xml"
                        // is tried, then "__42.xml".
                        while (File.Exists(fileNameInDateFolder + fileName) || File.Exists(fileNameInDateFolder2 + fileName))
                        {
                            fileName = "_" + fileName;
                        }
                    }
                    else
                    {
                        while (File.Exists(fileNameInDateFolder + fileName))
                        {
                            fileName = "_" + fileName;
                        }
                    }

                    // Durations are stored as total seconds. An empty or null serial number or WO
                    // number becomes an empty attribute. The result is written as its integer
                    // value.
                    XElement header = new XElement("Header",
                        new XElement("VacuumTestData",
                            new XAttribute("Name", data.Header.UsedTest.Name),
                            new XAttribute("FTDISerial", data.Header.FTDI),
                            new XAttribute("AdjustmentConstant", data.Header.UsedTest.AdjustmentConstant),
                            new XAttribute("BaloonConstant", data.Header.UsedTest.BaloonConstant),
                            new XAttribute("FallbackTime", data.Header.UsedTest.FallbackTime.TotalSeconds),
                            new XAttribute("FinishedVacuum", data.Header.UsedTest.FinishedVacuum),
                            new XAttribute("ReachTime", data.Header.UsedTest.ReachTime.TotalSeconds),
                            new XAttribute("StartVacuum", data.Header.UsedTest.StartVacuum),
                            new XAttribute("TestTime", data.Header.UsedTest.TestTime.TotalSeconds)),
                        new XAttribute("Id", data.Header.Id),
                        new XAttribute("SerialNumber", !string.IsNullOrEmpty(data.Header.SerialNumber) ? data.Header.SerialNumber : ""),
                        new XAttribute("WONumber", !string.IsNullOrEmpty(data.Header.WONumber) ? data.Header.WONumber : ""),
                        new XAttribute("TestStart", data.Header.TestTime.ToString("yyyy-MM-dd HH-mm-ss")),
                        new XAttribute("Result", (int)data.Result));

                    XElement measurements = new XElement("Measurements");

                    foreach (Measurement item in data.Measurements)
                    {
                        measurements.Add(new XElement("Measurement",
                            new XAttribute("Timestamp", item.MeasurementTime.ToString("yyyy-MM-dd HH-mm-ss")),
                            new XAttribute("FTDIValue", item.FTDIValue),
                            new XAttribute("MBValue", item.mbValue)));
                    }
                    // Measurements follow the header under a single Root element, in the order the
                    // collection yields them.
                    XDocument beFile = new XDocument(new XElement("Root", header, measurements));

                    beFile.Save(fileNameInDateFolder + fileName);
                    // The second copy only goes where the shared folder exists.
                    if (Directory.Exists(fileNameInDateFolder2))
                    {
                        beFile.Save(fileNameInDateFolder2 + fileName);
                    }
                }
                catch (Exception ex)
                {
                    // Any failure is only logged, even when the local copy was already saved and
                    // only the shared copy failed; nothing reaches the caller.
                    ErrorLog.Instance.Log("XmlSer Serialize: " + ex, false);
                }
            }
        }
    }
}
