/*
 * Keeps one shared SqlConnection in a lazily created singleton and uses it to read and write
 * vacuum test data: calibrations keyed by FTDI serial, test definitions with PNG images, revision
 * numbers, setup and finish guide steps, and test results with their measurements. Connect must be
 * given a connection string before any data method does work; while the connection is not open,
 * each data method returns -2, null or an empty collection. The data methods all take one static
 * lock, so they never run at the same time on the connection; Connect and Disconnect do not take
 * it. Most exceptions are logged through ErrorLog and not rethrown, so callers usually see only a
 * return code.
 */
using DatabaseHandler.Tables;
using LogHandler;
using Model.Local;
using Model.Test.Result;
using System;
using System.Collections.ObjectModel;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Windows.Media.Imaging;

namespace DatabaseHandler
{
    public class DBController : BaseTests, TestRevisions, Calibrations, Results, Guides
    {
        /// <summary>
        /// The only connection every method uses. It starts as an empty, unopened SqlConnection, so
        /// IsOpen stays false until Connect is given a string.
        /// </summary>
        private SqlConnection dbConnection;

        /// <summary>
        /// Volatile so that the unlocked null check in Instance sees a fully built object once
        /// another thread has published it.
        /// </summary>
        static private volatile DBController instance = null;
        /// <summary>
        /// Guards only the creation of the singleton.
        /// </summary>
        static private object lockInstance = new object();
        /// <summary>
        /// Guards all database work, so two commands or readers never overlap on the shared
        /// connection.
        /// </summary>
        private static readonly object locker = new object();

        /// <summary>
        /// Private, so Instance is the only way to get an object.
        /// </summary>
        private DBController() {
            dbConnection = new SqlConnection();
        }

        static public DBController Instance
        {
            get
            {
                // Double-checked locking: the outer check avoids the lock once the instance
                // exists. The inner check stops a second thread that waited on the lock from
                // creating another instance.
                if (instance == null)
                {
                    lock (lockInstance)
                    {
                        if (instance == null)
                        {
                            instance = new DBController();
                        }
                    }
                }
                return instance;
            }
        }

        #region DB ACTIONS

        /// <summary>
        /// Connects to the database
        /// </summary>
        /// <param name="cs">optional connection string</param>
        public bool Connect(string cs = null)
        {
            // With no string the current connection is kept as is and only its state is reported.
            // A new string closes the old connection and replaces it.
            if (cs != null)
            {
                // The old connection is disposed before it is replaced. If Open then throws, the
                // exception reaches the caller and the field keeps the new, unopened connection.
                dbConnection.Dispose();
                dbConnection = new SqlConnection(cs);
                dbConnection.Open();
            }
            return IsOpen;
        }

        public bool Disconnect()
        {
            // Returns IsOpen, so a successful close reports false. A later Connect() without a
            // string does not reopen the connection; it only reports false.
            dbConnection.Close();
            return IsOpen;
        }

        #endregion

        #region DB PROPERTIES

        /// <summary>
        /// Tells us if there is an open connection to DB
        /// </summary>
        public bool IsOpen
        {
            // Any state other than Open counts as closed, including Connecting and Broken.
            get { return dbConnection.State == ConnectionState.Open; }
        }

        #endregion



