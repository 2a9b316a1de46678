/*
 * Declares enums naming the device type and description through Description attributes, plus
 * status codes where 48 is the bit union of 16 and 32.
 */
#region using

using System.ComponentModel;

#endregion using

namespace FTDIHandler
{
    public enum FTDI_TYPES
    {
        [Description("FT_DEVICE_232R")]
        FT_DEVICE_232R,
    }

    public enum FTDI_DESCRIPTIONS
    {
        [Description("ELVABEX IO TOOL")]
        FTDI_USB,
    }

    public enum FTID_Status_Message
    {
        Disabled = 0,
        EnableVacuum = 16,
        EnablePump = 32,
        EnableVacuumAndPump = 48,
    }
}
