/*
 * Runs I2C master transfers on an FT232H by filling OutputBuffer with MPSSE commands and sending
 * each transaction in a single write. InitChannel switches the chip to MPSSE with three-phase
 * clocking and the SCL divisor that ClkFreq_kHz derives from a kHz value. Every Write and Read
 * overload builds a byte list for I2C_Transfer, which queues START, each byte with an ACK clock,
 * an optional repeated START with read clocks, then lets I2C_Stop write the buffer before reading
 * back one byte per ACK and per data byte. NumBytesToWrite is the shared fill index: I2C_Transfer
 * clears it first, and I2C_Stop and InitChannel clear it after writing.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using FTD2XX_NET;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace LibMPSSE_SS
{
    public class FT232H_I2C : FT232H
    {
        public enum I2C_STATUS
        {
            I2C_OK,
            I2C_NACK,
            I2C_OTHER_ERR,
            I2C_STAT_NO_AVAILABLE
        }

        /// <summary>
        /// Holds I2C_STAT_NO_AVAILABLE until I2C_Transfer first finishes; each transfer then
        /// overwrites it.
        /// </summary>
        protected I2C_STATUS i2c_status = I2C_STATUS.I2C_STAT_NO_AVAILABLE;
        protected byte _SlvAddr = 0x00;             //7bit slave address
        /// <summary>
        /// Each repeat costs 3 bytes, so a START or STOP (three states) fills 36 buffer bytes.
        /// </summary>
        protected int _start_stop_loop_num = 4;     //how many times a pin state is sent to hold it

        public FT232H_I2C()
        {
            // Stores divisor 199 (0xC7) for 100 kHz, which InitChannel sends with its 0x86
            // command.
            ClkFreq_kHz = 100.0;
        }

        public I2C_STATUS I2C_Status
        {
            get
            {
                return i2c_status;
            }
        }

        public byte SlvAddr
        {
            get
            {
                return _SlvAddr;
            }
            set
            {
                _SlvAddr = value;
            }
        }

        protected override FTDI.FT_STATUS InitChannel()
        {
            // Statuses are ORed, so a failing call does not stop the later ones and the result is
            // FT_OK only if all returned FT_OK.
            FTDI.FT_STATUS ftStatus = FTDI.FT_STATUS.FT_OK;

            ftStatus |= ftdi_device.ResetDevice();
            ftStatus |= ftdi_device.SetBitMode(0x00, 0x00);    //reset MPSSE controller
            ftStatus |= ftdi_device.SetBitMode(0x00, 0x02);    //MPSSE mode

            NumBytesToWrite = 0;
            OutputBuffer[NumBytesToWrite++] = 0x8A;             //disable clock divide by 5 (60MHz master clock)
            OutputBuffer[NumBytesToWrite++] = 0x97;             //disable adaptive clocking
            OutputBuffer[NumBytesToWrite++] = 0x8C;             //enable 3 phase data clocking (I2C)
            OutputBuffer[NumBytesToWrite++] = 0x85;             //loopback off
            OutputBuffer[NumBytesToWrite++] = 0x86;             //set clk divisor command
            OutputBuffer[NumBytesToWrite++] = _ClkDiv_ValueL;
            OutputBuffer[NumBytesToWrite++] = _ClkDiv_ValueH;
            OutputBuffer[NumBytesToWrite++] = SET_DATA_BITS_LOW_BYTE;   //idle: SCL high, SDA high
            OutputBuffer[NumBytesToWrite++] = 0x03;
            OutputBuffer[NumBytesToWrite++] = 0x03;

            ftStatus |= ftdi_device.Write(OutputBuffer, NumBytesToWrite, ref NumBytesWritten);
            NumBytesToWrite = 0;

            return ftStatus;
        }

        /// <summary>
        /// SCL = 60MHz / ((1 + ClkDiv) * 3) with 3 phase data clocking.
        /// </summary>
        public override double ClkFreq_kHz
        {
            get
            {
                // Divisor 49 gives 60000 / (50 * 3) = 400 kHz.
                return 60000.0 / ((1 + (_ClkDiv_ValueH << 8 | _ClkDiv_ValueL)) * 3);
            }
            set
            {
                // Rounding up keeps SCL at or below the request: 400 kHz gives 50 - 1 = 49
                // exactly, while 300 kHz gives 67 - 1 = 66, which reads back as about 298.5 kHz.
                int ClkDiv = (int)Math.Ceiling(60000.0 / (value * 3)) - 1;
                _ClkDiv_ValueL = (byte)(ClkDiv & 0xff);
                _ClkDiv_ValueH = (byte)((ClkDiv >> 8) & 0xff);

                // Sent now only when open; otherwise the divisor waits in the two fields for
                // InitChannel.
                if (ftdi_device.IsOpen)
                {
                    SetClockDivisor(_ClkDiv_ValueH, _ClkDiv_ValueL);
                }
            }
        }

        //SCL is bit0, SDA is bit1 of PinState; Direction 0x03: SDA output, 0x01: SDA input
        void add_pin_state(byte PinState, byte Direction)
        {
            // Repeating one pin command holds the level for several command times instead of one.
            for (int i = 0; i < _start_stop_loop_num; i++)
            {
                OutputBuffer[NumBytesToWrite++] = SET_DATA_BITS_LOW_BYTE;
                OutputBuffer[NumBytesToWrite++] = PinState;
                OutputBuffer[NumBytesToWrite++] = Direction;
            }
        }

        protected void I2C_Start()
        {
            // Starting from idle makes this also a repeated START: after a byte SCL is low and SDA
            // high, so SCL rises first and SDA then falls while SCL is high.
            add_pin_state(0x03, 0x03);  //idle
            add_pin_state(0x01, 0x03);  //SDA low, SCL high: START
            add_pin_state(0x00, 0x03);  //SCL low
        }

        protected FTDI.FT_STATUS I2C_Stop()
        {
            FTDI.FT_STATUS ftStatus = FTDI.FT_STATUS.FT_OK;

            add_pin_state(0x00, 0x03);  //SDA low, SCL low
            add_pin_state(0x01, 0x03);  //SCL high
            add_pin_state(0x03, 0x03);  //SDA high: STOP

            // This write sends the whole transaction queued since I2C_Transfer began, including
            // its 0x87.
            ftStatus = ftdi_device.Write(OutputBuffer, NumBytesToWrite, ref NumBytesWritten);
            NumBytesToWrite = 0;

            return ftStatus;
        }

        protected void send_SDA_zero_SCL_one_clk()
        {
            add_pin_state(0x00, 0x03);
            add_pin_state(0x01, 0x03);
            add_pin_state(0x00, 0x03);
        }

        protected void send_SDA_one_SCL_one_clk()
        {
            add_pin_state(0x02, 0x03);
            add_pin_state(0x03, 0x03);
            add_pin_state(0x02, 0x03);
        }

        //each byte is followed by one clock for ACK with SDA released, the ACK bit is read back when CheckACK
        void I2C_SendBytes(List<byte> TxData, bool CheckACK)
        {
            // A byte adds 12 buffer bytes when its ACK is read and 13 when not, because the
            // bit-out command carries a data byte.
            foreach (byte data in TxData)
            {
                OutputBuffer[NumBytesToWrite++] = MSB_FALLING_EDGE_CLOCK_BYTE_OUT;  //0x11
                OutputBuffer[NumBytesToWrite++] = 0x00;                             //1 byte
                OutputBuffer[NumBytesToWrite++] = 0x00;
                OutputBuffer[NumBytesToWrite++] = data;

                // SDA becomes an input before the ninth clock so the slave can pull it low for
                // ACK.
                OutputBuffer[NumBytesToWrite++] = SET_DATA_BITS_LOW_BYTE;           //SCL low, SDA input
                OutputBuffer[NumBytesToWrite++] = 0x00;
                OutputBuffer[NumBytesToWrite++] = 0x01;
                //1 clock: read ACK bit, or clock without driving SDA
                OutputBuffer[NumBytesToWrite++] = CheckACK ? MSB_RISING_EDGE_CLOCK_BIT_IN : MSB_FALLING_EDGE_CLOCK_BIT_OUT;
                // Length 0 means one bit. With CheckACK the 0x22 returns one reply byte that
                // I2C_Transfer counts in AckCnt; without it the 0x13 clocks a bit that cannot
                // drive SDA, which is still an input.
                OutputBuffer[NumBytesToWrite++] = 0x00;
                if (!CheckACK) OutputBuffer[NumBytesToWrite++] = 0x00;
                OutputBuffer[NumBytesToWrite++] = SET_DATA_BITS_LOW_BYTE;           //SCL low, SDA high output
                OutputBuffer[NumBytesToWrite++] = 0x02;
                OutputBuffer[NumBytesToWrite++] = 0x03;
            }
        }

        protected void I2C_SendBytesWithoutCheckACK(List<byte> TxData)
        {
            I2C_SendBytes(TxData, false);
        }

        //START, address + write, instruction, (repeated START, address + read, ReadByteCnt bytes,) STOP
        bool I2C_Transfer(List<byte> instruction, UInt32 ReadByteCnt, ref List<byte> RxData)
        {
            FTDI.FT_STATUS ftStatus = FTDI.FT_STATUS.FT_OK;
            // Counted before the address is inserted, so the +1 is the address byte: a register
            // plus two data bytes gives 4.
            int AckCnt = instruction.Count + 1;

            //---------- Preparation
            NumBytesToWrite = 0;
            I2C_Start();
            // The write address is put into the caller's list itself: slave 0x50 becomes 0xA0.
            instruction.Insert(0, (byte)(_SlvAddr << 1));
            I2C_SendBytes(instruction, true);

            // With a zero count this is a pure write, and RxData becomes an empty list on success.
            if (ReadByteCnt > 0)
            {
                I2C_Start();
                I2C_SendBytes(new List<byte> { (byte)((_SlvAddr << 1) | 0x01) }, true);
                AckCnt++;

                for (UInt32 i = 0; i < ReadByteCnt; i++)
                {
                    OutputBuffer[NumBytesToWrite++] = SET_DATA_BITS_LOW_BYTE;       //SCL low, SDA input
                    OutputBuffer[NumBytesToWrite++] = 0x00;
                    OutputBuffer[NumBytesToWrite++] = 0x01;
                    OutputBuffer[NumBytesToWrite++] = MSB_RISING_EDGE_CLOCK_BYTE_IN; //0x20, 1 byte
                    OutputBuffer[NumBytesToWrite++] = 0x00;
                    OutputBuffer[NumBytesToWrite++] = 0x00;
                    OutputBuffer[NumBytesToWrite++] = SET_DATA_BITS_LOW_BYTE;       //SCL low, SDA output
                    OutputBuffer[NumBytesToWrite++] = 0x00;
                    OutputBuffer[NumBytesToWrite++] = 0x03;
                    OutputBuffer[NumBytesToWrite++] = MSB_FALLING_EDGE_CLOCK_BIT_OUT; //ACK, NACK after the last byte
                    OutputBuffer[NumBytesToWrite++] = 0x00;
                    // 0x00 drives SDA low to ACK and ask for more; 0xFF puts a 1 in the bit sent,
                    // a NACK after the last byte. ReadByteCnt 2 gives 00 then FF.
                    OutputBuffer[NumBytesToWrite++] = (byte)(i == ReadByteCnt - 1 ? 0xff : 0x00);
                    OutputBuffer[NumBytesToWrite++] = SET_DATA_BITS_LOW_BYTE;       //SCL low, SDA high
                    OutputBuffer[NumBytesToWrite++] = 0x02;
                    OutputBuffer[NumBytesToWrite++] = 0x03;
                }
            }
            // Send-immediate makes the chip pass the queued reply bytes to the host at once, so
            // the Read below gets them.
            OutputBuffer[NumBytesToWrite++] = 0x87;                                 //Send answer back immediate command

            //---------- Transfer
            ftStatus |= I2C_Stop();
            // Replies arrive ACK bytes first, then data; Read(0x10, 2) expects 3 + 2 = 5.
            ftStatus |= ftdi_device.Read(InBuffer, (UInt32)AckCnt + ReadByteCnt, ref NumBytesRead);

            //---------- end process
            if (ftStatus != FTDI.FT_STATUS.FT_OK)
            {
                MessageBox.Show("Error: I2C transfer, " + ftStatus, "VG7050EAN_ECN_RegWriter", MessageBoxButtons.OK, MessageBoxIcon.Error);
                i2c_status = I2C_STATUS.I2C_OTHER_ERR;
                return false;
            }
            // A short count with FT_OK counts as OTHER_ERR with no message box.
            if (NumBytesRead < AckCnt + ReadByteCnt)
            {
                i2c_status = I2C_STATUS.I2C_OTHER_ERR;
                return false;
            }
            for (int i = 0; i < AckCnt; i++)
            {
                // Bit 0 holds the sampled SDA; a 1 means no slave pulled it low, and the first
                // such byte ends the check.
                if ((InBuffer[i] & 0x01) != 0)
                {
                    i2c_status = I2C_STATUS.I2C_NACK;
                    return false;
                }
            }

            // RxData is replaced only here, with the bytes after the ACK replies; any failure
            // leaves the caller's list as it was.
            RxData = InBuffer.Skip(AckCnt).Take((int)ReadByteCnt).ToList();
            i2c_status = I2C_STATUS.I2C_OK;
            return true;
        }

        public override bool Write(byte RegAddr, List<byte> TxData)
        {
            List<byte> instruction = new List<byte>();
            List<byte> RxData = new List<byte>();

            instruction.Add(RegAddr);
            instruction.AddRange(TxData);

            return I2C_Transfer(instruction, 0, ref RxData);
        }

        public override bool Write(byte RegAddr_h, byte RegAddr_l, List<byte> TxData)
        {
            List<byte> instruction = new List<byte>();

            // RegAddr_l goes before the data and RegAddr_h is sent as the register, so the wire
            // order is high, low, data.
            instruction.Add(RegAddr_l);
            instruction.AddRange(TxData);

            return Write(RegAddr_h, instruction);
        }

        /// <summary>
        /// Write hex bytes separated by spaces or commas ("10 0A FF", "0x10,0x0a"): register address, then data.
        /// </summary>
        public override bool Write(string TxData_Str)
        {
            string[] hex_list = TxData_Str.Split(new char[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);

            // Every token is checked before any conversion, so one bad token sends nothing.
            if (hex_list.Length == 0 || !hex_list.All(hex => Regex.IsMatch(hex, "^(0[xX])?[0-9a-fA-F]{1,2}$")))
            {
                string msg = String.Format("Sorry, Can't convert it to hex bytes: {0}", TxData_Str);
                MessageBox.Show(msg, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            // Convert.ToByte with base 16 accepts the 0x prefix: "10 AB,0xcd" becomes 10 AB CD.
            List<byte> TxData = hex_list.Select(hex => Convert.ToByte(hex, 16)).ToList();

            // The first byte is the register address and the rest is data; a single token writes
            // the register address alone.
            return Write(TxData[0], TxData.Skip(1).ToList());
        }

        public override bool Read(byte RegAddr, UInt32 ReadByteCnt, ref List<byte> RxData)
        {
            return I2C_Transfer(new List<byte> { RegAddr }, ReadByteCnt, ref RxData);
        }

        public override bool Read(byte RegAddr_h, byte RegAddr_l, UInt32 ReadByteCnt, ref List<byte> RxData)
        {
            return I2C_Transfer(new List<byte> { RegAddr_h, RegAddr_l }, ReadByteCnt, ref RxData);
        }
    }
}
