/*
 * Wraps one FTDI device handle from the FTD2XX_NET library and drives its MPSSE engine by writing
 * opcode bytes and reading the replies. Channel setup, clock frequency and the register read/write
 * protocol are left to subclasses. A caller counts or lists devices, opens one by index or serial
 * number (which then runs the subclass's InitChannel), and afterwards uses the GPIO, clock and
 * read/write members. Every command method rebuilds its bytes in the shared OutputBuffer from
 * NumBytesToWrite = 0 and reads replies into InBuffer, so calls on one instance must not
 * interleave. Failures are reported through Windows Forms message boxes as well as return values.
 */
using FTD2XX_NET;
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace LibMPSSE_SS
{
    public abstract class FT232H : IDisposable
    {
        /// <summary>
        /// MPSSE command opcodes, each written as the first byte of a command sequence sent to the
        /// device.
        /// </summary>
        protected const byte MSB_FALLING_EDGE_CLOCK_BYTE_OUT = 0x11;
        protected const byte MSB_FALLING_EDGE_CLOCK_BIT_OUT = 0x13;
        protected const byte MSB_RISING_EDGE_CLOCK_BIT_IN = 0x22;
        protected const byte MSB_RISING_EDGE_CLOCK_BYTE_IN = 0x20;
        protected const byte SET_DATA_BITS_LOW_BYTE = 0x80;
        protected const byte READ_DATA_BITS_LOW_BYTE = 0x81;
        protected const byte SET_DATA_BITS_HIGH_BYTE = 0x82;
        protected const byte READ_DATA_BITS_HIGH_BYTE = 0x83;

        
        /// <summary>
        /// Scratch buffers of 65536 bytes shared by every command method. OutputBuffer is filled
        /// from index NumBytesToWrite, and InBuffer receives replies starting at index 0.
        /// </summary>
        protected byte[] OutputBuffer = new byte[65536];
        protected byte[] InBuffer = new byte[65536];
        /// <summary>
        /// Single handle created in the constructor. OpenChannel(string) replaces it with a fresh
        /// FTDI object whenever it is not open.
        /// </summary>
        protected FTDI ftdi_device;

        /// <summary>
        /// Write cursor into OutputBuffer. Each command method resets it to 0, appends its bytes,
        /// then passes it to Write as the byte count.
        /// </summary>
        protected int NumBytesToWrite;
        protected UInt32 NumBytesToRead, NumBytesWritten, NumBytesRead, NumByteRxQueue;
        protected byte _ClkDiv_ValueL = 0x00;
        protected byte _ClkDiv_ValueH = 0x00;

        /// <summary>
        /// Called by both OpenChannel overloads right after a successful open, to configure the
        /// device for the subclass's protocol. Its status is merged into OpenChannel's result.
        /// </summary>
        protected abstract FTDI.FT_STATUS InitChannel();

        public abstract bool Write(byte RegAddr, List<byte> TxData);
        public abstract bool Write(byte RegAddr_h, byte RegAddr_l, List<byte> TxData);
        public abstract bool Write(string TxData_Str);

        public abstract bool Read(byte RegAddr, UInt32 ReadByteCnt, ref List<byte> RxData);
        public abstract bool Read(byte RegAddr_h, byte RegAddr_l, UInt32 ReadByteCnt, ref List<byte> RxData);

        public abstract double ClkFreq_kHz { get; set; }

        public FT232H()
        {
            ftdi_device = new FTDI();
        }

        /// <summary>
        /// Asks the driver how many FTDI devices are attached. Any non-OK status, not only
        /// FT_DEVICE_NOT_FOUND, yields 0.
        /// </summary>
        public UInt32 NumberOfDevices
        {
            get
            {
                UInt32 number = 0;
                FTDI.FT_STATUS ftStatus = FTDI.FT_STATUS.FT_OK;
                ftStatus = ftdi_device.GetNumberOfDevices(ref number);

                if (ftStatus == FTDI.FT_STATUS.FT_DEVICE_NOT_FOUND)
                {
                    return 0;
                }
                else if (ftStatus == FTDI.FT_STATUS.FT_OK)
                {
                    return number;
                }
                else
                {
                    return 0;
                }
            }
        }

        /// <summary>
        /// Reads the serial number only from an already open device. Otherwise it yields an empty
        /// string and false.
        /// </summary>
        public bool GetSerialNumber(out string SerialNo)
        {
            if (ftdi_device.IsOpen)
            {
                ftdi_device.GetSerialNumber(out SerialNo);
                return true;
            }
            SerialNo = "";
            return false;
        }

        /// <summary>
        /// Collects the serial numbers of all attached devices by opening each one by index through
        /// this instance's handle, reading its serial and closing it again. It runs only while that
        /// same handle is closed, and returns false otherwise. Any exception from the driver also
        /// returns false, leaving a partial list. The device count is queried again on every loop
        /// pass.
        /// </summary>
        public bool GetFTDISerialNoList(out List<string> SerialNo)
        {
            SerialNo = new List<string>();

            if (!ftdi_device.IsOpen)
            {
                try
                {
                    ftdi_device.Rescan();
                    string SerialNo_temp;
                    for (uint Index = 0; Index < this.NumberOfDevices; Index++)
                    {
                        ftdi_device.OpenByIndex(Index);
                        ftdi_device.GetSerialNumber(out SerialNo_temp);
                        SerialNo.Add(SerialNo_temp);
                        ftdi_device.Close();
                    }
                    return true;
                }
                catch
                {
                    return false;
                }
            }
            return false;
        }
        /// <summary>
        /// Open FTDI device which is specified by index, then initialize the channel.
        /// </summary>
        /// <param name="Index">Specify which FTDI will be opened. "0" is the first device.</param>
        /// <returns></returns>
        public FTDI.FT_STATUS OpenChannel(uint Index)
        {
            UInt32 numDevs = 0;

            FTDI.FT_STATUS ftStatus = FTDI.FT_STATUS.FT_OK;

            ftStatus = ftdi_device.GetNumberOfDevices(ref numDevs);
            if (ftStatus != FTDI.FT_STATUS.FT_OK)
            {
                MessageBox.Show("Not Found FTDI Device " + ftStatus, "VG7050EAN_ECN_RegWriter", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return ftStatus;
            }
            else if (numDevs == 0)
            {
                MessageBox.Show("Cannot found any FTDI Device", "VG7050EAN_ECN_RegWriter", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return FTDI.FT_STATUS.FT_DEVICE_NOT_FOUND;
            }

            // The device is opened only when the handle is closed. FT_OK is 0, so OR-ing in
            // InitChannel's status leaves FT_OK only if initialisation also succeeds.
            if (!ftdi_device.IsOpen)
            {
                ftStatus = ftdi_device.OpenByIndex(Index);

                if (ftStatus == FTDI.FT_STATUS.FT_OK)
                {
                    ftStatus |= this.InitChannel();
                }
            }
            else
            {
                string Description;
                ftdi_device.GetDescription(out Description);
                MessageBox.Show("FTDI Device is already opened: " + Description, "VG7050EAN_ECN_RegWriter", MessageBoxButtons.OK, MessageBoxIcon.Error);

                // An already open device is shown to the user but returned as FT_OK, so callers
                // cannot tell it apart from a fresh open.
                ftStatus = FTDI.FT_STATUS.FT_OK;
            }
            if (ftStatus != FTDI.FT_STATUS.FT_OK)
            {
                MessageBox.Show("Error: OpenChannel, " + ftStatus, "VG7050EAN_ECN_RegWriter", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            return ftStatus;
        }

        /// <summary>
        /// Open FTDI device which is specified by serial_number, then initialize the channel.
        /// </summary>
        /// <param name="serial_number">FTDI Serial Number.</param>
        /// <returns></returns>
        public FTDI.FT_STATUS OpenChannel(string serial_number)
        {
            UInt32 numDevs = 0;
            FTDI.FT_STATUS ftStatus = FTDI.FT_STATUS.FT_OK;
            // A closed handle is swapped for a new FTDI object before counting and opening. The
            // index overload instead keeps using the constructor's handle.
            if (!ftdi_device.IsOpen) ftdi_device = new FTDI();

            ftStatus = ftdi_device.GetNumberOfDevices(ref numDevs);
            if (ftStatus != FTDI.FT_STATUS.FT_OK)
            {
                MessageBox.Show("Not Found FTDI Device " + ftStatus, "VG7050EAN_ECN_RegWriter", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return ftStatus;
            }
            else if (numDevs == 0)
            {
                MessageBox.Show("Cannot found any FTDI Device", "VG7050EAN_ECN_RegWriter", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return FTDI.FT_STATUS.FT_DEVICE_NOT_FOUND;
            }

            if (!ftdi_device.IsOpen)
            {
                ftStatus = ftdi_device.OpenBySerialNumber(serial_number);

                if (ftStatus == FTDI.FT_STATUS.FT_OK)
                {
                    ftStatus |= this.InitChannel();
                }
            }
            else
            {
                string Description;
                ftdi_device.GetDescription(out Description);
                MessageBox.Show("FTDI Device is already opened: " + Description, "VG7050EAN_ECN_RegWriter", MessageBoxButtons.OK, MessageBoxIcon.Error);

                ftStatus = FTDI.FT_STATUS.FT_OK;
            }
            if (ftStatus != FTDI.FT_STATUS.FT_OK)
            {
                MessageBox.Show("Error: OpenChannel, " + ftStatus, "VG7050EAN_ECN_RegWriter", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            return ftStatus;

        }

        /// <summary>
        /// Explicit interface implementation: a using block closes the device, while Close() stays
        /// callable directly on the class.
        /// </summary>
        void IDisposable.Dispose()
        {
            if (this.ftdi_device != null)
            {
                this.ftdi_device.Close();
            }
        }
        public void Close()
        {
            this.ftdi_device.Close();
        }
        
        public bool IsOpen
        {
            get
            {
                return this.ftdi_device.IsOpen;
            }
        }

        ////////////////// GPIO ////////////////////////////
        #region GPIO section
        /// <summary>
        /// get data pins which have input(Input is irrelevant to ADBUS_EN)
        /// </summary>
        /// <returns></returns>
        public byte ReadADBUS()
        {
            FTDI.FT_STATUS ftStatus = FTDI.FT_STATUS.FT_OK;

            NumBytesToWrite = 0;

            // 0x87 asks the chip to send the pin state back at once, so both bytes go out in one
            // write before the one-byte read.
            OutputBuffer[NumBytesToWrite++] = READ_DATA_BITS_LOW_BYTE;   //0x81
            OutputBuffer[NumBytesToWrite++] = 0x87;                      //Send answer back immediate command

            ftStatus |= ftdi_device.Write(OutputBuffer, NumBytesToWrite, ref NumBytesWritten);

            // Reads one byte into InBuffer[0]. On any failure the method returns 0, which is also
            // a valid pin state.
            ftStatus |= ftdi_device.Read(InBuffer, 1, ref NumBytesRead);

            if (ftStatus == FTDI.FT_STATUS.FT_OK)
            {
                return InBuffer[0];
            }
            else
            {
                System.Windows.Forms.MessageBox.Show("TestReadADBUS Error " + ftStatus);
                return 0;
            }
        }

        /// <summary>
        /// Sends opcode, pin levels and direction mask as one three-byte command. Errors only raise
        /// a message box; the caller gets no status.
        /// </summary>
        public void SetADBUS(byte OutData, byte OutEnable)
        {
            FTDI.FT_STATUS ftStatus = FTDI.FT_STATUS.FT_OK;

            NumBytesToWrite = 0;
            OutputBuffer[NumBytesToWrite++] = SET_DATA_BITS_LOW_BYTE;  //0x80
            OutputBuffer[NumBytesToWrite++] = OutData;
            OutputBuffer[NumBytesToWrite++] = OutEnable;               //0  is data pin, 1 is signal out pin

            ftStatus |= ftdi_device.Write(OutputBuffer, NumBytesToWrite, ref NumBytesWritten);

            if (ftStatus == FTDI.FT_STATUS.FT_OK)
                return;
            else
                System.Windows.Forms.MessageBox.Show("TestSetADBUS Error " + ftStatus);
                return;
        }
        
        /// <summary>
        /// Reads or drives the high byte of pins. The getter returns 0 on failure and shows no
        /// message.
        /// </summary>
        public int GPIOH
        {
            get
            {
                FTDI.FT_STATUS ftStatus = FTDI.FT_STATUS.FT_OK;

                NumBytesToWrite = 0;

                // Unlike ReadADBUS, no 0x87 byte follows this opcode before the one-byte read.
                OutputBuffer[NumBytesToWrite++] = READ_DATA_BITS_HIGH_BYTE;   //0x83

                ftStatus |= ftdi_device.Write(OutputBuffer, NumBytesToWrite, ref NumBytesWritten);

                ftStatus |= ftdi_device.Read(InBuffer, 1, ref NumBytesRead);

                if (ftStatus == FTDI.FT_STATUS.FT_OK)
                {
                    return InBuffer[0];
                }
                else
                {
                    return 0;
                }
            }
            set
            {
                FTDI.FT_STATUS ftStatus = FTDI.FT_STATUS.FT_OK;

                NumBytesToWrite = 0;
                OutputBuffer[NumBytesToWrite++] = SET_DATA_BITS_HIGH_BYTE; //0x82
                // Only the low 8 bits of value are sent (0x1A5 drives 0xA5), and every high pin is
                // set as an output. The write status is not checked.
                OutputBuffer[NumBytesToWrite++] = (byte)(value & 0xff);
                OutputBuffer[NumBytesToWrite++] = 0xff;                     //all pins as output

                ftStatus |= ftdi_device.Write(OutputBuffer, NumBytesToWrite, ref NumBytesWritten);
            }
        }
        #endregion GPIO section

        /// <summary>
        /// Sends the clock-divisor command with the 16-bit divisor split low byte first; a divisor
        /// of 0x012C goes out as 0x86, 0x2C, 0x01. A failed write shows a message and returns
        /// false.
        /// </summary>
        protected bool SetClockDivisor(byte ClkDiv_ValueH, byte ClkDiv_ValueL)
        {
            FTDI.FT_STATUS ftStatus = FTDI.FT_STATUS.FT_OK;

            NumBytesToWrite = 0;

            OutputBuffer[NumBytesToWrite++] = 0x86;        //set clk divisor command
            OutputBuffer[NumBytesToWrite++] = ClkDiv_ValueL;//ClkDiv low byte          
            OutputBuffer[NumBytesToWrite++] = ClkDiv_ValueH;//ClkDiv high byte
            ftStatus = ftdi_device.Write(OutputBuffer, NumBytesToWrite, ref NumBytesWritten);
            NumBytesToWrite = 0;
            if (ftStatus == FTDI.FT_STATUS.FT_OK)
            {
                return true;
            }
            else
            {
                System.Windows.Forms.MessageBox.Show("Error at SetClockDivisor: " + ftStatus);
                return false;
            }
        }
    }
}
