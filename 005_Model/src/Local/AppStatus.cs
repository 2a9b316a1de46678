/*
 * Lists four things the application can lack: power, calibration, device and database.
 */
namespace Model.Local
{
    public enum AppStatus
    {
        NoPower,
        NoCalibration,
        NoDevice,
        NoDatabase,
    }
}
