/*
 * Runs one station cycle from the command line and reports each step on the console. Main parses
 * the measurement pairs first, then loads the tests and local settings from disk and connects to
 * the database. It then waits in WaitForCalibratedAdapter for an adapter, toggles its outputs and
 * builds a TestResult. The result is written as XML and to the database, and the settings and
 * tests are saved back. Each early failure goes through Fail, which gives a distinct exit code
 * from 1 to 4; success returns 0.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Serialization;
using DatabaseHandler;
using FTDIHandler;
using FTDIHandler.Outputter;
using LocalDataHandler;
using Model;
using Model.Local;
using Model.Test;
using Model.Test.Result;
using XmlHandler;

namespace Example
{
    /// <summary>
    /// Runs the libraries together once, as the station program would:
    /// Example.exe CONNECTION-STRING TEST-NAME SERIAL-NUMBER WORK-ORDER FTDI:MBAR...
    /// </summary>
    public static class Program
    {
        private const int AdapterTimeoutSeconds = 30;

        public static int Main(string[] args)
        {
            if (args.Length < 5)
                return Fail("usage: Example.exe CONNECTION-STRING TEST-NAME SERIAL-NUMBER WORK-ORDER FTDI:MBAR...", 1);

            // Arguments 0 to 3 are fixed, so every argument from index 4 on is one measurement;
            // with exactly five arguments there is one.
            Measurement[] measurements = new Measurement[args.Length - 4];
            for (int i = 4; i < args.Length; i++)
            {
                string[] values = args[i].Split(':');
                int ftdi, mb;
                // "12:950" gives Measurement(12, 950). "12:950:1", "12" or "x:950" stop the run
                // with code 2 before anything is loaded or connected.
                if (values.Length != 2 || !int.TryParse(values[0], out ftdi) || !int.TryParse(values[1], out mb))
                    return Fail("measurement '" + args[i] + "' is not a number pair FTDI:MBAR", 2);
                measurements[i - 4] = new Measurement(ftdi, mb);
            }

            // 1. settings and tests from disk; missing files keep the defaults
            ObservableCollection<VacuumTest> tests = BinarySerializer.Instance.Load<ObservableCollection<VacuumTest>>(Settings.LocalVacuumTestsPath, Settings.LocalVacuumTestsFileName);
            // A null load keeps the default test collection rather than replacing it with null.
            if (tests != null)
                Settings.Instance.VacuumTests = tests;
            Settings.Instance.Local = BinarySerializer.Instance.Load<LocalSettings>(Settings.SettingsPath, Settings.SettingsFileName);
            Console.WriteLine("settings loaded: " + Settings.Instance.VacuumTests.Count + " tests on disk, service mode " + Settings.Instance.Local.IsService);

            // 2. database
            try
            {
                Console.WriteLine("database connected: " + DBController.Instance.Connect(args[0]));
            }
            catch (Exception e)
            {
                // Any exception from Connect ends the run with code 3, before the adapter wait.
                return Fail("no database: " + e.Message, 3);
            }
            Console.WriteLine("tests in the database: " + DBController.Instance.GetVacuumTests().Count);

            // 3. adapter and calibration
            FTDIOutputter outputter = WaitForCalibratedAdapter();
            // A null outputter means the 30 s wait ran out, which gives exit code 4.
            if (outputter == null)
                return Fail("no calibrated adapter within " + AdapterTimeoutSeconds + " s", 4);

            // 4. outputs
            Console.WriteLine("vacuum and pump on, status: " + BitConverter.ToString(outputter.GetStatus(FTID_Status_Message.EnableVacuumAndPump)));
            // The outputs are switched on and straight off again, and the status bytes are printed
            // as hyphenated hex.
            Console.WriteLine("outputs off, status: " + BitConverter.ToString(outputter.GetStatus(FTID_Status_Message.Disabled)));

            // 5. the result
            VacuumTest test = Settings.Instance.Local.SelectedTest ?? Settings.Instance.VacuumTests.FirstOrDefault();
            if (test == null)
            {
                test = new VacuumTest { Name = args[1] };
                // The new test is also added to the settings and selected, so the save in step 6
                // keeps it for later runs.
                Console.WriteLine("test '" + test.Name + "' stored in the database: " + DBController.Instance.CreateVacuumTest(test));
                Settings.Instance.VacuumTests.Add(test);
                Settings.Instance.Local.SelectedTest = test;
            }

            TestResult result = new TestResult(test);
            result.Header.SerialNumber = args[2];
            result.Header.WONumber = args[3];
            result.Header.FTDI = outputter.Serial;
            foreach (Measurement measurement in measurements)
                result.Measurements.Add(measurement);

            XmlSer.Instance.Serialize(result);
            string xml = Settings.LocalVacuumResultsPath + DateTime.Now.ToString("dd-MM-yyyy") + "/" + result.Header.Id + ".xml";
            Stopwatch sw = Stopwatch.StartNew();
            // The XML path is rebuilt from today's date and the result Id, then polled every 100
            // ms for up to 10 s. A file still missing after that is only reported as "no file",
            // and the run goes on to the database.
            while (!File.Exists(xml) && sw.Elapsed.TotalSeconds < 10)
                Thread.Sleep(100);
            Console.WriteLine("result written as XML: " + (File.Exists(xml) ? xml : "no file"));
            Console.WriteLine("result stored in the database: " + DBController.Instance.CreateTestResult(result));

            // 6. settings and tests back to disk
            Console.WriteLine("settings saved: " + BinarySerializer.Instance.Save(Settings.SettingsPath, Settings.SettingsFileName, Settings.Instance.Local));
            Console.WriteLine("tests saved: " + BinarySerializer.Instance.Save(Settings.LocalVacuumTestsPath, Settings.LocalVacuumTestsFileName, Settings.Instance.VacuumTests));
            DBController.Instance.Disconnect();
            return 0;
        }

        /// <summary>
        /// Waits for the controller's cycle to find an adapter and its calibration. An adapter
        /// whose flash holds none is given the current calibration, as the service screen does.
        /// Each scan raises "GetSerials" and the calibration step of a cycle runs before the next
        /// scan, so a state counts once a scan has followed it.
        /// </summary>
        private static FTDIOutputter WaitForCalibratedAdapter()
        {
            LocalSettings local = Settings.Instance.Local;
            // seenAt at int.MaxValue means no adapter has been seen yet, so the check "scans >
            // seenAt" cannot pass.
            int scans = 0, seenAt = int.MaxValue;
            // Each "GetSerials" notification counts one scan of the controller.
            FTDIController.Instance.PropertyChanged += (s, e) => { if (e.PropertyName == "GetSerials") scans++; };
            string shown = null;
            Stopwatch sw = Stopwatch.StartNew();
            while (sw.Elapsed.TotalSeconds < AdapterTimeoutSeconds)
            {
                string status = string.Join(",", local.Status);
                // The status list is printed only when its joined text differs from the last one
                // printed.
                if (status != shown)
                    Console.WriteLine("status: [" + (shown = status) + "]");

                FTDIOutputter outputter = FTDIController.Instance.FTDIOutputters.FirstOrDefault();
                if (outputter != null && seenAt == int.MaxValue)
                    seenAt = scans;

                if (outputter != null && scans > seenAt)
                {
                    // The adapter counts as calibrated once the calibration's serial resolves to a
                    // known adapter and the status list is empty.
                    if (FTDIController.Instance.GetFTDIBySerial(local.CalibrationSetting.FTDISerialNumber) != null && local.Status.Count == 0)
                    {
                        Console.WriteLine("adapter " + outputter.Serial + " calibrated, 1 mb = " + local.CalibrationSetting._1mb);
                        return outputter;
                    }

                    using (MemoryStream ms = new MemoryStream())
                    {
                        // A copy of the current calibration, with the adapter's own serial in it,
                        // is serialized to XML bytes and written to the adapter's flash.
                        new XmlSerializer(typeof(Calibration)).Serialize(ms, new Calibration(local.CalibrationSetting) { FTDISerialNumber = outputter.Serial });
                        Console.WriteLine("calibration written to the flash of " + outputter.Serial + ": " + outputter.WriteToFlash(ms.ToArray()));
                    }
                    // Setting seenAt again means the result of the write is judged only after one
                    // more scan.
                    seenAt = scans;
                }
                Thread.Sleep(200);
            }
            return null;
        }

        /// <summary>
        /// Fail writes the message to stderr and returns the code, so Main can return it as its
        /// exit code.
        /// </summary>
        private static int Fail(string message, int code)
        {
            Console.Error.WriteLine(message);
            return code;
        }
    }
}
