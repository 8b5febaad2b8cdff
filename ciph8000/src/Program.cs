/*
 * Entry point that holds a named mutex so a second copy exits with -1, opens the error log, and
 * reads a mode name from gmName.txt into the static gm that expImp reads. It runs DB.Convert and
 * then hands the argument array to expImp.Export for /e or Import for /i, returning 0 or -1 as the
 * exit code. A first argument whose second character is 't' skips all of this and returns
 * GetCodecNumber's rotated and bit-flipped form of a number.
 */
using System.Drawing.Printing;
using System;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.IO;
using System.Data;


namespace ciph8000
{
    static class Program
    {
        public enum GM
        {
            Standard = 0,
            Hermes =1,
            Optima = 2
        }

        public static GM gm;

        /// <summary>
        /// Append-mode log opened in Main; stays null if opening fails, and WriteLog and the final
        /// Close then swallow the exceptions.
        /// </summary>
        public static StreamWriter SW; // log

        [STAThread]
        static int Main(string[] arg)
        {
            // A named mutex stops a second instance; the wait gives a closing instance one second
            // to let go. One that ended without letting go leaves it abandoned, and then it is ours.
            Mutex mutex = new Mutex(true, "ciph8000_Telnelix_Soft");

            bool owned;
            try
            {
                owned = mutex.WaitOne(1000);
            }
            catch (AbandonedMutexException)
            {
                owned = true;
            }

            if (!owned)
            {
                MessageBox.Show("Ciph8000.exe jest już uruchomiony");
                return -1;
            }

            try
            {
                SW = new StreamWriter(Application.StartupPath + "\\zebex.log", true);
            }
            catch { }

            if (arg.Length < 1)
            {
                MessageBox.Show("Telnelix Soft sp. z o.o.\n\nZebex 9000 driver\n\nKonfiguruj go jako CipherLab 8000 - Telnelix w programach magazynowych"
                + "\n\nparametry:\n\nciph8000.exe /e /com /baud\nciph8000.exe /i /com /baud");
                return 0;
            }

            if (arg.Length > 0)
            {
                // The second argument minus its first character is parsed as an integer, and its
                // scrambled value becomes the exit code; the mode file, DB.Convert and the export
                // or import are skipped.
                if (arg[0][1] == 't')
                {
                    int N = Convert.ToInt32(arg[1].Substring(1));
                    Thread.Sleep(100);
                    return GetCodecNumber(N);
                }
            }

            string G = Application.StartupPath + "\\gmName.txt";

            if (File.Exists(G) == false)
            {
                G = Directory.GetCurrentDirectory() + "\\gmName.txt";
                if (File.Exists(G) == false)
                {
                    G = null;
                }
            }
            
            gm = GM.Standard;

            if (G != null)
            {
                try
                {
                    using (StreamReader sr = new StreamReader(G))
                    {
                        var S = sr.ReadLine();
                        sr.Close();
                        switch (S)
                        {
                            case "Hermes":
                                gm = GM.Hermes;
                                break;

                            case "Optima":
                                gm = GM.Optima;
                                break;

                        }
                    }
                }
                catch
                {
                    MessageBox.Show("Nie mogę otworzyć pliku: \n\n" + G);
                }
            }

            int Err = 0;

            expImp expImp = new expImp();

            // The fourth argument moves to the third slot and the fourth becomes null; the array
            // keeps length four, so Export and Import, which take arg[3] as currDir at that
            // length, receive null.
            if (arg.Length == 4)
            {
                arg[2] = arg[3];
                arg[3] = null;
            }

            DB dB = new DB();
            dB.Convert();
            

            if (arg[0] == "/e" || arg[0] == "/E")
            {
                if (!expImp.Export(arg)) Err = -1;
            }

            if (arg[0] == "/i" || arg[0] == "/I")
            {
                if (!expImp.Import(arg)) Err = -1;
            }

            try
            {
                SW.Close();
            }
            catch { }

            // Keeps the mutex reachable up to here so garbage collection cannot finalize it and
            // release the name while the work is still running.
            GC.KeepAlive(mutex);

            return Err;
        }

        //************ ERROR LOG ***********

        public static void WriteLog(string Err, string db)
        {
            // Flushed per entry so it reaches the file at once; a null SW, Err or db throws inside
            // the try and is swallowed.
            try
            {
                SW.WriteLine(DateTime.Now + ", " + db.Trim() + ", Err: " + Err.Trim());
                SW.Flush();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Splits N into bytes in BitConverter's platform order, rotates each byte by its own count
        /// and direction, flips three bits in each and reassembles them. For N = 0 the rotations
        /// keep zeros and the flips give 69, 152, 194 and 49, so little-endian yields 0x31C29845.
        /// </summary>
        private static int GetCodecNumber(int N)
        {
            byte[] B = new byte[4];

            B = BitConverter.GetBytes(N);

            ShiftByte(ref B[0], 'R', 1);
            NegBit(ref B[0], 1);
            NegBit(ref B[0], 3);
            NegBit(ref B[0], 7);

            ShiftByte(ref B[1], 'L', 2);
            NegBit(ref B[1], 4);
            NegBit(ref B[1], 5);
            NegBit(ref B[1], 8);

            ShiftByte(ref B[2], 'R', 4);
            NegBit(ref B[2], 2);
            NegBit(ref B[2], 7);
            NegBit(ref B[2], 8);

            ShiftByte(ref B[3], 'R', 2);
            NegBit(ref B[3], 1);
            NegBit(ref B[3], 5);
            NegBit(ref B[3], 6);

            int M = BitConverter.ToInt32(B, 0);

            return M;
        }

        /// <summary>
        /// N counts bits from 1 for the lowest, so it runs 1 to 8; N = 0 leaves B unchanged. B = 0
        /// with N = 8 gives 128.
        /// </summary>
        private static void NegBit(ref Byte B, Byte N)
        {
            Byte[] Bb = new Byte[] { 1, 2, 4, 8, 16, 32, 64, 128 };

            if (N == 0) return;

            if ((B & Bb[N-1]) > 0) // jesli jedynki 1
                B = (byte)(B & (~Bb[N - 1]));
            else
                B = (byte)(B | Bb[N - 1]);
        }

        /// <summary>
        /// Rotates B by N places, a bit pushed out one end re-entering at the other: 0x81 one step
        /// right gives 0xC0. Any direction other than 'L' or 'R' leaves B unchanged.
        /// </summary>
        private static void ShiftByte(ref Byte B, char Direction, Byte N)
        {
            if (N == 0) return;

            for (int i = 0; i < N; i++)
            {
                switch (Direction)
                {
                    case 'L':
                        int C1 = 0;
                        if ((128 & B) > 0) C1 = 1;
                        B = (Byte)(B << 1);
                        if (C1 > 0) B = (Byte)(B | 1);
                        break;

                    case 'R':
                        int C2 = 0;
                        if ((1 & B) > 0) C2 = 1;
                        B = (Byte)(B >> 1);
                        if (C2 > 0) B = (Byte)(B | 128);
                        break;
                }
            }
        }
    }
}
//------ koniec ---- Program.cs ------
