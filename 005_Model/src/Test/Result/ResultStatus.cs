/*
 * Gives each test result state an explicit code, grouped in tens with gaps between groups.
 */
namespace Model.Test.Result
{
    public enum ResultStatus
    {
        /// <summary>
        /// Zero makes Unknown the default value of any unset status.
        /// </summary>
        Unknown = 0,

        Success = 10,
        Stopped = 20,
        Testing = 30,

        Fallback = 40,

        ReachFailed = 50,
        Reaching = 60,

        ConnectingFailed = 70,
        Connecting = 80,
        ConnectionLost = 90,

        TestFailed = 100,

        Idling = 200,

        Vacuum50 = 210,
        Vacuum70 = 220,
        Vacuum100 = 230,
    }
}
