/*
 * Runs DBController.Instance against the database that the shared SqlServerFixture reaches. Each
 * test checks its writes two ways: through DBController's own read methods, and through raw SQL
 * sent with db.Scalar, whose @p0, @p1… parameters take the extra arguments in order. Serials are
 * made unique with a Guid prefix, and revisions with new Guids, so rows left by other tests in the
 * shared database don't disturb the counts. The tests share singletons and an open connection. One
 * test closes that connection on purpose, so the constructor reopens it before each test.
 */
using System;
using System.Collections.ObjectModel;
using System.Data.SqlClient;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using DatabaseHandler;
using Model;
using Model.Local;
using Model.Test;
using Model.Test.Result;
using Xunit;

namespace Tests
{
    /// <summary>
    /// xUnit runs the test classes of one collection one after another, never in parallel, which
    /// these tests need because they all change the DBController.Instance and Settings singletons.
    /// </summary>
    [Collection("Station")]
    public class DatabaseTests
    {
        private readonly SqlServerFixture db;

        public DatabaseTests(SqlServerFixture db)
        {
            this.db = db;
            // xUnit builds a new instance of this class for each test, so this reopens the
            // connection that an earlier test in the collection closed.
            if (!DBController.Instance.IsOpen)
                DBController.Instance.Connect(db.ConnectionString);
        }

        /// <summary>
        /// Two measurements per result, so two CreateTestResult calls for the same device should
        /// give the four measurement rows counted at the end of
        /// TestResultGetsDeviceRevisionAndMeasurementRows.
        /// </summary>
        private static TestResult Result(VacuumTest test, string serial)
        {
            TestResult result = new TestResult(test);
            result.Header.SerialNumber = serial;
            result.Header.FTDI = "FT01";
            result.Result = ResultStatus.Success;
            result.Measurements.Add(new Measurement(2300, -60));
            result.Measurements.Add(new Measurement(2310, -58));
            return result;
        }

        [Fact]
        public void ConnectOpensAndDisconnectCloses()
        {
            // The assertions require Disconnect to return false here and to leave the controller
            // closed. Connect with the fixture's string must then report true, and so must a later
            // parameterless Connect.
            Assert.False(DBController.Instance.Disconnect());
            Assert.False(DBController.Instance.IsOpen);
            Assert.True(DBController.Instance.Connect(db.ConnectionString));
            Assert.True(DBController.Instance.Connect());
        }

        [Fact]
        public void CalibrationIsInsertedThenUpdatedAndReadBack()
        {
            // The "N" format gives 32 hex digits without dashes; the first 8 make the serial
            // unique, for example CAL-3f2a9c1d.
            string serial = "CAL-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            Assert.Equal(1, DBController.Instance.SetCalibration(new Calibration { FTDISerialNumber = serial, ZeroPressure = 2000 }));
            // Both calls for the same serial must report 1. The COUNT below must then find one
            // row, not two, with the values of the second call.
            Assert.Equal(1, DBController.Instance.SetCalibration(new Calibration { FTDISerialNumber = serial, ZeroPressure = 2001, _1000Pressure = 2101, _900Pressure = 2601 }));

            Calibration calibration = DBController.Instance.GetCalibration(serial);
            Assert.Equal(serial, calibration.FTDISerialNumber);
            Assert.Equal(2001, calibration.ZeroPressure);
            Assert.Equal(2101, calibration._1000Pressure);
            Assert.Equal(2601, calibration._900Pressure);
            Assert.Equal(1, Convert.ToInt32(db.Scalar("SELECT COUNT(*) FROM VacuumCalibrations WHERE FTDISerial = @p0", serial)));
        }