        #region CALIBRATIONS
        /// <summary>
        /// Inserts or updates the calibration for one FTDI serial. Returns the affected row count,
        /// or -2 when the connection is closed or a command throws.
        /// </summary>
        public int SetCalibration(Calibration calibration)
        {
            lock (locker)
            {
                if (IsOpen)
                {
                    try
                    {
                        // check if serail number already exist
                        SqlCommand cmd = new SqlCommand("Select * FROM VacuumCalibrations where FTDISerial=@serial", dbConnection);
                        cmd.Parameters.Add("@serial", SqlDbType.NChar).Value = calibration.FTDISerialNumber;
                        // ExecuteScalar gives null when the query returns no row, so null means
                        // the serial has no calibration yet.
                        if (cmd.ExecuteScalar() == null)
                        {
                            // Column order here (serial, zero, 1000, 900) is the order
                            // GetCalibration relies on when it reads by ordinal.
                            SqlCommand insertCmd = new SqlCommand("INSERT INTO VacuumCalibrations(FTDISerial,CalibrationZero,Calibration1000,Calibration900) VALUES(@serial,@cz,@c1000,@c900)", dbConnection);
                            insertCmd.Parameters.Add("@serial", SqlDbType.NChar).Value = calibration.FTDISerialNumber;
                            insertCmd.Parameters.Add("@cz", SqlDbType.Int).Value = calibration.ZeroPressure;
                            insertCmd.Parameters.Add("@c1000", SqlDbType.Int).Value = calibration._1000Pressure;
                            insertCmd.Parameters.Add("@c900", SqlDbType.Int).Value = calibration._900Pressure;
                            insertCmd.CommandType = CommandType.Text;
                            return insertCmd.ExecuteNonQuery();
                        }
                        else // existing serial number, update results
                        {
                            SqlCommand updateCmd = new SqlCommand("Update VacuumCalibrations SET CalibrationZero=@cz,Calibration1000=@c1000,Calibration900=@c900 where FTDISerial = @serial", dbConnection);
                            updateCmd.Parameters.Add("@serial", SqlDbType.NChar).Value = calibration.FTDISerialNumber;
                            updateCmd.Parameters.Add("@cz", SqlDbType.Int).Value = calibration.ZeroPressure;
                            updateCmd.Parameters.Add("@c1000", SqlDbType.Int).Value = calibration._1000Pressure;
                            updateCmd.Parameters.Add("@c900", SqlDbType.Int).Value = calibration._900Pressure;
                            updateCmd.CommandType = CommandType.Text;
                            return updateCmd.ExecuteNonQuery();
                        }

                    }
                    catch (Exception ex)
                    {
                        // After logging, control falls through to the -2 return.
                        ErrorLog.Instance.Log("DBController SetCalibration: " + ex, false);
                    }
                }
            }
            return -2;
        }

        /// <summary>
        /// Returns null when the connection is closed, when serial is null or empty, when no row
        /// matches, or when reading fails.
        /// </summary>
        public Calibration GetCalibration(string serial)
        {
            Calibration calibration = null;
            lock (locker)
            {
                if (IsOpen && !String.IsNullOrEmpty(serial))
                {
                    // Uses an untyped AddWithValue parameter, while SetCalibration uses a typed
                    // NChar parameter for the same column.
                    SqlCommand cmd = new SqlCommand("Select * FROM VacuumCalibrations where FTDISerial = @Serial", dbConnection);
                    cmd.Parameters.AddWithValue("@Serial", serial);
                    try
                    {
                        SqlDataReader reader = cmd.ExecuteReader();
                        try
                        {
                            // If several rows match, the last one read wins.
                            while (reader.Read())
                            {
                                // Reads ordinals 1 to 3 as ints in the insert's column order. The
                                // serial is taken from the argument, not from the row.
                                calibration = new Calibration()
                                {
                                    FTDISerialNumber = serial,
                                    ZeroPressure = reader.GetInt32(1),
                                    _1000Pressure = reader.GetInt32(2),
                                    _900Pressure = reader.GetInt32(3)
                                };
                            }
                        }
                        catch (Exception ex)
                        {
                            ErrorLog.Instance.Log("DBController GetCalibration 1: " + ex, false);
                        }
                        // Closed even after a read error, because the connection cannot run the
                        // next command while this reader is open.
                        reader.Close();
                    }
                    catch (Exception ex)
                    {
                        ErrorLog.Instance.Log("DBController GetCalibration 2: " + ex, false);
                    }
                }
            }
            return calibration;
        }
        #endregion

        #region TEST RESULTS

