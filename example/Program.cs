/*
 * Computes a frequency plan for each output frequency given on the command line and prints its
 * dividers. It then takes one FT232H through opening, clock setting, a register write and read, a
 * pin read and the ICELL steps, printing each result with the bytes it sent. Beforehand it lists
 * one attached serial, queues the device's answers and starts a timer that closes message boxes.
 * The FTDI answer queue is shared by every step, so its bytes must be in the order the calls read
 * them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using FTD2XX_NET;
using LibMPSSE_SS;
using VG7050EAN_ECN_RegWriter;

namespace Example
{
    //Frequency plans for the output frequencies (MHz) given as arguments, then the FT232H I2C steps.
    static class Program
    {
        /// <summary>
        /// Printing and then clearing the write record makes each step list only the bytes it sent
        /// itself.
        /// </summary>
        static void Show(string step, object result)
        {
            Console.WriteLine("{0}: {1}", step, result);
            if (FTDI.WrittenBytes.Count > 0)
            {
                Console.WriteLine("    sent: " + string.Join(" ", FTDI.WrittenBytes.Select(b => b.ToString("X2"))));
                FTDI.WrittenBytes.Clear();
            }
        }

        static void Main(string[] args)
        {
            //---------- host's part: one stand-in FT232H, what its I2C slave and pins answer,
            //           and a user who clicks OK on each message box
            FTDI.AttachedSerialNumbers.Add("FT000001");
            // Answers are taken in call order: four ACK bytes for the Write (address, register,
            // two data), three ACKs then 12 34 for the Read, and 03 for ReadADBUS.
            foreach (byte b in new byte[] { 0, 0, 0, 0, 0, 0, 0, 0x12, 0x34, 0x03 }) FTDI.AnswerBytes.Enqueue(b);
            Timer timer = new Timer { Interval = 500 };
            // A Windows Forms timer ticks only while a message loop runs, which MessageBox.Show's
            // modal loop provides, so any error box closes itself after about half a second.
            timer.Tick += (s, e) => Application.OpenForms.Cast<Form>().ToList().ForEach(form => form.Close());
            timer.Start();
            //---------- end of host's part

            FracSolver solver = new FracSolver();
            foreach (string freq_str in args)
            {
                if (!solver.OutFreq.SetFreq(freq_str))
                {
                    Console.WriteLine("{0}: not a frequency in range", freq_str);
                    continue;
                }
                solver.Search_ODIV_Canditate();
                Console.WriteLine("{0} MHz (ref {1} MHz): ODIV {2}, ODIV_index {3}, NINT {4}, NFRAC {5}",
                    solver.OutFreq.Frequency, solver.RefFreq.Frequency, solver.ODIV, solver.ODIV_index, solver.NINT, solver.NFRAC);
            }

            FT232H_I2C_G9P11 i2c = new FT232H_I2C_G9P11();
            List<string> serial_list;
            i2c.GetFTDISerialNoList(out serial_list);
            Show("FTDI serial numbers", string.Join(", ", serial_list));
            Show("OpenChannel(0)", i2c.OpenChannel(0));
            i2c.ClkFreq_kHz = 400;
            Show("ClkFreq_kHz", i2c.ClkFreq_kHz);

            i2c.SlvAddr = 0x50;
            Show("Write(0x10, 12 34)", i2c.Write(0x10, new List<byte> { 0x12, 0x34 }) + " " + i2c.I2C_Status);
            List<byte> rx = new List<byte>();
            Show("Read(0x10, 2)", i2c.Read(0x10, 2, ref rx) + " " + i2c.I2C_Status + ", " + string.Join(" ", rx.Select(b => b.ToString("X2"))));
            Show("ReadADBUS", i2c.ReadADBUS().ToString("X2"));

            Show("Meas_ICELL_Entry(0x10, 01)", i2c.Meas_ICELL_Entry(0x10, new List<byte> { 0x01 }));
            Show("Meas_ICELL_Measure1(0x05, 0x03, 3)", i2c.Meas_ICELL_Measure1(0x05, 0x03, 3));
            Show("Meas_ICELL_Measure2", i2c.Meas_ICELL_Measure2());
            Show("Meas_ICELL_Exit", i2c.Meas_ICELL_Exit());
            i2c.Close();
            Show("Close, IsOpen", i2c.IsOpen);
            timer.Dispose();
        }
    }
}
