/*
 * Downloads a text lookup table to a device over a serial port. CheckArguments takes four
 * settings, from the command line or from a Dlookup.set file beside the executable, checks them
 * and stores them in the shared static SYSTEM_INFO `my`. Main turns each line of the table file
 * into a packet with a checksum and a 0x0D terminator, and appends a closing OVER packet. It then
 * opens the port, does a START/ACK handshake and sends the packets one by one, waiting for a reply
 * to each. nResult carries the outcome: 0 for success, -3 for no or unexpected reply, -5 for a
 * handshake that was not acknowledged, -7 for memory full.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.IO.Ports;
using System.Threading;
using System.Management;
using System.Timers;
using System.Reflection;



namespace LanteNix
{
    /// <summary>
    /// Holds all state in static fields so that Main, CheckArguments and the byte helpers share one
    /// port, one settings record and one reply buffer.
    /// </summary>
    class Program
    {
        /// <summary>
        /// The executable's own directory, where Dlookup.set is read and, if absent, created.
        /// </summary>
        static string m_ExeFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName);
        static SerialPort hComm = new SerialPort();
        static SYSTEM_INFO my = new SYSTEM_INFO();
        /// <summary>
        /// Reply buffer that each ReadPort call refills. The checks that follow compare its Length
        /// before comparing contents, so memcmp never reads past its end.
        /// </summary>
        static Byte[] g_cReceBuf = new Byte[0];

        static void Main(string[] args)
        {
            byte[] START_CtrlChar = { 0x43, 0x49, 0x50, 0x48, 0x45, 0x52, 0x0D };
            byte[] FUFF_CtrlChar = { 0x46, 0x55, 0x46, 0x46, 0x0D };
            byte[] ACK_NorChar = { 0x41, 0x43, 0x4B, 0x0D };
            byte[] NAK_NorChar = { 0x4e, 0x41, 0x4b, 0x0D };
            // Stays empty unless CheckArguments fills it, and that emptiness is how an incomplete
            // settings file is detected.
            string[] newargs = new string[0];
            string strerr = "";
            // Zero while everything succeeds. Any negative value skips the later stages, and the
            // ACK-timeout case also prints the failure message.
            int nResult = 0;
            // Reused as the no-reply counter in the handshake and as the consecutive-NAK counter
            // in the send loop.
            int RepeatCount = 0;

            //initial information
            my.Initialize();

            Console.WriteLine("");
            if (!CheckArguments(args, ref newargs, ref strerr))
            {
                // strerr is empty when a default settings file has just been written, so only the
                // usage box follows.
                Console.WriteLine(strerr);
                Console.WriteLine("");
                Console.WriteLine("*******************************************************************");
                Console.WriteLine("* Usage: LanteNix AUTO 115200 1 \"C:\\table.txt\"                *");
                Console.WriteLine("*                                                                 *");
                Console.WriteLine("* where options include:                                          *");
                Console.WriteLine("* COM          Serial port name or auto detect VCOM               *");
                Console.WriteLine("*              COM1, COM2, AUTO                                   *");
                Console.WriteLine("* Baudrate     9600, 115200....                                   *");
                Console.WriteLine("* Progress     (0)->Do not display progress messages.             *");
                Console.WriteLine("*              (1)->Display progress messages.                    *");
                Console.WriteLine("* File path    Specify the lookup file path.                      *");
                Console.WriteLine("*              # The string must add double quotes.               *");
                Console.WriteLine("*                                                                 *");
                Console.WriteLine("* ## Or without arguments,to set Dlookup.Set file as follows ...  *");
                Console.WriteLine("* AUTO                                                            *");
                Console.WriteLine("* 115200                                                          *");
                Console.WriteLine("* 0                                                               *");
                Console.WriteLine("* C:\\table.txt                                                    *");
                Console.WriteLine("*******************************************************************");
                Console.WriteLine("");
                return;
            }

            //開啟並讀取檔案，放置list物件
            StreamReader sr;
            // my.file was checked to exist in CheckArguments.
            sr = new StreamReader(my.file, Encoding.Default);
            string str = "";

            //required Initialize
            my.lookUpTable.Clear();

            str = sr.ReadLine();
            while (str != null)
            {
                // Each character becomes one ASCII byte, followed by three trailing bytes:
                // checksum high, checksum low and terminator.
                byte[] data = new byte[str.Length + 3];
                short _Crc = 0;
                byte[] Crc = new byte[0];

                StrToByteArray(str, ref data);
                // Only the text bytes are summed. The short wraps on overflow, so the checksum is
                // the sum modulo 65536.
                for (int i = 0; i < data.Length - 3; i++)
                {
                    _Crc += data[i];
                }
                // For example, the line "AB" sums 0x41 + 0x42 = 0x0083. On a little-endian machine
                // Crc[0] is 0x83 and Crc[1] is 0x00, giving the packet 41 42 00 83 0D.
                Crc = BitConverter.GetBytes(_Crc);
                // A checksum byte equal to 0x0D is sent as 0x0E. ReadLine already strips line
                // breaks, so 0x0D then appears only as the final byte of a packet.
                data[data.Length - 3] = (Crc[1] != 0x0D) ? Crc[1] : (byte)0x0E;
                data[data.Length - 2] = (Crc[0] != 0x0D) ? Crc[0] : (byte)0x0E;
                data[data.Length - 1] = 0x0D;
                my.lookUpTable.Add(data);
                str = sr.ReadLine();
            }
            sr.Close();
            sr.Dispose();
            sr = null;

            //加入END指令
            byte[] send_end_data = new byte[5];
            // The closing packet is exactly five bytes with no checksum. It is sent last, like any
            // other table entry.
            StrToByteArray("OVER\r", ref send_end_data);
            my.lookUpTable.Add(send_end_data);


            //initial
            if (my.lookUpTable.Count > 1)
            {
                //Open Comport
                if (hComm.PortOpen(my.port, my.baudrate, false, false))
                {
                    //Lookup table begin
                    if (nResult == 0)
                    {
                        // Resets the port at the configured rate before the handshake begins.
                        hComm.ResetPort(my.baudrate, true, true);
                        Thread.Sleep(5);
                        RepeatCount = 0;

                        Console.WriteLine("# Start sending a lookup table.");
                        // Repeats START until an ACK arrives, a wrong reply of full length arrives
                        // (-5), or 30 short replies pass (-3).
                        do
                        {
                            hComm.WritePort(START_CtrlChar, 0, START_CtrlChar.Length);
                            // Waits up to 500 ms for as many bytes as an ACK holds.
                            hComm.ReadPort(ref g_cReceBuf, 500, ACK_NorChar.Length, false);
                            if (g_cReceBuf.Length >= ACK_NorChar.Length)
                            {
                                if (memcmp(ACK_NorChar, 0, g_cReceBuf, 0, ACK_NorChar.Length))
                                {
                                    break;
                                }
                                else
                                {
                                    nResult = -5;
                                    Console.WriteLine("# Device not ack!!");
                                }
                            }
                            else
                            {
                                // A reply shorter than an ACK counts as no answer, and START is
                                // sent again.
                                RepeatCount++;
                            }
                            if (nResult < 0)
                            {
                                break;
                            }
                            // Once 30 is reached, nResult becomes -3, and the nResult check on the
                            // next pass ends the loop.
                            if (RepeatCount >= 30)
                            {
                                nResult = -3;
                                Console.WriteLine("# The device has not responsed!!");
                            }
                        }
                        while (true);
                    }



                    //display
                    if (!my.display)
                    {
                        // Printed only when progress messages are off, whatever the handshake
                        // result.
                        Console.WriteLine("# Wait for the download to complete ....");
                    }


                    //send Character table
                    if (nResult == 0 && my.lookUpTable.Count > 0)
                    {
                        RepeatCount = 0;
                        // Sends every packet, OVER included, and waits up to 3000 ms after each
                        // one for the reply.
                        for (int Cnt = 0; Cnt < my.lookUpTable.Count; Cnt++)
                        {
			                hComm.WritePort(my.lookUpTable[Cnt], 0, my.lookUpTable[Cnt].Length);
			                hComm.ReadPort(ref g_cReceBuf, 3000, ACK_NorChar.Length, false);
			                if (g_cReceBuf.Length >= ACK_NorChar.Length)
			                {
				                // The reply must be exactly ACK-length and match ACK. A longer
				                // reply goes through the other comparisons instead.
				                if (g_cReceBuf.Length == ACK_NorChar.Length && memcmp(ACK_NorChar, 0, g_cReceBuf, 0, ACK_NorChar.Length))
				                {
					                RepeatCount = 0;
					                // The final OVER packet is not counted. With 3 lines, Count is
					                // 4 and the messages run 1/3, 2/3, 3/3.
					                if (my.display && (Cnt + 1) <= (my.lookUpTable.Count - 1))
						                Console.WriteLine("# Send package " + (Cnt + 1) + "/" + (my.lookUpTable.Count - 1));
				                }
				                else if (g_cReceBuf.Length == NAK_NorChar.Length && memcmp(NAK_NorChar, 0, g_cReceBuf, 0, NAK_NorChar.Length))
				                {
					                // On a NAK the index is stepped back so the same line is sent
					                // again, at most 30 times in a row.
					                Cnt--;
					                // RepeatCount is reset on each ACK, so only NAKs in a row
					                // count toward the limit of 30.
					                if (++RepeatCount >= 30)
					                {
						                nResult = -3;
						                Console.WriteLine("# The device has not responsed!!");
					                }
				                }
				                else if (g_cReceBuf.Length == FUFF_CtrlChar.Length-1 && memcmp(FUFF_CtrlChar, 0, g_cReceBuf, 0, FUFF_CtrlChar.Length-1))
				                {
					                // Matches the memory-full reply without its trailing 0x0D, as
					                // returned by a read that was asked for only ACK-length bytes.
					                nResult = -7;
					                Console.WriteLine("# Memory Full Rec- " + (Cnt + 1) + "!!");

				                }
				                else if (g_cReceBuf.Length == FUFF_CtrlChar.Length && memcmp(FUFF_CtrlChar, 0, g_cReceBuf, 0, FUFF_CtrlChar.Length))
				                {
					                // Matches the full memory-full reply, terminator included,
					                // when the read returned all of it.
					                nResult = -7;
					                Console.WriteLine("# Memory Full Rec- " + (Cnt + 1) + "!!");
				                }
				                else
				                {
					                // Any other reply of at least ACK length ends the download.
					                nResult = -3;
					                Console.WriteLine("# The device has not responsed!!");
				                }
			                }
			                else
			                {
				                // A timeout or short reply ends the download at once. Unlike in
				                // the handshake, there is no retry here.
				                nResult = -3;
				                Console.WriteLine("# The device has not responsed!!");
			                }
			                // Stops at the first failure, so the device never receives the packets
			                // after it or the OVER packet.
			                if (nResult != 0)
			                {
				                break;
			                }
		                }

                    }


                    //Display info
                    if (nResult == 0)
                    {
                        Console.WriteLine("# Send lookup table completed!!");
                    }
                }
                else
                {
                    Console.WriteLine("# Port open failed!!");
                }

                // Runs whether or not PortOpen succeeded.
                hComm.PortClose();
            }
            else
            {
                // Reached when the table file was empty, so only the OVER packet was queued.
                Console.WriteLine("# No data can be download!!");
            }
        }

        /// <summary>
        /// Accepts optional sign and surrounding white space, and rejects decimals, thousands
        /// separators and values outside the int range.
        /// </summary>
        static bool IsNumeric(Object Expression)
        {
            int retNum;
            // Only a whole number passes, the form that int.Parse reads the baud rate in.
            return Int32.TryParse(Convert.ToString(Expression), System.Globalization.NumberStyles.Integer, System.Globalization.NumberFormatInfo.InvariantInfo, out retNum);
        }
        /// <summary>
        /// Fills my.port, my.baudrate, my.display and my.file, and returns false with a message in
        /// error on the first check that fails. A false return with an empty error means a default
        /// settings file was just created.
        /// </summary>
        static bool CheckArguments(string[] args, ref string[] newargs, ref string error)
        {
            HidWatcher._HIDD[] DevInfo = new HidWatcher._HIDD[1];
            List<string> port_list = new List<string>();
            HidWatcher hidwatcher = new HidWatcher();
            SerialPort sp = new SerialPort();
            bool bReadFile = false;
            bool bAutoDetect = false;
            error = "";
            my.port = "";

            // With fewer than four arguments, any that were given are ignored and the settings
            // file is used instead.
            if (args.Length == 0)
            {
                bReadFile = true;
            }
            else if (args.Length < 4)
            {
                bReadFile = true;
            }
            else
            {
                newargs = new string[4];
                // Only the first four arguments are kept, each trimmed. Extra arguments are
                // dropped.
                for (int i = 0; i < args.Length; i++)
                {
                    if (i < newargs.Length)
                    {
                        newargs[i] = args[i].Trim();
                    }
                }
            }

            //no arguments, reading 'Dlookup.set' file                        
            if (bReadFile)
            {
                // When the file is missing, defaults are written for the next run, and this run
                // stops with the usage text.
                if (!File.Exists(m_ExeFolder + "\\Dlookup.set"))
                {
                    StreamWriter fw;
                    fw = new StreamWriter( m_ExeFolder + "\\Dlookup.set", false, Encoding.Default);
                    fw.WriteLine("AUTO");
                    fw.WriteLine("115200");
                    fw.WriteLine("1");
                    fw.WriteLine("C:\\table.txt");
                    fw.Close();
                    fw = null;
                    return false;
                }

                StreamReader sr;
                sr = new StreamReader(m_ExeFolder + "\\Dlookup.set", Encoding.Default);
                List<string> Param = new List<string>();

                string str = "";
                str = sr.ReadLine();
                // Blank lines are skipped, so the four settings are the first four non-blank
                // lines. Any lines after those are ignored.
                while (str != null)
                {
                    if (str.Trim() != "")
                    {
                        Param.Add(str.Trim());
                    }
                    str = sr.ReadLine();
                }

                if (Param.Count >= 4)
                {
                    newargs = new string[4] { Param[0], Param[1], Param[2], Param[3] };
                }

                sr.Close();
                sr = null;

                // newargs is still the empty array Main passed in when fewer than four settings
                // were found.
                if (newargs.Length < 4)
                {
                    error = "The setting file is incomplete!!";
                    return false;
                }
            }


            //COMPORT - always auto detect
            bAutoDetect = true;
            // A named port is kept only if it matches an entry in the system's port list. The
            // argument is upper-cased and the list entries are compared as returned.
            if (newargs[0].ToUpper() != "AUTO")
            {
                sp.GetSerialPortNames(ref port_list);
                for (int i = 0; i < port_list.Count; i++)
                {
                    if (newargs[0].ToUpper() == port_list[i])
                    {
                        my.port = newargs[0].ToUpper();
                        break ;
                    }
                }

                if (my.port == "")
                {
                    bAutoDetect = true;  //port setting error, always auto detect
                }
            }
            // bAutoDetect is already true at this point, so the device search runs even when a
            // named port matched. That search receives my.port by reference.
            if (bAutoDetect)
            {
                DevInfo[0].VID = 0x24EA;
                DevInfo[0].PID = 0x300;
                if (!hidwatcher.SearchDevice_VCOM(DevInfo, ref my.port))
                {
                    error = "Device not ready!!";
                    return false;
                }
            }

	
            //BAUDRTAE
            if (IsNumeric(newargs[1]) != true)
            {
                error = "The baud rate must be numeric.";
                return false;
            }
            // IsNumeric has already restricted this to an int, so the parse cannot overflow.
            my.baudrate = int.Parse(newargs[1]);



            //progress
            my.display = (newargs[2] == "1");



            //file
            if (!File.Exists(newargs[3]))
            {
                error = "File does not exist!!";
                return false;
            }
            my.file = newargs[3];

            return true;
        }


        static void memset(ref Byte[] data, Byte value, int offset, int length)
        {
            // Clears from index offset up to index length. With offset 0 this covers the first
            // length bytes.
            for (int i = offset; i < length; i++)
                data[i] = value;
        }
        /// <summary>
        /// Returns true when the first length bytes of both ranges match, and stops at the first
        /// mismatch. Callers must make sure both arrays are long enough.
        /// </summary>
        static bool memcmp(byte[] source, int source_offset, byte[] target, int target_offset, int length)
        {
            bool result = true;
            for (int i = 0; i < length; i++)
            {
                if (source[source_offset + i] != target[target_offset + i])
                {
                    result = false;
                }
                if (result == false)
                {
                    break;
                }
            }
            return result;
        }

        /// <summary>
        /// The whole array is zeroed and then overwritten from the start with the ASCII bytes. The
        /// array must be at least as long as the string, or Array.Copy throws.
        /// </summary>
        static void StrToByteArray(string str, ref Byte[] data)
        {
            System.Text.ASCIIEncoding asciiEncoding = new System.Text.ASCIIEncoding();
            byte[] oByteArray = asciiEncoding.GetBytes(str);
            memset(ref data, 0x00, 0, data.Length);
            Array.Copy(oByteArray, 0, data, 0, oByteArray.Length);
        }

        /// <summary>
        /// As a struct held in a static field, `my` is changed in place by Initialize and through
        /// the ref my.port argument.
        /// </summary>
        struct SYSTEM_INFO
        {
            public List<Byte[]> lookUpTable;
            public bool display;
            public int baudrate;
            public string file;
            //obtain
            public string port;

            /// <summary>
            /// Creates the table list on first use and resets every setting to its default. Main
            /// calls this before CheckArguments overwrites the settings.
            /// </summary>
            public void Initialize()
            {
                if (lookUpTable == null)
                {
                    lookUpTable = new List<Byte[]>();
                }
                lookUpTable.Clear();

                this.baudrate = 115200;
                this.display = false;
                this.port = "AUTO";
                this.file = "";
            }
        }

    }
}
