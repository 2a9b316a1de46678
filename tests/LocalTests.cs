/*
 * Tests local storage and the model types. The error log must write a timestamped line.
 * BinarySerializer must save and load settings and tests at the static Settings paths.
 * SelectedTest must be resolved against Settings.Instance.VacuumTests, and language and kiosk
 * changes must update the LocalSettings bindings. The tests also cover the copy constructors of
 * Calibration, VacuumTest and TestResult, and XmlSer's result files. Tests that write files first
 * point the static paths at fresh folders from Station.NewFolder, so no test reads another's
 * files. The singletons Settings.Instance, ErrorLog.Instance and Messenger.Default are shared
 * between tests.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Xml.Linq;
using GalaSoft.MvvmLight.Messaging;
using LocalDataHandler;
using LogHandler;
using Model;
using Model.Local;
using Model.Test;
using Model.Test.Result;
using XmlHandler;
using Xunit;

namespace Tests
{
    public class LocalTests
    {
        [Fact]
        public void ErrorLogWritesTimeStampedLine()
        {
            // The Guid makes the marker unique, so Assert.Single finds exactly this line even
            // though every log file in the folder is searched.
            string text = "marker " + Guid.NewGuid();
            ErrorLog.Instance.Log(text, false);

            string line = Assert.Single(Station.LogLines(text));
            // The expected prefix is a two-digit hour, minute and second, for example
            // "Time[09h-05m-07s]: ".
            Assert.Matches(new Regex(@"^Time\[\d\dh-\d\dm-\d\ds\]: marker "), line);
        }

        private static VacuumTest TestWithGuide()
        {
            // Both the test and its setup guide carry an image, while the finish guide has none.
            // This lets the load check both a stored image and a null one.
            VacuumTest test = new VacuumTest { Name = "Housing", StartVacuum = -90, Img = Station.Image(30, 7) };
            test.SetupGuides.Add(new Guide { Text = "Close the lid", Img = Station.Image(50, 9) });
            test.FinishGuides.Add(new Guide { Text = "Open the valve" });
            return test;
        }

        [Fact]
        public void SettingsAndTestsSaveAndLoadAtSettingsPaths()
        {
            // NewFolder paths end in "/" because folder and file name are joined by plain
            // concatenation, as in the corrupt-file test.
            Settings.SettingsPath = Station.NewFolder();
            Settings.LocalVacuumTestsPath = Station.NewFolder();
            VacuumTest test = TestWithGuide();
            // The tests list is set before the save because the loaded SelectedTest is matched by
            // Id against Settings.Instance.VacuumTests.
            Settings.Instance.VacuumTests = new ObservableCollection<VacuumTest> { test };
            LocalSettings local = new LocalSettings
            {
                CalibrationSetting = new Calibration { FTDISerialNumber = "FT01", ZeroPressure = 2000, _1000Pressure = 2100, _900Pressure = 2600 },
                IsService = false,
                SelectedLanguage = Languages.Danish,
                SelectedTest = test,
            };

            Assert.True(BinarySerializer.Instance.Save(Settings.SettingsPath, Settings.SettingsFileName, local));
            Assert.True(BinarySerializer.Instance.Save(Settings.LocalVacuumTestsPath, Settings.LocalVacuumTestsFileName, Settings.Instance.VacuumTests));

            ObservableCollection<VacuumTest> tests = BinarySerializer.Instance.Load<ObservableCollection<VacuumTest>>(Settings.LocalVacuumTestsPath, Settings.LocalVacuumTestsFileName);
            LocalSettings loaded = BinarySerializer.Instance.Load<LocalSettings>(Settings.SettingsPath, Settings.SettingsFileName);

            Assert.Equal("FT01", loaded.CalibrationSetting.FTDISerialNumber);
            Assert.Equal(2600, loaded.CalibrationSetting._900Pressure);
            Assert.False(loaded.IsService);
            Assert.Equal(Languages.Danish, loaded.SelectedLanguage);
            // Only the Id is compared, since the loaded SelectedTest is resolved from the tests
            // list rather than checked as a copy of the saved object.
            Assert.Equal(test.Id, loaded.SelectedTest.Id);

            VacuumTest back = Assert.Single(tests);
            Assert.Equal(test.Id, back.Id);
            // After loading, adjustedStartVacuum is expected to equal the StartVacuum of -90.
            Assert.Equal(-90, back.adjustedStartVacuum);
            // A loaded image is a new object, so images are compared through their PNG encodings.
            Assert.Equal(Station.Png(test.Img), Station.Png(back.Img));
            Assert.Equal("Close the lid", back.SetupGuides[0].Text);
            Assert.Equal(Station.Png(test.SetupGuides[0].Img), Station.Png(back.SetupGuides[0].Img));
            // A guide saved without an image is expected to load with a null image.
            Assert.Null(back.FinishGuides[0].Img);

            // A file that does not exist is expected to load as null rather than throw.
            Assert.Null(BinarySerializer.Instance.Load<LocalSettings>(Settings.SettingsPath, "missing.dat"));
        }

        [Fact]
        public void CorruptSettingsFileLoadsAsDefaultAndIsLogged()
        {
            string folder = Station.NewFolder();
            // The file contains plain text rather than saved data. The test expects a null result
            // and a log line naming the requested type.
            File.WriteAllText(folder + Settings.SettingsFileName, "not a settings file");

            Assert.Null(BinarySerializer.Instance.Load<LocalSettings>(folder, Settings.SettingsFileName));
            Assert.NotEmpty(Station.LogLines("BinSerializer Load (Model.Local.LocalSettings)"));

            // The file now holds a different serializable type. The test expects a null result and
            // expects OtherData's deserialization constructor never to have run.
            BinarySerializer.Instance.Save(folder, Settings.SettingsFileName, new OtherData());
            Assert.Null(BinarySerializer.Instance.Load<LocalSettings>(folder, Settings.SettingsFileName));
            Assert.False(OtherData.Built);
        }

        /// <summary>
        /// A type that is no part of the settings; it notes when the formatter builds it.
        /// </summary>
        [Serializable]
        public class OtherData : ISerializable
        {
            /// <summary>
            /// Static flag that only the deserialization constructor below sets; nothing resets it.
            /// </summary>
            public static bool Built;

            public OtherData() { }

            protected OtherData(SerializationInfo info, StreamingContext context) { Built = true; }

            /// <summary>
            /// Writes no fields, so the saved object is empty.
            /// </summary>
            public void GetObjectData(SerializationInfo info, StreamingContext context) { }
        }

        [Fact]
        public void SelectedTestStaysUnresolvedUntilItsTestIsLoaded()
        {
            string folder = Station.NewFolder();
            VacuumTest test = new VacuumTest { Name = "Lid" };
            Settings.Instance.VacuumTests = new ObservableCollection<VacuumTest> { test };
            BinarySerializer.Instance.Save(folder, Settings.SettingsFileName, new LocalSettings { SelectedTest = test });

            // The tests list is emptied before the load, so the saved SelectedTest has no match by
            // Id.
            Settings.Instance.VacuumTests = new ObservableCollection<VacuumTest>();
            LocalSettings loaded = BinarySerializer.Instance.Load<LocalSettings>(folder, Settings.SettingsFileName);
            Assert.Null(loaded.SelectedTest);

            // The copy constructor keeps the Id, so adding a copy lets the already loaded settings
            // resolve SelectedTest. The lookup is therefore not fixed at load time.
            Settings.Instance.VacuumTests.Add(new VacuumTest(test));
            Assert.Equal("Lid", loaded.SelectedTest.Name);
        }

        [Fact]
        public void SelectedLanguageChangesUICultureAndSendsMessage()
        {
            List<Messages> received = new List<Messages>();
            object recipient = new object();
            // The recipient is unregistered below so that the shared Messenger.Default keeps no
            // handler after this test.
            Messenger.Default.Register<GenericMessage<Messages>>(recipient, m => received.Add(m.Content));
            LocalSettings local = new LocalSettings();

            local.SelectedLanguage = Languages.Danish;
            Assert.Equal("da-DK", Thread.CurrentThread.CurrentUICulture.Name);

            local.SelectedLanguage = Languages.English;
            // English is expected to set the invariant culture, whose name is "".
            Assert.Equal("", Thread.CurrentThread.CurrentUICulture.Name);

            Messenger.Default.Unregister(recipient);
            // Each of the two assignments is expected to send one LangaugeChanged message, in that
            // order.
            Assert.Equal(new List<Messages> { Messages.LangaugeChanged, Messages.LangaugeChanged }, received);
        }

        [Fact]
        public void KioskModeSwitchesWindowBindingsBothWays()
        {
            LocalSettings local = new LocalSettings();

            local.KioskMode = true;
            Assert.Equal(WindowStyle.None, local.WindowStyleBinding);
            Assert.Equal(ResizeMode.NoResize, local.ResizeModeBinding);
            Assert.Equal(WindowState.Maximized, local.WindowStateBinding);

            local.KioskMode = false;
            Assert.Equal(WindowStyle.SingleBorderWindow, local.WindowStyleBinding);
            Assert.Equal(ResizeMode.CanResize, local.ResizeModeBinding);
            // Leaving kiosk mode is checked only for style and resize mode. WindowStateBinding is
            // not asserted here.
            Assert.False(local.KioskMode);
        }

        [Fact]
        public void CalibrationCopiesValuesAsWritten()
        {
            Calibration source = new Calibration { FTDISerialNumber = "A", ZeroPressure = 1, _1000Pressure = 2000, _900Pressure = 2450 };
            Calibration target = new Calibration { FTDISerialNumber = "B" };

            // UpdateIfNewer is expected to keep the target's serial "B" while taking the source's
            // pressures, after which _1mb reads 4.5.
            target.UpdateIfNewer(source);
            Assert.Equal("B", target.FTDISerialNumber);
            Assert.Equal(1, target.ZeroPressure);
            Assert.Equal(4.5, target._1mb);

            // The copy constructor, unlike UpdateIfNewer, also copies the serial.
            Calibration copy = new Calibration(source);
            Assert.Equal("A", copy.FTDISerialNumber);
            Assert.Equal(2000, copy._1000Pressure);
        }

        [Fact]
        public void VacuumTestCopyAndAdjustedValues()
        {
            VacuumTest test = TestWithGuide();
            test.LastEdit = DateTime.Now;
            test.adjustedStartVacuum = -80;
            test.FinishedVacuum = -30;

            // The copy keeps the Id. Its adjustedStartVacuum is reset from StartVacuum (-90, not
            // the -80 set above) and adjustedFinishedVacuum is taken from FinishedVacuum. The
            // image is a new object with the same pixels, the guides are shared by reference and
            // LastEdit is left at its default.
            VacuumTest copy = new VacuumTest(test);
            Assert.Equal(test.Id, copy.Id);
            Assert.Equal(-90, copy.adjustedStartVacuum);
            Assert.Equal(-30, copy.adjustedFinishedVacuum);
            Assert.NotSame(test.Img, copy.Img);
            Assert.Equal(Station.Png(test.Img), Station.Png(copy.Img));
            Assert.Same(test.SetupGuides[0], copy.SetupGuides[0]);
            Assert.Equal(default(DateTime), copy.LastEdit);
        }

        [Fact]
        public void TestResultCopyKeepsInputsWithNewId()
        {
            TestResult first = new TestResult(new VacuumTest { Name = "Lid" });
            first.Header.SerialNumber = "SN1";
            first.Header.WONumber = "WO1";
            first.Header.FTDI = "FT01";
            first.Measurements.Add(new Measurement(2100, -50));

            // A follow-up result is expected to get a new header Id but keep the same UsedTest
            // reference, serial number and work order. Its FTDI is cleared and it starts with no
            // measurements.
            TestResult next = new TestResult(first);
            Assert.NotEqual(first.Header.Id, next.Header.Id);
            Assert.Same(first.Header.UsedTest, next.Header.UsedTest);
            Assert.Equal("SN1", next.Header.SerialNumber);
            Assert.Equal("WO1", next.Header.WONumber);
            Assert.Equal("", next.Header.FTDI);
            Assert.Empty(next.Measurements);
        }

        [Fact]
        public void XmlSerWritesResultIntoDateFoldersWithNewNameOnRepeat()
        {
            Settings.LocalVacuumResultsPath = Station.NewFolder();
            Settings.DropboxVacuumResultsPath = Station.NewFolder();
            TestResult result = new TestResult(new VacuumTest { Name = "Lid", StartVacuum = -95 });
            result.Header.SerialNumber = "SN7";
            result.Header.FTDI = "FT07";
            result.Result = ResultStatus.Success;
            result.Measurements.Add(new Measurement(2300, -60));
            // Results go into a folder named by day, month and four-digit year under each results
            // path, with the header Id as the file name.
            string day = DateTime.Now.ToString("dd-MM-yyyy") + "/";
            string name = result.Header.Id + ".xml";

            XmlSer.Instance.Serialize(result);
            Assert.True(Station.WaitFor(() => File.Exists(Settings.DropboxVacuumResultsPath + day + name)));
            // Serializing the same result again is expected to write a second file prefixed with
            // "_" rather than overwrite the first.
            XmlSer.Instance.Serialize(result);
            Assert.True(Station.WaitFor(() => File.Exists(Settings.DropboxVacuumResultsPath + day + "_" + name)));

            XElement root = XDocument.Load(Settings.LocalVacuumResultsPath + day + name).Root;
            XElement header = root.Element("Header");
            Assert.Equal("SN7", (string)header.Attribute("SerialNumber"));
            Assert.Equal("10", (string)header.Attribute("Result"));
            Assert.Equal("FT07", (string)header.Element("VacuumTestData").Attribute("FTDISerial"));
            Assert.Equal("-95", (string)header.Element("VacuumTestData").Attribute("StartVacuum"));
            XElement measurement = Assert.Single(root.Element("Measurements").Elements("Measurement"));
            Assert.Equal("-60", (string)measurement.Attribute("MBValue"));
            Assert.True(File.Exists(Settings.LocalVacuumResultsPath + day + "_" + name));

            // The local path now runs through an ordinary file, so no folder can be made there.
            // The test expects a logged "XmlSer Serialize" line naming that path.
            string blocked = Station.NewFolder() + "file";
            File.WriteAllText(blocked, "");
            Settings.LocalVacuumResultsPath = blocked + "/";
            XmlSer.Instance.Serialize(result);
            Assert.True(Station.WaitFor(() => Station.LogLines("XmlSer Serialize").Any(l => l.Contains(blocked))));
        }
    }
}