        [Fact]
        public void TestResultGetsDeviceRevisionAndMeasurementRows()
        {
            string serial = "SN-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            VacuumTest test = new VacuumTest { Name = "Lid" };

            // This method reports success with 0, unlike the other writers here, which report 1
            // row.
            Assert.Equal(0, DBController.Instance.CreateTestResult(Result(test, serial)));
            Assert.Equal(0, DBController.Instance.CreateTestResult(Result(test, serial)));

            int device = Convert.ToInt32(db.Scalar("SELECT Id FROM Devices WHERE SerialNumber = @p0", serial));
            // The device row is shared: two results for one serial must create one device, and
            // both results must point to it.
            Assert.Equal(1, Convert.ToInt32(db.Scalar("SELECT COUNT(*) FROM Devices WHERE SerialNumber = @p0", serial)));
            Assert.Equal(2, Convert.ToInt32(db.Scalar("SELECT COUNT(*) FROM VacuumTestResults WHERE DeviceRef = @p0 AND VacuumRevRef = @p1 AND Result = @p2", device, test.Id, "Success")));
            Assert.Equal(4, Convert.ToInt32(db.Scalar("SELECT COUNT(*) FROM VacuumTestMeasurements m JOIN VacuumTestResults r ON m.ResultRef = r.Id WHERE r.DeviceRef = @p0", device)));
        }

        [Fact]
        public void VacuumTestsAreCreatedReadAndUpdatedWithAndWithoutImage()
        {
            // Images are compared through Station.Png, and the test expects a test saved without
            // an image to read back with a null Img.
            VacuumTest pictured = new VacuumTest { Name = "Pictured", Img = Station.Image(20000, 3) };
            VacuumTest plain = new VacuumTest { Name = "Plain" };
            Assert.Equal(1, DBController.Instance.CreateVacuumTest(pictured));
            Assert.Equal(1, DBController.Instance.CreateVacuumTest(plain));

            ObservableCollection<VacuumTest> tests = DBController.Instance.GetVacuumTests();
            Assert.Equal(Station.Png(pictured.Img), Station.Png(tests.Single(t => t.Id == pictured.Id).Img));
            Assert.Null(tests.Single(t => t.Id == plain.Id).Img);
            Assert.Equal("Plain", tests.Single(t => t.Id == plain.Id).Name);

            pictured.Name = "Renamed";
            pictured.Img = null;
            pictured.LastEdit = DateTime.Now;
            plain.Img = Station.Image(100, 4);
            // This LastEdit has whole seconds and is compared after the read-back. The
            // DateTime.Now values set here are never compared.
            plain.LastEdit = new DateTime(2026, 5, 4, 3, 2, 1);
            Assert.Equal(1, DBController.Instance.UpdateVacuumTest(pictured));
            Assert.Equal(1, DBController.Instance.UpdateVacuumTest(plain));
            // A test that was never created matches no row, so the update must report 0 rather
            // than fail.
            Assert.Equal(0, DBController.Instance.UpdateVacuumTest(new VacuumTest { Name = "Unknown", LastEdit = DateTime.Now }));

            tests = DBController.Instance.GetVacuumTests();
            Assert.Equal("Renamed", tests.Single(t => t.Id == pictured.Id).Name);
            Assert.Null(tests.Single(t => t.Id == pictured.Id).Img);
            Assert.Equal(Station.Png(plain.Img), Station.Png(tests.Single(t => t.Id == plain.Id).Img));
            Assert.Equal(plain.LastEdit, tests.Single(t => t.Id == plain.Id).LastEdit);
        }

        [Fact]
        public void VersionIsTheRevisionOfTheId()
        {
            Guid id = Guid.NewGuid();
            // Revision 2.7 must come back from GetVersion as 2, and an Id with no row must give 0.
            db.Scalar("INSERT INTO VacuumRevisions(Id, Revision) VALUES(@p0, @p1)", id, 2.7);

            Assert.Equal(2, DBController.Instance.GetVersion(id));
            Assert.Equal(0, DBController.Instance.GetVersion(Guid.NewGuid()));
        }