        /// <summary>
        /// Works in three steps: find or create a Devices row for the header's serial number,
        /// insert the result row and get its new id, then insert one measurement row per
        /// measurement. Returns 0 once the result insert has run, and -2 when the connection is
        /// closed or anything throws.
        /// </summary>
        public int CreateTestResult(TestResult testResult)
        {
            lock (locker)
            {
                try
                {
                    if (IsOpen)
                    {
                        // 0 means no device is linked. It stays 0 when the header has no serial
                        // number.
                        int deviceRef = 0;
                        // SERIAL NUMBER (if exists)
                        if (!String.IsNullOrEmpty(testResult.Header.SerialNumber))
                        {
                            SqlCommand cmd = new SqlCommand("Select Id FROM Devices where SerialNumber = @serialNumber", dbConnection);
                            cmd.Parameters.AddWithValue("@serialNumber", testResult.Header.SerialNumber);

                            SqlDataReader reader = cmd.ExecuteReader();
                            try
                            {
                                while (reader.Read())
                                {
                                    // If several devices share the serial, the last Id read is
                                    // used.
                                    deviceRef = reader.GetInt32(0);
                                }
                            }
                            catch (Exception ex)
                            {
                                ErrorLog.Instance.Log("DBController CreateTestResult 1: " + ex, false);
                            }
                            // Must close before the insert below, which uses the same connection.
                            reader.Close();
                            try
                            {
                                if (deviceRef == 0)
                                {
                                    // SCOPE_IDENTITY() returns the new identity as a SQL numeric,
                                    // which ExecuteScalar hands back as a decimal.
                                    cmd = new SqlCommand("INSERT INTO Devices(SerialNumber,ProcessorID,CreationTime) VALUES(@SerialNumber,@ProcessorID,@CreationTime) SELECT SCOPE_IDENTITY() as Id", dbConnection);
                                    cmd.Parameters.AddWithValue("@CreationTime", testResult.Header.TestTime);
                                    cmd.Parameters.AddWithValue("@ProcessorID", DBNull.Value);

                                    if (String.IsNullOrEmpty(testResult.Header.SerialNumber))
                                    {
                                        cmd.Parameters.AddWithValue("@SerialNumber", DBNull.Value);
                                    }
                                    else
                                    {
                                        cmd.Parameters.AddWithValue("@SerialNumber", testResult.Header.SerialNumber);
                                    }

                                    cmd.CommandType = CommandType.Text;
                                    object deviceId = cmd.ExecuteScalar();
                                    // -3 marks a failed device insert. It is not positive, so the
                                    // result below gets a NULL DeviceRef.
                                    deviceRef = (deviceId is decimal) ? Convert.ToInt32(deviceId) : -3;
                                }
                            }
                            catch (Exception ex)
                            {
                                ErrorLog.Instance.Log("DBController CreateTestResult 2: " + ex, false);
                            }
                        }

                        SqlCommand createResult = new SqlCommand("INSERT INTO VacuumTestResults(DeviceRef,VacuumRevRef,Result,TestDate,FTDISerial) VALUES(@deviceRef,@vacuumRevRef,@result,@testDate,@ftdiSerial) SELECT SCOPE_IDENTITY() as Id", dbConnection);
                        // Any value that is not positive (0 with no serial, -3 after a failed
                        // insert) is stored as NULL.
                        if (deviceRef > 0)
                        {
                            createResult.Parameters.AddWithValue("@DeviceRef", deviceRef);
                        }
                        else
                        {
                            createResult.Parameters.AddWithValue("@DeviceRef", DBNull.Value);
                        }

                        // Links the result to the test revision that was run.
                        createResult.Parameters.AddWithValue("@vacuumRevRef", testResult.Header.UsedTest.Id);
                        // The result is stored as its ToString text.
                        createResult.Parameters.AddWithValue("@result", testResult.Result.ToString());
                        createResult.Parameters.AddWithValue("@testDate", testResult.Header.TestTime);
                        createResult.Parameters.AddWithValue("@ftdiSerial", testResult.Header.FTDI);
                        createResult.CommandType = CommandType.Text;
                        object resultId = createResult.ExecuteScalar();

                        // Same decimal check as the device insert. -3 means no id came back.
                        int resultRef = (resultId is decimal) ? Convert.ToInt32(resultId) : -3;

                        // Measurements are written only when the result row has a valid id. The
                        // method still returns 0 if it does not.
                        if (resultRef > 0)
                        {
                            foreach (Measurement measurement in testResult.Measurements)
                            {
                                // Each measurement is a separate insert with no enclosing
                                // transaction. If one throws, the rows already written stay, the
                                // loop stops, and the method returns -2.
                                createResult = new SqlCommand("INSERT INTO VacuumTestMeasurements(ResultRef,FTDIValue,mbValue,TestDate) VALUES(@ResultRef,@FTDIValue,@mbValue,@TestDate)", dbConnection);
                                createResult.Parameters.AddWithValue("@ResultRef", resultRef);
                                createResult.Parameters.AddWithValue("@FTDIValue", measurement.FTDIValue);
                                createResult.Parameters.AddWithValue("@mbValue", measurement.mbValue);
                                createResult.Parameters.AddWithValue("@TestDate", measurement.MeasurementTime);
                                createResult.CommandType = CommandType.Text;
                                createResult.ExecuteNonQuery();
                            }
                        }

                        return 0;
                    }
                }
                catch (Exception ex)
                {
                    // Also catches failures from the device lookup, whose reader is opened outside
                    // its own try.
                    ErrorLog.Instance.Log("DBController CreateTestResult 3: " + ex, false);
                }
            }

            return -2;
        }

