/*
 * Tests the adapter scan in FTDIController and the replies of FTDIOutputter, using the adapter
 * list read from an environment variable. Attach sets that list, the controller's scan picks it
 * up, and each test polls with Station.WaitFor until the outputter for a serial appears or is
 * gone. Most tests end with Attach() so that no adapter stays attached for the next test.
 */
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Serialization;
using FTD2XX_NET;
using FTDIHandler;
using FTDIHandler.Outputter;
using Model;
using Model.Local;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Being in the "Station" collection makes xUnit create one SqlServerFixture, which connects
    /// DBController, before these tests run, and dispose it afterwards.
    /// </summary>
    [Collection("Station")]
    public class FtdiTests
    {
        /// <summary>
        /// Attaches exactly the given adapters to the FTD2XX_NET stand-in; the scan sees it next.
        /// </summary>
        public static void Attach(params string[] serials)
        {
            // Joining an empty array gives "", so Attach() with no serials detaches every adapter.
            System.Environment.SetEnvironmentVariable(FTDI.AttachedVariable, string.Join(",", serials));
        }

        public static FTDIOutputter AttachedOutputter(string serial)
        {
            Attach(serial);
            // WaitFor only returns a bool, so the outputter is looked up again below. A false
            // result fails the test if the scan has not found the serial within 15 seconds.
            Assert.True(Station.WaitFor(() => FTDIController.Instance.GetFTDIBySerial(serial) != null));
            return FTDIController.Instance.GetFTDIBySerial(serial);
        }

        private static int Remaining(byte[] status)
        {
            // Reads bytes 2 and 3 of a status reply as a 16-bit value, low byte first; for example
            // status[2] = 16 and status[3] = 2 give 2 * 256 + 16 = 528.
            return (status[3] << 8) + status[2];
        }

        [Fact]
        public void ScanGivesAttachedAdaptersOutputtersAndDropsDetachedOnes()
        {
            int scans = 0;
            // Counts the controller's "GetSerials" notifications. The test expects at least two of
            // them across the attach and the detach.
            PropertyChangedEventHandler counter = (s, e) => { if (e.PropertyName == "GetSerials") scans++; };
            FTDIController.Instance.PropertyChanged += counter;

            FTDIOutputter outputter = AttachedOutputter("FT-SCAN");
            Assert.Equal("FT-SCAN", outputter.Serial);
            Attach();
            Assert.True(Station.WaitFor(() => FTDIController.Instance.GetFTDIBySerial("FT-SCAN") == null));

            // The handler is removed so that later tests using the shared controller do not keep
            // raising the count.
            FTDIController.Instance.PropertyChanged -= counter;
            Assert.True(scans >= 2);
        }

        [Fact]
        public void CycleTakesCalibrationFromFlashElseMarksStatus()
        {
            // Service mode, an empty calibration and a status list holding only NoCalibration give
            // a known starting point for the calibration checks.
            LocalSettings local = Settings.Instance.Local;
            local.IsService = true;
            local.CalibrationSetting = new Calibration();
            local.Status.Clear();
            local.Status.Add(AppStatus.NoCalibration);

            FTDIOutputter outputter = AttachedOutputter("FT-CAL");
            // With nothing written to this adapter's flash yet, the test expects NoDatabase to be
            // added to the status.
            Assert.True(Station.WaitFor(() => local.Status.Contains(AppStatus.NoDatabase)));

            // The calibration is stored in flash as XML. Once the controller reads it back,
            // local.CalibrationSetting is expected to take its values and the status list to be
            // emptied.
            Calibration calibration = new Calibration { FTDISerialNumber = "FT-CAL", ZeroPressure = 2010, _1000Pressure = 2100, _900Pressure = 2550 };
            using (MemoryStream ms = new MemoryStream())
            {
                new XmlSerializer(typeof(Calibration)).Serialize(ms, calibration);
                Assert.True(outputter.WriteToFlash(ms.ToArray()));
            }
            Assert.True(Station.WaitFor(() => local.CalibrationSetting._900Pressure == 2550 && local.Status.Count == 0));
            Assert.Equal("FT-CAL", local.CalibrationSetting.FTDISerialNumber);

            // After detaching, NoDevice is expected, the calibration's serial is cleared and
            // _900Pressure no longer holds the flashed 2550.
            Attach();
            Assert.True(Station.WaitFor(() => local.Status.Contains(AppStatus.NoDevice)));
            Assert.Equal("", local.CalibrationSetting.FTDISerialNumber);
            Assert.Equal(2657, local.CalibrationSetting._900Pressure);
        }

        [Fact]
        public void FlashGivesBackWhatWasWritten()
        {
            FTDIOutputter outputter = AttachedOutputter("FT-FLASH");
            // The byte cast wraps values above 255, so bytes 256 to 299 hold 0 to 43; for example
            // i = 256 gives 0.
            byte[] data = Enumerable.Range(0, 300).Select(i => (byte)i).ToArray();

            Assert.True(outputter.WriteToFlash(data));
            Assert.Equal(data, outputter.ReadFromFlash());
            Attach();
        }

        [Fact]
        public void StatusSetsOutputsAndFeedsWatchdogWhenCounterMoves()
        {
            FTDIOutputter outputter = AttachedOutputter("FT-OUT");
            Settings.Instance.Local.IsService = false;

            // Outside service mode, a six-byte reply whose first byte is 48 is expected for this
            // request. The reply from SetDefaultState starts with 0.
            byte[] status = outputter.GetStatus(FTID_Status_Message.EnableVacuumAndPump);
            Assert.Equal(6, status.Length);
            Assert.Equal(48, status[0]);
            Assert.Equal(0, outputter.SetDefaultState()[0]);

            // After SetWatchdog and a pause, two GetStatus calls are made one after the other. The
            // count in bytes 2 and 3 is expected to be higher in the second reply.
            outputter.SetWatchdog();
            Thread.Sleep(300);
            byte[] fed = outputter.GetStatus(FTID_Status_Message.EnableVacuum);
            byte[] after = outputter.GetStatus(FTID_Status_Message.EnableVacuum);
            Assert.True(Remaining(after) > Remaining(fed));

            // In service mode, a Disabled request made after EnableVacuumAndPump is expected to
            // reply 0 in byte 0 and EnableVacuum's value in byte 1.
            Settings.Instance.Local.IsService = true;
            outputter.GetStatus(FTID_Status_Message.EnableVacuumAndPump);
            status = outputter.GetStatus(FTID_Status_Message.Disabled);
            Assert.Equal(0, status[0]);
            Assert.Equal((byte)FTID_Status_Message.EnableVacuum, status[1]);
            Attach();
        }

        [Fact]
        public void UnopenedAdapterAndRejectedCommandGiveEmptyReplies()
        {
            // This outputter is built directly rather than found by the scan. Each of its calls is
            // expected to return an empty array.
            FTDIOutputter absent = new FTDIOutputter(new FTDISettings(), "FT-ABSENT");
            Assert.Empty(absent.GetStatus(FTID_Status_Message.EnableVacuum));
            Assert.Empty(absent.ReadFromFlash());
            Assert.Empty(absent.SetWatchdog());

            FTDIOutputter outputter = AttachedOutputter("FT-FULL");
            // A write of 4096 bytes is expected to be refused with false, and a read of flash
            // afterwards to return nothing.
            Assert.False(outputter.WriteToFlash(new byte[4096]));
            Assert.Empty(outputter.ReadFromFlash());
            Attach();
        }
    }
}