        [Fact]
        public void GuidesAreStoredPerRevisionWithAndWithoutImage()
        {
            Guid revision = Guid.NewGuid();
            Guide pictured = new Guide { Text = "Close the lid", Img = Station.Image(9000, 5) };

            // The same Guide object is stored both as a setup guide and as a finish guide of one
            // revision, so each list below must hold its own copy.
            Assert.Equal(1, DBController.Instance.CreateSetupGuide(pictured, revision));
            Assert.Equal(1, DBController.Instance.CreateSetupGuide(new Guide { Text = "Start" }, revision));
            Assert.Equal(1, DBController.Instance.CreateFinishGuide(new Guide { Text = "Open the valve" }, revision));
            Assert.Equal(1, DBController.Instance.CreateFinishGuide(pictured, revision));

            ObservableCollection<Guide> setup = DBController.Instance.GetSetupGuides(revision);
            Assert.Equal(new[] { "Close the lid", "Start" }, setup.Select(g => g.Text).OrderBy(t => t));
            Assert.Equal(Station.Png(pictured.Img), Station.Png(setup.Single(g => g.Text == "Close the lid").Img));
            Assert.Null(setup.Single(g => g.Text == "Start").Img);

            ObservableCollection<Guide> finish = DBController.Instance.GetFinishGuides(revision);
            Assert.Equal(2, finish.Count);
            Assert.Null(finish.Single(g => g.Text == "Open the valve").Img);
            Assert.Empty(DBController.Instance.GetSetupGuides(Guid.NewGuid()));
        }

        [Fact]
        public void ClosedConnectionEmptyIdsAndUnreachableServerFail()
        {
            // Even while connected, an empty serial must give null and Guid.Empty must give -2.
            Assert.Null(DBController.Instance.GetCalibration(""));
            Assert.Equal(-2, DBController.Instance.GetVersion(Guid.Empty));

            // With the connection closed, every writer must report -2, and every reader must give
            // null or an empty collection instead of throwing.
            DBController.Instance.Disconnect();
            VacuumTest test = new VacuumTest { Name = "Closed" };
            Assert.Equal(-2, DBController.Instance.SetCalibration(new Calibration { FTDISerialNumber = "X" }));
            Assert.Null(DBController.Instance.GetCalibration("X"));
            Assert.Equal(-2, DBController.Instance.CreateTestResult(Result(test, "SN")));
            Assert.Equal(-2, DBController.Instance.CreateVacuumTest(test));
            Assert.Equal(-2, DBController.Instance.UpdateVacuumTest(test));
            Assert.Empty(DBController.Instance.GetVacuumTests());
            Assert.Equal(-2, DBController.Instance.GetVersion(Guid.NewGuid()));
            Assert.Equal(-2, DBController.Instance.CreateSetupGuide(new Guide(), Guid.NewGuid()));
            Assert.Equal(-2, DBController.Instance.CreateFinishGuide(new Guide(), Guid.NewGuid()));
            Assert.Empty(DBController.Instance.GetSetupGuides(Guid.NewGuid()));
            Assert.Empty(DBController.Instance.GetFinishGuides(Guid.NewGuid()));

            // Binding to port 0 gets a free port, and stopping the listener leaves nothing
            // listening there. Connect must then throw SqlException rather than return false, and
            // must leave the controller closed. Connect Timeout is in seconds.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Assert.ThrowsAny<SqlException>(() => DBController.Instance.Connect("Server=127.0.0.1," + port + ";User ID=station;Password=station;Connect Timeout=3"));
            Assert.False(DBController.Instance.IsOpen);
        }

        [Fact]
        public void CycleTakesCalibrationFromDatabaseWhenFlashIsEmpty()
        {
            LocalSettings local = Settings.Instance.Local;
            local.IsService = false;
            // The calibration row for FT-DB goes into the database first. The settings then get a
            // calibration with only the serial and the NoCalibration status, and the test waits
            // for both to be replaced from that row.
            DBController.Instance.SetCalibration(new Calibration { FTDISerialNumber = "FT-DB", ZeroPressure = 2050, _1000Pressure = 2150, _900Pressure = 2610 });

            FtdiTests.AttachedOutputter("FT-DB");
            local.Status.Add(AppStatus.NoCalibration);
            local.CalibrationSetting = new Calibration { FTDISerialNumber = "FT-DB" };
            Assert.True(Station.WaitFor(() => local.CalibrationSetting._900Pressure == 2610 && !local.Status.Contains(AppStatus.NoCalibration)));
            Assert.Equal(2050, local.CalibrationSetting.ZeroPressure);

            // Sets back the IsService flag this test cleared, and calls FtdiTests.Attach, because
            // the singletons outlive this test.
            FtdiTests.Attach();
            local.IsService = true;
        }
    }
}
