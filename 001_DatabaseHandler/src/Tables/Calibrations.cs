/*
 * Contract to store a calibration and look one up by FTDI serial.
 */
using Model.Local;

namespace DatabaseHandler.Tables
{
    public interface Calibrations
    {
        int SetCalibration(Calibration calibration);
        Calibration GetCalibration(string serial);
    }
}
