// Stand-in for FTDI's chip-ID wrapper (assembly FTChipIDNet), which no package registry serves
// and which reads the chip of a connected FTDI device. This machine has no such device, so it
// reports none. Only the calls Dep_Device_Manager makes are here.
using System;

namespace FTChipID
{
    public class ChipIDException : Exception
    {
        public ChipIDException(string message) : base(message) { }
    }

    public class ChipID
    {
        public static void GetNumDevices(ref int numDevices)
        {
            numDevices = 0;
        }

        public static void GetDeviceSerialNumber(int index, ref string serialNumber, int length)
        {
            throw NoDevice(index);
        }

        public static void GetDeviceDescription(int index, ref string description, int length)
        {
            throw NoDevice(index);
        }

        public static void GetDeviceLocationID(int index, ref int locationID)
        {
            throw NoDevice(index);
        }

        public static void GetDeviceChipID(int index, ref int chipID)
        {
            throw NoDevice(index);
        }

        private static ChipIDException NoDevice(int index)
        {
            return new ChipIDException("No FTDI device at index " + index);
        }
    }
}
