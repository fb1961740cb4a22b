// Stand-in for FTDI's managed D2XX wrapper FTD2XX_NET.dll and the FT232H attached to it.
// There is no USB device here and no registry serves the wrapper, so this small assembly holds
// only the members the project calls. The attached devices are a static list of serial numbers
// (empty: no device); every byte written to an open device is recorded, and a read hands over
// what is queued as the device's answer, up to the count asked (FT_OK and the count actually
// read, as the real driver does on its timeout). With real hardware, FTDI's FTD2XX_NET.dll is
// referenced instead.
using System;
using System.Collections.Generic;

namespace FTD2XX_NET
{
    public class FTDI
    {
        public enum FT_STATUS
        {
            FT_OK = 0,
            FT_INVALID_HANDLE = 1,
            FT_DEVICE_NOT_FOUND = 2
        }

        public static List<string> AttachedSerialNumbers = new List<string>();
        public static List<byte> WrittenBytes = new List<byte>();
        public static Queue<byte> AnswerBytes = new Queue<byte>();

        int open_index = -1;

        public bool IsOpen
        {
            get
            {
                return open_index >= 0;
            }
        }

        FT_STATUS opened_status()
        {
            return IsOpen ? FT_STATUS.FT_OK : FT_STATUS.FT_INVALID_HANDLE;
        }

        public FT_STATUS GetNumberOfDevices(ref UInt32 devcount)
        {
            devcount = (UInt32)AttachedSerialNumbers.Count;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS Rescan()
        {
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS OpenByIndex(UInt32 index)
        {
            if (index >= AttachedSerialNumbers.Count)
            {
                return FT_STATUS.FT_DEVICE_NOT_FOUND;
            }
            open_index = (int)index;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS OpenBySerialNumber(string serialnumber)
        {
            int index = AttachedSerialNumbers.IndexOf(serialnumber);
            return index < 0 ? FT_STATUS.FT_DEVICE_NOT_FOUND : OpenByIndex((UInt32)index);
        }

        public FT_STATUS Close()
        {
            FT_STATUS ftStatus = opened_status();
            open_index = -1;
            return ftStatus;
        }

        public FT_STATUS GetSerialNumber(out string SerialNumber)
        {
            SerialNumber = IsOpen ? AttachedSerialNumbers[open_index] : "";
            return opened_status();
        }

        public FT_STATUS GetDescription(out string Description)
        {
            Description = IsOpen ? "FT232H" : "";
            return opened_status();
        }

        public FT_STATUS ResetDevice()
        {
            return opened_status();
        }

        /// <summary>
        /// This stub ignores mask and mode. FTD2XX_NET passes them to the device, where 0x02
        /// switches on MPSSE.
        /// </summary>
        public FT_STATUS SetBitMode(byte ucMask, byte ucBitMode)
        {
            return opened_status();
        }

        public FT_STATUS Write(byte[] dataBuffer, Int32 numBytesToWrite, ref UInt32 numBytesWritten)
        {
            numBytesWritten = 0;
            if (IsOpen)
            {
                for (int i = 0; i < numBytesToWrite; i++)
                {
                    WrittenBytes.Add(dataBuffer[i]);
                }
                numBytesWritten = (UInt32)numBytesToWrite;
            }
            return opened_status();
        }

        public FT_STATUS Read(byte[] dataBuffer, UInt32 numBytesToRead, ref UInt32 numBytesRead)
        {
            numBytesRead = 0;
            while (IsOpen && numBytesRead < numBytesToRead && AnswerBytes.Count > 0)
            {
                dataBuffer[numBytesRead++] = AnswerBytes.Dequeue();
            }
            return opened_status();
        }
    }
}
