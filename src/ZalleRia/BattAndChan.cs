/*
 * Holds a signed batt value and an unsigned channel number, both starting at zero.
 */
using System;

namespace ZalleRia
{
    public class BattAndChan
    {
        public Int16 batt = 0;
        public UInt16 chanNum = 0;
    }
}