        #endregion

        #region VACUUM TESTS

        /// <summary>
        /// Inserts a new test definition under the caller's Id. Returns the affected row count (1
        /// on success), or -2 when the connection is closed or any step throws.
        /// </summary>
        public int CreateVacuumTest(Model.Test.VacuumTest vacuumTest)
        {
            lock (locker)
            {
                try
                {
                    if (IsOpen)
                    {
                        SqlCommand cmd = new SqlCommand("INSERT INTO VacuumTests(Id,Name,VacuumImage,CreationTime) VALUES(@id,@name,@image,@creationTime)", dbConnection);
                        cmd.Parameters.AddWithValue("@id", vacuumTest.Id);
                        cmd.Parameters.AddWithValue("@name", vacuumTest.Name);

                        // default(DateTime) is year 1, which SqlDbType.DateTime cannot hold
                        // because its range starts in 1753. An unset LastEdit is therefore
                        // replaced with the current time.
                        if (vacuumTest.LastEdit != default(DateTime))
                        {
                            cmd.Parameters.AddWithValue("@creationTime", vacuumTest.LastEdit);
                        }
                        else // make sure no dates with year = 1
                        {
                            cmd.Parameters.Add("@creationTime", SqlDbType.DateTime).Value = DateTime.Now;
                        }

                        if (vacuumTest.Img == null)
                        {
                            // A missing image is stored as NULL; GetVacuumTests reads that back as
                            // a test without Img.
                            cmd.Parameters.Add("@image", SqlDbType.Image).Value = DBNull.Value;
                        }
                        else
                        {
                            // The image is saved as a single-frame PNG. The cast requires Img to
                            // be a BitmapSource at runtime; any other type throws, and the method
                            // returns -2.
                            PngBitmapEncoder encoder = new PngBitmapEncoder();
                            encoder.Frames.Add(BitmapFrame.Create((BitmapSource)vacuumTest.Img));

                            using (MemoryStream outputStream = new MemoryStream())
                            {
                                encoder.Save(outputStream);
                                // ToArray copies the bytes out before the stream is disposed.
                                cmd.Parameters.AddWithValue("@image", outputStream.ToArray());
                            }
                        }

                        cmd.CommandType = CommandType.Text;
                        return cmd.ExecuteNonQuery();
                    }
                }
                catch (Exception ex)
                {
                    ErrorLog.Instance.Log("DBController CreateVacuumTest: " + ex, false);
                }
            }
            return -2;
        }

