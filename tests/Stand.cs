using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using FTD2XX_NET;
using Xunit;

//the stand-in's state is static
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VG7050EAN_ECN_RegWriter.Tests
{
    //the stand-in FT232H as a test sets it up, and the user who answers message boxes
    static class Stand
    {
        /// <summary>
        /// Each pin state is sent several times, so + matches any repeat count.
        /// </summary>
        public const string START = "(80 03 03 )+(80 01 03 )+(80 00 03 )+";
        public const string STOP = "(80 00 03 )+(80 01 03 )+(80 03 03 )+";

        /// <summary>
        /// Written and queued bytes are cleared as well, so no test sees another test's bytes.
        /// </summary>
        public static void Attach(params string[] serials)
        {
            FTDI.AttachedSerialNumbers.Clear();
            FTDI.AttachedSerialNumbers.AddRange(serials);
            FTDI.WrittenBytes.Clear();
            FTDI.AnswerBytes.Clear();
        }

        public static void Answer(params byte[] bytes)
        {
            foreach (byte b in bytes) FTDI.AnswerBytes.Enqueue(b);
        }

        //the bytes written since the last call, in hex
        public static string Wire()
        {
            string wire = string.Concat(FTDI.WrittenBytes.Select(b => b.ToString("X2") + " "));
            FTDI.WrittenBytes.Clear();
            return wire;
        }

        //the bytes clocked out by 0x11 commands
        public static string ClockedOut(string wire)
        {
            return string.Join(" ", Regex.Matches(wire, @"\b11 00 00 (\w\w)").Cast<Match>().Select(m => m.Groups[1].Value));
        }

        //runs the call, closing the message boxes it shows; returns how many it closed
        public static int CloseBoxes(Action call)
        {
            // A WinForms Timer ticks only while a message loop runs, and MessageBox.Show runs one.
            // So only boxes shown during the call are closed, and a call that shows no box gives
            // 0.
            int closed = 0;
            Timer timer = new Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                {
                    form.Close();
                    closed++;
                }
            };
            timer.Start();
            call();
            timer.Dispose();
            return closed;
        }
    }
}
