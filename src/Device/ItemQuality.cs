/*
 * Lists item quality codes: BAD, UNCERTAIN and GOOD fill the top two bits, and the other values
 * add low bits to one of them, e.g. LAST_USABLE 0x44 = 0x40 + 4.
 */
namespace OPCDeviceService.Device
{
    public enum ItemQuality
    {
        BAD = 0,
        UNCERTAIN = 0x40,
        GOOD = 0xc0,
        NOT_CONNECTED = 8,
        DEVICE_FAILURE = 12,
        SENSOR_FAILURE = 16,
        LAST_KNOWN = 20,
        COMM_FAILURE = 24,
        OUT_OF_SERVICE = 28,
        LAST_USABLE = 0x44,
        SENSOR_CAL = 0x50,
        EGU_EXCEEDED = 0x54,
        SUB_NORMAL = 0x58,
        LOCAL_OVERRIDE = 0xd8,
        CONFIG_ERROR = 4
    }
}