        /// <summary>
        /// Reads every test definition by ordinal: 0 is the Guid id, 1 the name, 2 the image bytes,
        /// 3 the date. This is the same column order the insert uses. On a read error, the tests
        /// read so far are returned.
        /// </summary>
        public ObservableCollection<Model.Test.VacuumTest> GetVacuumTests()
        {
            ObservableCollection<Model.Test.VacuumTest> lstVacuumTests = new ObservableCollection<Model.Test.VacuumTest>();
            lock (locker)
            {
                if (IsOpen)
                {
                    SqlCommand cmd = new SqlCommand("Select * FROM VacuumTests", dbConnection);

                    // This call sits outside the try, so an exception from it leaves the method
                    // uncaught.
                    SqlDataReader reader = cmd.ExecuteReader();

                    try
                    {
                        while (reader.Read())
                        {
                            object imageObject = reader.GetValue(2);
                            // A NULL image arrives as DBNull, not byte[], so such rows take the
                            // branch without an image.
                            if (imageObject is byte[])
                            {
                                BitmapImage img = new BitmapImage();
                                using (MemoryStream ms = new MemoryStream((byte[])imageObject))
                                {
                                    img.BeginInit();
                                    // OnLoad decodes the whole image during EndInit, so the bitmap
                                    // stays usable after the using block disposes the stream.
                                    img.CacheOption = BitmapCacheOption.OnLoad;
                                    img.StreamSource = ms;
                                    img.EndInit();
                                }

                                Guid vacTestId = reader.GetGuid(0);
                                // Rows whose id is Guid.Empty are skipped.
                                if (vacTestId != Guid.Empty)
                                {
                                    lstVacuumTests.Add(new Model.Test.VacuumTest(vacTestId) { Name = reader.GetString(1), Img = img, LastEdit = reader.GetDateTime(3) });
                                }
                            }
                            else
                            {
                                Guid vacTestId = reader.GetGuid(0);
                                if (vacTestId != Guid.Empty)
                                {
                                    lstVacuumTests.Add(new Model.Test.VacuumTest(vacTestId) { Name = reader.GetString(1), LastEdit = reader.GetDateTime(3) });
                                }
                            }

                        }
                    }
                    catch (Exception ex)
                    {
                        ErrorLog.Instance.Log("DBController GetVacuumTests: " + ex, false);
                    }

                    reader.Close();
                }
            }
            return lstVacuumTests;
        }

        /// <summary>
        /// Overwrites name, image and date for the row with the same Id. Returns the affected row
        /// count, which is 0 when no row has that Id, or -2 when closed or on error.
        /// </summary>
        public int UpdateVacuumTest(Model.Test.VacuumTest vacuumTest)
        {
            lock (locker)
            {
                try
                {
                    if (IsOpen)
                    {
                        SqlCommand cmd = new SqlCommand("Update VacuumTests SET Name=@name,VacuumImage=@image,CreationTime=@creationTime where Id = @id", dbConnection);
                        cmd.Parameters.AddWithValue("@id", vacuumTest.Id);
                        cmd.Parameters.AddWithValue("@name", vacuumTest.Name);
                        // As in CreateVacuumTest, an unset LastEdit becomes the current time, so no year-1 date reaches the column.
                        cmd.Parameters.AddWithValue("@creationTime", vacuumTest.LastEdit != default(DateTime) ? vacuumTest.LastEdit : DateTime.Now);

                        // A null image clears any image stored before.
                        if (vacuumTest.Img == null)
                        {
                            cmd.Parameters.Add("@image", SqlDbType.Image).Value = DBNull.Value;
                        }
                        else
                        {
                            PngBitmapEncoder encoder = new PngBitmapEncoder();
                            encoder.Frames.Add(BitmapFrame.Create((BitmapSource)vacuumTest.Img));

                            using (MemoryStream outputStream = new MemoryStream())
                            {
                                encoder.Save(outputStream);
                                cmd.Parameters.AddWithValue("@image", outputStream.ToArray());
                            }
                        }

                        cmd.CommandType = CommandType.Text;
                        return cmd.ExecuteNonQuery();
                    }
                }
                catch (Exception ex)
                {
                    ErrorLog.Instance.Log("DBController UpdateVacuumTest: " + ex, false);
                }
            }
            return -2;
        }

