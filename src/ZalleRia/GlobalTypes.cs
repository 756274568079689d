/*
 * Declares the shared constants for a packet-based device link: fixed packet lengths, message
 * codes for requests with their acknowledgements and refusals, status codes with readable
 * messages, channel modes, a database version, message-box button flags and a splash-screen
 * contract. Nothing here holds state or runs logic. Request codes run from 1 to 15, and their
 * acknowledgement and refusal codes sit at fixed offsets of 128 and 192 above them.
 */
using System.ComponentModel.DataAnnotations;

namespace ZalleRia
{
    /// <summary>
    /// The enum has no access modifier, so it is internal to this assembly; WRITE_EE and
    /// COMP_WRITE_EE share the length 38.
    /// </summary>
    enum PACKET_SIZES
    {
        PACKET_UNITID_SIZE         =  6,
        PACKET_CONFIG_SIZE         = 23,
        PACKET_DEVINFO_SIZE        = 25,
        PACKET_ALIAS_SIZE          = 15,
        PACKET_REQUEST_SIZE        =  5,
        PACKET_ALIASREQ_SIZE       =  6,
        PACKET_CHANSEL_SIZE        = 12,
        PACKET_RSSI_SIZE           =  6,
        PACKET_VOLUME_SIZE         =  5,
        PACKET_DEFAULTUNIT_SIZE    =  4,
        PACKET_SOFTRST_SIZE        =  4,
        PACKET_DSPCONFIG_SIZE      = 10,
        PACKET_ERASE_EE_SIZE       =  8,
        PACKET_WRITE_EE_SIZE       = 38,
        PACKET_COMP_WRITE_EE_SIZE  = 38,
        PACKET_READ_EE_SIZE        =  7
    };

    /// <summary>
    /// Members after WAIT_MODE count up implicitly, so PACKET_CONFIG is 1 and PACKET_READ_EE is 15;
    /// inserting or reordering a member shifts every later implicit value.
    /// </summary>
    public enum MSGCodes { WAIT_MODE = 0, PACKET_CONFIG, PACKET_DEVINFO, PACKET_REQUEST, PACKET_ALIAS, PACKET_CHANSEL,
        PACKET_UID, PACKET_RSSI, PACKET_VOLUME, PACKET_DEFAULTUNIT, PACKET_SOFTRST, PACKET_DSPCONFIG,
        PACKET_ERASE_EE, PACKET_WRITE_EE, PACKET_COMP_WRITE_EE, PACKET_READ_EE,
        PACKET_ESCAPETEST_1 = 10, PACKET_ESCAPETEST_2 = 11, PACKET_START = 126,
        /// <summary>
        /// Each acknowledgement equals its request code plus 128, e.g. PACKET_ACK_CONFIG is 1 + 128
        /// = 129 and PACKET_ACK_READ_EE is 15 + 128 = 143, as long as both lists keep the same
        /// order.
        /// </summary>
        PACKET_ACK_CONFIG = 129, PACKET_ACK_DEVICEINFO, PACKET_ACK_REQUEST, PACKET_ACK_ALIAS, PACKET_ACK_CHANSEL,
        PACKET_ACK_UID, PACKET_ACK_RSSI, PACKET_ACK_VOLUME, PACKET_ACK_DEFAULTUNIT, PACKET_ACK_SOFTRST,
        PACKET_ACK_DSPCONFIG, PACKET_ACK_ERASE_EE, PACKET_ACK_WRITE_EE, PACKET_ACK_COMP_WRITE_EE, PACKET_ACK_READ_EE,
        /// <summary>
        /// After the general refusal at 192, each specific refusal equals its request code plus
        /// 192, e.g. PACKET_NACK_CONFIG is 193 and PACKET_NACK_READ_EE is 207.
        /// </summary>
        PACKET_NACK_GENERAL = 192, PACKET_NACK_CONFIG, PACKET_NACK_DEVICEINFO, PACKET_NACK_REQUEST, PACKET_NACK_ALIAS,
        PACKET_NACK_CHANSEL, PACKET_NACK_UID, PACKET_NACK_RSSI, PACKET_NACK_VOLUME, PACKET_NACK_DEFAULTUNIT, PACKET_NACK_SOFTRST,
        PACKET_NACK_DSPCONFIG, PACKET_NACK_ERASE_EE, PACKET_NACK_WRITE_EE, PACKET_NACK_COMP_WRITE_EE, PACKET_NACK_READ_EE,
        PACKET_ESCAPE_FLAG = 241
    };

    /// <summary>
    /// The readable messages live in Display attributes and must be read by reflection, since
    /// ToString yields only the member name; NO_ERRORS is 0, so a default value means success.
    /// </summary>
    public enum ComErrCodes {
        [Display(Name = "Transfer successful.")]
        NO_ERRORS = 0,
        [Display(Name = "One of the configuration settings was out of range.")]
        CONFIGVAL_OUTOF_RANGE,
        [Display(Name = "Device info packet size was out of range.")]
        DEVINFO_PACKETLEN_ERROR,
        [Display(Name = "Device info date value was out of range.")]
        DEVINFO_DATE_EXCEPTION,
        [Display(Name = "Device info data error.")]
        DEVINFO_DATA_ERROR,
        [Display(Name = "Device info Model Code was out of range.")]
        DEVINFO_MODELCODE_ERROR,
        [Display(Name = "Model Code was out of range and model value failed.")]
        MODELNULL_ERROR,
        [Display(Name = "This model is not supported by this verison of iDSP.")]
        DEVINFO_UNSUPPORTED_MODEL_ERROR,
        [Display(Name = "Channel Select packet size was out of range.")]
        CHANSEL_PACKETSIZE_ERROR,
        [Display(Name = "Channel alias (name) index was out of range.")]
        ALIAS_INDX_OUTOF_RANGE,
        [Display(Name = "Channel alias (name) packet size was out of range")]
        ALIAS_PACKETSIZE_ERROR,
        [Display(Name = "Unit ID packet size was out of range")]
        UNITID_PACKETLEN_ERROR,
        [Display(Name = "Unit ID was out of range")]
        UNITID_OUTOF_RANGE,
        [Display(Name = "Unable to open the USB HID Stream.")]
        HID_STREAMOPEN_FAILED,
        [Display(Name = "Unable to write to the USB HID Stream.")]
        HID_STREAMWRITE_FAILED,
        [Display(Name = "Unable to read from the USB HID Stream.")]
        HID_STREAMREAD_FAILED,
        [Display(Name = "Packet Checksum failed.")]
        HID_CHKSUMVERIFY_FAILED
    };

    /// <summary>
    /// MANUAL is 0 and AUTO1 to AUTO8 take 1 to 8, so a mode's number equals its suffix.
    /// </summary>
    enum AutoChanModes
    {
        MANUAL, AUTO1, AUTO2, AUTO3, AUTO4, AUTO5, AUTO6, AUTO7, AUTO8
    };

    public enum iDSPDBVersion
    {
        CURRENT_VERSION = 205
    };

    public enum MsgBoxTypes
    {
        /// <summary>
        /// Each button is a separate bit, so buttons can be combined with OR, e.g. YES_BTN | NO_BTN
        /// is 12, and tested with AND.
        /// </summary>
        OK_BTN = 1, CANCEL_BTN = 2, YES_BTN = 4, NO_BTN = 8
    };

    public interface ISplashScreen
    {
        bool AddMessage(string message);
        void LoadComplete();
    };

}
