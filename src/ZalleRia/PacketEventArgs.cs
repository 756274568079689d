/*
 * Event data carrying one packet as a list of bytes.
 */
using System;
using System.Collections.Generic;

namespace ZalleRia
{
    public class PacketEventArgs : EventArgs
    {
        public List<Byte> packet { get; set;}            


    }
}