        #endregion

        #region TEST REVISIONS
        /// <summary>
        /// Returns the Revision column truncated to int; for example, 2.7 gives 2. Returns 0 when
        /// no row matches, -1 when reading fails, and -2 when the connection is closed or the id is
        /// Guid.Empty.
        /// </summary>
        public int GetVersion(Guid id)
        {
            lock (locker)
            {
                if (IsOpen && id != Guid.Empty)
                {
                    double rev = 0;
                    SqlCommand cmd = new SqlCommand("Select Revision FROM VacuumRevisions where Id = @id", dbConnection);
                    cmd.Parameters.AddWithValue("@id", id);

                    // Opened outside the try, so an exception from ExecuteReader is not caught
                    // here.
                    SqlDataReader reader = cmd.ExecuteReader();

                    try
                    {
                        while (reader.Read())
                        {
                            // GetDouble needs the column to be a SQL float. Any other type throws
                            // and leads to -1.
                            rev = reader.GetDouble(0);
                        }
                        // Closed here because the return skips the Close after the catch.
                        reader.Close();
                        return (int)rev;
                    }
                    catch (Exception ex)
                    {
                        ErrorLog.Instance.Log("DBController GetVersion: " + ex, false);
                    }

                    // Reached only after an exception while reading.
                    reader.Close();
                    return -1; // invalid entry
                }
            }
            return -2;
        }
        #endregion

        #region GUIDES
        /// <summary>
        /// Returns the setup steps of one revision: text at ordinal 2 and optional image bytes at
        /// ordinal 3. The query has no ORDER BY, so the step order is whatever order the server
        /// returns the rows in.
        /// </summary>
        public ObservableCollection<Model.Test.Guide> GetSetupGuides(Guid revRefId)
        {
            ObservableCollection<Model.Test.Guide> guides = new ObservableCollection<Model.Test.Guide>();
            lock (locker) // not to access revs at the same!
            {
                if (IsOpen)
                {
                    SqlCommand cmd = new SqlCommand("Select * FROM VacuumSetupGuides where VacuumRevRef = @ref", dbConnection);
                    cmd.Parameters.AddWithValue("@ref", revRefId);
                    // Outside the try, so an exception from ExecuteReader reaches the caller.
                    SqlDataReader reader = cmd.ExecuteReader();

                    try
                    {
                        while (reader.Read())
                        {
                            Model.Test.Guide guide = new Model.Test.Guide();
                            // GetString throws on a NULL text, which ends the loop; the steps read
                            // before it are still returned.
                            guide.Text = reader.GetString(2);

                            object imageObject = reader.GetValue(3);
                            if (imageObject is byte[])
                            {
                                BitmapImage img = new BitmapImage();
                                using (MemoryStream ms = new MemoryStream((byte[])imageObject))
                                {
                                    img.BeginInit();
                                    img.CacheOption = BitmapCacheOption.OnLoad;
                                    img.StreamSource = ms;
                                    img.EndInit();
                                }
                                // Same OnLoad decoding as in GetVacuumTests, so the image survives
                                // the disposed stream.
                                guide.Img = img;
                            }

                            guides.Add(guide);
                        }
                    }
                    catch (Exception ex)
                    {
                        ErrorLog.Instance.Log("DBController GetSetupGuides: " + ex, false);
                    }

                    reader.Close();
                }
            }

            return guides;
        }

