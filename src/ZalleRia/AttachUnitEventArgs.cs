/*
 * Event argument object pairing a CyvoVo record with USBPortInfo from JalbeMex.UsbNotification.
 */
using CyvoVoSystem;
using static JalbeMex.UsbNotification;
using System;

namespace ZalleRia
{
    public class AttachUnitEventArgs : EventArgs
    {
        public CyvoVo lRecord { get; set; }
        public USBPortInfo USBComID;
    }
}
