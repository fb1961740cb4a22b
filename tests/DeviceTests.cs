/*
 * Checks FT232H_I2C_G9P11 byte by byte against the FTDI class's static serial list, answer queue
 * and write record, which Stand resets and reads. Each test attaches devices, queues the reply
 * bytes its transfers will read, runs a call and compares the hex written with START and STOP
 * patterns or with the bytes clocked out by 0x11 commands. Error paths are checked by counting the
 * message boxes CloseBoxes had to close.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using FTD2XX_NET;
using LibMPSSE_SS;
using Xunit;
using static VG7050EAN_ECN_RegWriter.Tests.Stand;

namespace VG7050EAN_ECN_RegWriter.Tests
{
    public class DeviceTests
    {
        /// <summary>
        /// xUnit builds a new DeviceTests for each test, so every test gets an unopened instance;
        /// only the FTDI lists are shared, and Attach clears them.
        /// </summary>
        FT232H_I2C_G9P11 i2c = new FT232H_I2C_G9P11();

        //one stand-in FT232H opened, its set-up read off, slave address 0x50
        void Opened()
        {
            Attach("FT000001");
            Assert.Equal(FTDI.FT_STATUS.FT_OK, i2c.OpenChannel(0));
            // Discards the set-up bytes so the test's own Wire calls see only its transfers.
            Wire();
            i2c.SlvAddr = 0x50;
        }

        [Fact]
        public void DeviceListAndOpenBySerial()
        {
            Attach("FT000001", "FT000002");
            List<string> serials;
            string serial;

            Assert.Equal(2u, i2c.NumberOfDevices);
            Assert.True(i2c.GetFTDISerialNoList(out serials));
            Assert.Equal(new[] { "FT000001", "FT000002" }, serials);

            Assert.Equal(FTDI.FT_STATUS.FT_OK, i2c.OpenChannel("FT000002"));
            Assert.True(i2c.IsOpen);
            Assert.True(i2c.GetSerialNumber(out serial));
            Assert.Equal("FT000002", serial);

            //a second open keeps the open device, says so and sets nothing up again
            FTDI.FT_STATUS status = FTDI.FT_STATUS.FT_DEVICE_NOT_FOUND;
            Wire();
            Assert.Equal(1, CloseBoxes(() => status = i2c.OpenChannel("FT000002")));
            Assert.Equal(FTDI.FT_STATUS.FT_OK, status);
            Assert.Equal("", Wire());
            i2c.Close();
            Assert.False(i2c.IsOpen);
        }

        [Fact]
        public void OpenFailsWithMessageBox()
        {
            FTDI.FT_STATUS status = FTDI.FT_STATUS.FT_OK;

            Attach();
            Assert.Equal(1, CloseBoxes(() => status = i2c.OpenChannel(0)));
            Assert.Equal(FTDI.FT_STATUS.FT_DEVICE_NOT_FOUND, status);

            Attach("FT000001");
            Assert.Equal(1, CloseBoxes(() => status = i2c.OpenChannel("FT000002")));
            Assert.Equal(FTDI.FT_STATUS.FT_DEVICE_NOT_FOUND, status);
            Assert.False(i2c.IsOpen);
        }

        [Fact]
        public void OpenSetsUpI2CAndClock()
        {
            Attach("FT000001");
            Assert.Equal(FTDI.FT_STATUS.FT_OK, i2c.OpenChannel(0));
            // C7 00 is divisor 199, the 100 kHz the constructor sets: 60000 / (200 * 3) = 100.
            Assert.Equal("8A 97 8C 85 86 C7 00 80 03 03 ", Wire());

            i2c.ClkFreq_kHz = 400;
            // 400 kHz gives ceil(60000 / 1200) - 1 = 49 = 0x31, sent at once because the device is
            // open.
            Assert.Equal("86 31 00 ", Wire());
            Assert.Equal(400.0, i2c.ClkFreq_kHz);
        }

        [Fact]
        public void WriteClocksOutAddressRegisterAndData()
        {
            Opened();
            // Four zero replies ACK the address, the register and both data bytes.
            Answer(0, 0, 0, 0);
            Assert.True(i2c.Write(0x10, new List<byte> { 0xAB, 0xCD }));
            Assert.Equal(FT232H_I2C.I2C_STATUS.I2C_OK, i2c.I2C_Status);
            string wire = Wire();
            Assert.Matches("^" + START + "11 00 00 A0 .*" + STOP + "$", wire);
            Assert.Equal("A0 10 AB CD", ClockedOut(wire));
            // One 0x22 bit-in per clocked-out byte reads its ACK.
            Assert.Equal(4, Regex.Matches(wire, @"\b22 00 ").Count);

            Answer(0, 0, 0, 0);
            Assert.True(i2c.Write("10 AB,0xcd"));
            Assert.Equal(wire, Wire());

            Answer(0, 0, 0, 0);
            Assert.True(i2c.Write(0x01, 0x10, new List<byte> { 0xAB }));
            Assert.Equal("A0 01 10 AB", ClockedOut(Wire()));
        }

        [Fact]
        public void WriteErrors()
        {
            Opened();
            // Bit 0 set in the first reply means the address was not acknowledged.
            Answer(1, 0, 0, 0);
            Assert.False(i2c.Write(0x10, new List<byte> { 0xAB, 0xCD }));
            Assert.Equal(FT232H_I2C.I2C_STATUS.I2C_NACK, i2c.I2C_Status);

            // Two replies where four are expected: a short read, reported without a message box.
            Answer(0, 0);
            Assert.False(i2c.Write(0x10, new List<byte> { 0xAB, 0xCD }));
            Assert.Equal(FT232H_I2C.I2C_STATUS.I2C_OTHER_ERR, i2c.I2C_Status);

            Wire();
            bool ok = true;
            Assert.Equal(1, CloseBoxes(() => ok = i2c.Write("10 1G")));
            Assert.False(ok);
            Assert.Equal(1, CloseBoxes(() => ok = i2c.Write(" ")));
            Assert.False(ok);
            // Rejected strings send nothing.
            Assert.Equal("", Wire());

            i2c.Close();
            // After Close the driver write fails, so the transfer shows an error box.
            Assert.Equal(1, CloseBoxes(() => ok = i2c.Write(0x10, new List<byte>())));
            Assert.False(ok);
            Assert.Equal(FT232H_I2C.I2C_STATUS.I2C_OTHER_ERR, i2c.I2C_Status);
        }

        [Fact]
        public void ReadGivesTheDataBytes()
        {
            List<byte> rx = new List<byte>();

            Opened();
            // Three ACK replies (write address, register, read address) come before the two data
            // bytes.
            Answer(0, 0, 0, 0x12, 0x34);
            Assert.True(i2c.Read(0x10, 2, ref rx));
            Assert.Equal(new byte[] { 0x12, 0x34 }, rx);
            string wire = Wire();
            // The master answers 13 00 00 (ACK) after the first read byte and 13 00 FF (NACK)
            // after the last.
            Assert.Matches("^" + START + "11 00 00 A0 .*" + START + "11 00 00 A1 .*"
                + "20 00 00 80 00 03 13 00 00 .*20 00 00 80 00 03 13 00 FF .*" + STOP + "$", wire);
            Assert.Equal("A0 10 A1", ClockedOut(wire));

            Answer(0, 0, 0, 0, 0x56);
            Assert.True(i2c.Read(0x01, 0x10, 1, ref rx));
            Assert.Equal(new byte[] { 0x56 }, rx);
            Assert.Equal("A0 01 10 A1", ClockedOut(Wire()));

            // The read address is NACKed, so Read fails and rx keeps its earlier value.
            Answer(0, 0, 1, 0xff);
            Assert.False(i2c.Read(0x10, 1, ref rx));
            Assert.Equal(FT232H_I2C.I2C_STATUS.I2C_NACK, i2c.I2C_Status);
        }

        [Fact]
        public void GPIO()
        {
            Opened();
            Answer(0x5A);
            Assert.Equal(0x5A, i2c.ReadADBUS());
            // ReadADBUS queues 0x81 and send-immediate, then returns the one byte answered.
            Assert.Equal("81 87 ", Wire());

            i2c.SetADBUS(0x0F, 0xFB);
            Assert.Equal("80 0F FB ", Wire());
            i2c.GPIOH = 0x12;
            Assert.Equal("82 12 FF ", Wire());
        }

        [Fact]
        public void ICELLMeasurement()
        {
            Opened();
            Assert.True(i2c.Meas_ICELL_Entry(0x10, new List<byte> { 0x01 }));
            Assert.True(i2c.Meas_ICELL_Measure1(0x05, 0x03, 3));
            Assert.True(i2c.Meas_ICELL_Measure2());
            // No reply bytes are queued for these steps and no ACK is read, so I2C_Status still
            // holds its initial value.
            Assert.Equal(FT232H_I2C.I2C_STATUS.I2C_STAT_NO_AVAILABLE, i2c.I2C_Status);
            Assert.True(i2c.Meas_ICELL_Exit());
            string wire = Wire();
            Assert.Matches("^" + START + "11 00 00 A0 .*" + STOP + "$", wire);
            Assert.Equal("A0 10 01 EF FF 0C A1", ClockedOut(wire));
            Assert.DoesNotMatch(@"\b22 00 ", wire);

            Assert.True(i2c.Meas_ICELL_Measure1(0x05, 0x03, 8, true));
            Assert.Equal("FF 7F 03 05", ClockedOut(Wire()));
        }
    }
}