        /// <summary>
        /// CREATE A SETUP GUID STEP
        /// </summary>
        public int CreateSetupGuide(Model.Test.Guide guide, Guid revRefId)
        {
            lock (locker)
            {
                if (IsOpen)
                {
                    try
                    {
                        SqlCommand cmd = new SqlCommand("INSERT INTO VacuumSetupGuides(VacuumRevRef,Text,Image) VALUES(@RefId,@Text,@image)", dbConnection);
                        cmd.Parameters.AddWithValue("@RefId", revRefId);
                        cmd.Parameters.AddWithValue("@Text", guide.Text);

                        if (guide.Img == null)
                        {
                            // A step without an image is stored with a NULL Image column.
                            cmd.Parameters.Add("@image", SqlDbType.Image).Value = DBNull.Value;
                        }
                        else
                        {
                            PngBitmapEncoder encoder = new PngBitmapEncoder();
                            encoder.Frames.Add(BitmapFrame.Create((BitmapSource)guide.Img));

                            using (MemoryStream outputStream = new MemoryStream())
                            {
                                encoder.Save(outputStream);
                                cmd.Parameters.AddWithValue("@image", outputStream.ToArray());
                            }
                        }

                        cmd.CommandType = CommandType.Text;
                        return cmd.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        ErrorLog.Instance.Log("DBController CreateSetupGuide: " + ex, false);
                    }
                }
            }
            return -2;
        }

        /// <summary>
        /// GET A COLLECTION OF FINISHING STEPS
        /// </summary>
        public ObservableCollection<Model.Test.Guide> GetFinishGuides(Guid revRefId)
        {
            ObservableCollection<Model.Test.Guide> guides = new ObservableCollection<Model.Test.Guide>();
            lock (locker) // not to access revs at the same!
            {
                if (IsOpen)
                {
                    SqlCommand cmd = new SqlCommand("Select * FROM VacuumFinishGuides where VacuumRevRef = @ref", dbConnection);
                    cmd.Parameters.AddWithValue("@ref", revRefId);
                    // Outside the try, so a failing ExecuteReader is not logged here.
                    SqlDataReader reader = cmd.ExecuteReader();

                    try
                    {
                        while (reader.Read())
                        {
                            Model.Test.Guide guide = new Model.Test.Guide();
                            // A NULL text throws and ends the read, and the partial list is
                            // returned.
                            guide.Text = reader.GetString(2);

                            object imageObject = reader.GetValue(3);
                            if (imageObject is byte[])
                            {
                                BitmapImage img = new BitmapImage();
                                using (MemoryStream ms = new MemoryStream((byte[])imageObject))
                                {
                                    img.BeginInit();
                                    img.CacheOption = BitmapCacheOption.OnLoad;
                                    img.StreamSource = ms;
                                    img.EndInit();
                                }
                                guide.Img = img;
                            }

                            guides.Add(guide);
                        }
                    }
                    catch (Exception ex)
                    {
                        ErrorLog.Instance.Log("DBController GetFinishGuides: " + ex, false);
                    }

                    reader.Close();
                }
            }

            return guides;
        }

        /// <summary>
        /// CREATE A FINISHING GUIDE STEP
        /// </summary>
        public int CreateFinishGuide(Model.Test.Guide guide, Guid revRefId)
        {
            lock (locker)
            {
                if (IsOpen)
                {
                    try
                    {
                        SqlCommand cmd = new SqlCommand("INSERT INTO VacuumFinishGuides(VacuumRevRef,Text,Image) VALUES(@RefId,@Text,@image)", dbConnection);
                        cmd.Parameters.AddWithValue("@RefId", revRefId);
                        cmd.Parameters.AddWithValue("@Text", guide.Text);

                        if (guide.Img == null)
                        {
                            cmd.Parameters.Add("@image", SqlDbType.Image).Value = DBNull.Value;
                        }
                        else
                        {
                            // Encoded as a single-frame PNG, which GetFinishGuides decodes with
                            // BitmapImage.
                            PngBitmapEncoder encoder = new PngBitmapEncoder();
                            encoder.Frames.Add(BitmapFrame.Create((BitmapSource)guide.Img));

                            using (MemoryStream outputStream = new MemoryStream())
                            {
                                encoder.Save(outputStream);
                                cmd.Parameters.AddWithValue("@image", outputStream.ToArray());
                            }
                        }

                        cmd.CommandType = CommandType.Text;
                        return cmd.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        ErrorLog.Instance.Log("DBController CreateFinishGuide: " + ex, false);
                    }
                }
            }
            return -2;
        }

        #endregion

    }
}
