/*
 * Drives a custom measurement sequence over an I2C bus through an FTDI MPSSE device, adding to the
 * base I2C class a mix of normal byte frames and hand-built pin waveforms. The methods are meant
 * to run in order: Meas_ICELL_Entry opens the bus with a start and sends the address, register and
 * data; Meas_ICELL_Measure1 and Meas_ICELL_Measure2 then clock extra patterns on the same open
 * transaction; Meas_ICELL_Exit closes it with a stop. Each method builds commands in the shared
 * OutputBuffer from index zero, sends them with ftdi_device.Write and resets NumBytesToWrite. None
 * of them reads ACK bits.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using FTD2XX_NET;
using System.Text.RegularExpressions; //Regular Expression（正規表現で文字列を検索/置換する処理）
using System.Collections; //リスト型を使う
using System.Windows.Forms; //MessageBoxを使うときに使う

namespace LibMPSSE_SS
{
    public class FT232H_I2C_G9P11 : FT232H_I2C
    {
        //ICELL
        public bool Meas_ICELL_Entry(byte RegAddr, List<byte> TxData)
        {
            List<Byte> instruction = new List<byte>();
            FTDI.FT_STATUS ft_status = FTDI.FT_STATUS.FT_OK;

            // A count of exactly 65536 is still accepted; a larger one fails before anything is
            // queued or written.
            if (TxData.Count() > 65536)
            {
                MessageBox.Show("Sorry, data is too mach...");
                i2c_status = I2C_STATUS.I2C_OTHER_ERR;
                return false;
            }

            //---------- Preparation
            NumBytesToWrite = 0;
            // No stop is queued here, so the bus stays held until Meas_ICELL_Exit.
            I2C_Start();

            //address + write
            instruction.Add((byte)(_SlvAddr << 1));
            // The frame is the slave address shifted left with write bit 0, then RegAddr, then
            // TxData unchanged.
            instruction.Add(RegAddr);
            instruction.AddRange(TxData);

            //Transfer instruction
            I2C_SendBytesWithoutCheckACK(instruction);


            //---------- Transfer
            ft_status = ftdi_device.Write(OutputBuffer, NumBytesToWrite, ref NumBytesWritten);
            NumBytesToWrite = 0;

            //---------- end process
            if (ft_status != FTDI.FT_STATUS.FT_OK)
            {
                i2c_status = I2C_STATUS.I2C_OTHER_ERR;
                return false;
            }

            // ACKs were never read, so success reports this status and not an ACK result.
            i2c_status = I2C_STATUS.I2C_STAT_NO_AVAILABLE;
            return true;
        }
        public bool Meas_ICELL_Measure1(byte AX, byte AY, uint check_bit, bool raw_addr = false)
        {
            List<Byte> instruction = new List<byte>();
            int ax7to1, ay4to0;
            FTDI.FT_STATUS ft_status = FTDI.FT_STATUS.FT_OK;

            //---------- set check bit for all channels
            if(check_bit<8) instruction.Add((byte)(~( 1 << (7 - (int)check_bit))));
            else instruction.Add(0xff);
            // Two mask bytes in which only one bit is cleared: check_bit 0–7 clears bit
            // 7−check_bit of the first byte, and 8–15 clears the matching bit of the second; for
            // example 2 gives 0xDF,0xFF and 9 gives 0xFF,0xBF.
            if(check_bit>7) instruction.Add((byte)(~(1 << (7 - ((int)check_bit - 8)))));
            else instruction.Add(0xff);


            //---------- convert x and y
            if (raw_addr)
            {
                // Raw mode sends AY then AX as given, in the same order as the converted form.
                instruction.Add(AY);
                instruction.Add(AX);
            }
            else
            {
                ay4to0 = 0x00;
                for (int i = 0; i < 4; i++)
                {
                    // Reverses AY's low four bits (bit i goes to bit 3−i) and ignores higher bits;
                    // AY=3 (0011) gives 0x0C.
                    ay4to0 += ((AY & (1 << i)) >> i) << (3 - i);
                }
                instruction.Add((byte)ay4to0);

                ax7to1 = 0x01;
                for (int i = 0; i < 7; i++)
                {
                    // Reverses AX's low seven bits into bits 7..1, while bit 0 stays 1 from the
                    // start value; AX=3 gives 0x80+0x40+1=0xC1.
                    ax7to1 += ((AX & (1 << i)) >> i) << (7 - i);
                }
                instruction.Add((byte)ax7to1);
            }


            //---------- Preparation
            NumBytesToWrite = 0;
            // No start is queued, so these bytes continue the transaction opened by
            // Meas_ICELL_Entry.
            I2C_SendBytesWithoutCheckACK(instruction);

            //---------- Transfer
            ft_status = ftdi_device.Write(OutputBuffer, NumBytesToWrite, ref NumBytesWritten);
            NumBytesToWrite = 0;

            //---------- TLG internal
            //5 clk for TLG internal
            for (int i = 0; i < 5; i++)
            {
                // These clock helpers queue into OutputBuffer, and the next Write sends them with
                // the pin patterns below.
                send_SDA_zero_SCL_one_clk();
            }
            send_SDA_one_SCL_one_clk();

            //---------- send TPass
            for (int i = 0; i < _start_stop_loop_num; i++)
            {
                // Each triple is a set-low-byte command, then pin values, then pin directions;
                // direction 0x03 makes bits 0 (clock) and 1 (data) outputs, and value 0x00 drives
                // both low. Repeating a triple holds the level longer.
                OutputBuffer[NumBytesToWrite++] = SET_DATA_BITS_LOW_BYTE;
                OutputBuffer[NumBytesToWrite++] = 0x00;
                OutputBuffer[NumBytesToWrite++] = 0x03;
            }

            for (int i = 0; i < _start_stop_loop_num; i++)
            {
                // Value 0x01 raises only the clock while data stays low.
                OutputBuffer[NumBytesToWrite++] = SET_DATA_BITS_LOW_BYTE;
                OutputBuffer[NumBytesToWrite++] = 0x01;
                OutputBuffer[NumBytesToWrite++] = 0x03;
            }

            //---------- Transfer
            ft_status = ftdi_device.Write(OutputBuffer, NumBytesToWrite, ref NumBytesWritten);
            NumBytesToWrite = 0;

            //---------- end process
            if (ft_status != FTDI.FT_STATUS.FT_OK)
            {
                i2c_status = I2C_STATUS.I2C_OTHER_ERR;
                return false;
            }

            i2c_status = I2C_STATUS.I2C_STAT_NO_AVAILABLE;
            return true;
        }

        public bool Meas_ICELL_Measure2()
        {
            FTDI.FT_STATUS ft_status = FTDI.FT_STATUS.FT_OK;

            //---------- Preparation
            NumBytesToWrite = 0;

            //---------- send TLG_out and go to regular mode
            for (int i = 0; i < _start_stop_loop_num; i++)
            {
                // Holds clock and data low for the same repeat count before the final two clocks.
                OutputBuffer[NumBytesToWrite++] = SET_DATA_BITS_LOW_BYTE;
                OutputBuffer[NumBytesToWrite++] = 0x00;
                OutputBuffer[NumBytesToWrite++] = 0x03;
            }

            //---------- TLG internal
            send_SDA_zero_SCL_one_clk();
            //send SDA(one) SCL(one)
            send_SDA_one_SCL_one_clk();

            //---------- Transfer
            ft_status = ftdi_device.Write(OutputBuffer, NumBytesToWrite, ref NumBytesWritten);
            NumBytesToWrite = 0;

            //---------- end process
            if (ft_status != FTDI.FT_STATUS.FT_OK)
            {
                i2c_status = I2C_STATUS.I2C_OTHER_ERR;
                return false;
            }

            i2c_status = I2C_STATUS.I2C_STAT_NO_AVAILABLE;
            return true;
        }

        //終わるときの処理
        public bool Meas_ICELL_Exit()
        {
            // Always returns true, and the outcome of the stop is not checked.
            I2C_Stop();

            return true;
        }

    }
}
