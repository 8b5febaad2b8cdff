/*
 * Pulls records from a device over a serial port and writes them as text lines to a file. Main
 * first calls CheckArguments, which fills the shared static my from six command-line values or, if
 * there are fewer than six, from the DataReader.set file beside the executable. CheckArguments
 * takes the port by name or finds it through a device search by VID and PID. Main then runs a
 * handshake loop and a receive loop that acknowledges each record until the end marker arrives,
 * and closes the port. Only when the whole transfer succeeded does it convert each stored record
 * with ByteArrayToString and write it with the chosen encoding and write mode. memcmp, memset and
 * StrToByteArray are byte helpers for matching replies and building the timestamp reply.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.IO.Ports;
using System.IO;

namespace ZalnoBex
{
   class Program
   {
        //取得目前執行檔目錄
        static string m_ExeFolder = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName);

        /// <summary>
        /// Single port for the whole transfer: opened once, used by both loops in Main, and closed
        /// by PortClose whether or not the open succeeded.
        /// </summary>
        static SerialPort hComm = new SerialPort();

        /// <summary>
        /// Holds the settings CheckArguments parses and the records Main receives; since it is a
        /// struct kept in the static field my, all code changes it through that field so no copy is
        /// modified.
        /// </summary>
        struct SYSTEM_INFO
        {
            public Encoding encoding; //字集編碼
            //檔案內容
            public List<byte[]> data;
            //顯示接收狀況
            public bool display;
            //檔案路徑
            public string file;
            //傳輸速度
            public int baudrate;
            //寫檔模式
            public bool append;
            //原串埠名稱
            public string port;
            //接收狀態
            public bool result;
            //已發送 0x15
            public bool nak;

            /// <summary>
            /// Resets every setting to its default and empties data, creating the list only when it
            /// is null so a later call reuses it; CheckArguments afterwards overwrites port with an
            /// empty string before resolving it.
            /// </summary>
            public void Initialize()
            {
                if (data == null)
                {
                    data = new List<byte[]>();
                }

                encoding = Encoding.Default;
                baudrate = 115200;
                //不顯示進度
                display = false;
                //Overwrite
                append = false;
                result = false;
                port = "AUTO";
                data.Clear();
                nak = false;
                file = "";
            }
        }

        /// <summary>
        /// Shared state: CheckArguments writes the settings, Main adds records and sets result, and
        /// the output step reads both.
        /// </summary>
        static SYSTEM_INFO my = new SYSTEM_INFO();

        /// <summary>
        /// View接收資料
        /// </summary>
        static byte[] g_cReceBuf = new byte[0];

        /// <summary>
        /// 主程式
        /// </summary>
        /// <param name="args"></param>
        static void Main(string[] args)
        {
            // Passed to WritePort with 4 and 5 where the other WritePort calls pass 0 and the
            // array length, so only bytes 4 through 8 of this nine-byte frame are sent.
            byte[] cCmdBuf = new byte[] { 0x0F, 0x07, 0x33, 0x51, 0x52, 0x45, 0x41, 0x44, 0x0D };
            // Ends the receive loop only when a whole read equals it exactly; it is never stored
            // as a record.
            byte[] cEND = new byte[] { 0x4F, 0x56, 0x45, 0x52, 0x0D };
            // Sent after each accepted record, and expected as the leading bytes of the handshake
            // reply.
            byte[] cACK = new byte[] { 0x41, 0x43, 0x4B, 0x0D };
            // Sent after an empty or too-short read while fewer than five such reads have happened
            // in a row.
            byte[] cNAK = new byte[] { 0x4E, 0x41, 0x4B, 0x0D };
            //-- Time佔15bytes
            byte[] cTime = new byte[15 + 4];
            String[] newargs = new String[0];
            String strMsg = "";
            int ret = 0;
            //允許錯誤次數
            int iTimeOut = 0;
            // Counts records stored by the receive loop; reused afterwards as the index when
            // writing the file.
            int iStatus = 0;

            my.Initialize();
            Console.WriteLine("");
            // On false Main prints strMsg and the usage text and exits without opening a port;
            // strMsg is empty when DataReader.set was just created or has fewer than six non-blank
            // lines, so only the usage shows.
            if (!CheckArguments(args, ref newargs, ref strMsg))
            {
                Console.WriteLine(strMsg);
                Console.WriteLine("");
                Console.WriteLine("*************************************************************************");
                Console.WriteLine("* Usage: ZalnoBex AUTO 115200 0 1 1 \"C:\\upload_data.txt\"          *");
                Console.WriteLine("*                                                                       *");
                Console.WriteLine("* where options include:                                                *");
                Console.WriteLine("* COM          Serial port name or auto detect VCOM                     *");
                Console.WriteLine("*              COM1, COM2, AUTO                                         *");
                Console.WriteLine("* Baudrate     9600, 115200....                                         *");
                Console.WriteLine("* Encoding     (0)->Default (system code page)                          *");
                Console.WriteLine("*              (1)->BigEndianUnicode                                    *");
                Console.WriteLine("*              (2)->Unicode                                             *");
                Console.WriteLine("*              (3)->UTF7                                                *");
                Console.WriteLine("*              (4)->UTF8                                                *");
                Console.WriteLine("*              (5)->UTF32                                               *");
                Console.WriteLine("* Append       (0)->Overwrite mode                                      *");
                Console.WriteLine("*              (1)->Append mode                                         *");
                Console.WriteLine("* Progress     (0)->Do not display progress messages.                   *");
                Console.WriteLine("*              (1)->Display progress messages.                          *");
                Console.WriteLine("* File path    Specify the write file path.                             *");
                Console.WriteLine("*              # The string must add double quotes.                     *");
                Console.WriteLine("*                                                                       *");
                Console.WriteLine("* ## Or without arguments,to set DataReader.set file as follows ...     *");
                Console.WriteLine("* AUTO                                                                  *");
                Console.WriteLine("* 115200                                                                *");
                Console.WriteLine("* 0                                                                     *");
                Console.WriteLine("* 1                                                                     *");
                Console.WriteLine("* 1                                                                     *");
                Console.WriteLine("* C:\\upload_data.txt                                                    *");
                Console.WriteLine("*************************************************************************");
                Console.WriteLine("");
                return;
            }

            if (hComm.PortOpen(my.port, my.baudrate, false, false))
            {
                if (ret == 0)
                {
                    //Init serial port
                    hComm.ResetPort(my.baudrate, true, true);

                    Thread.Sleep(5);

                    iTimeOut = 0;
                    Console.WriteLine("# Start receive data.");
                    // Handshake: repeats the request until a reply starting with cACK arrives. A
                    // reply at least cACK.Length long that starts otherwise sets ret to -2 and
                    // ends the loop; each shorter reply adds one to iTimeOut, and the 30th sets
                    // ret to -5, after which the next pass always ends the loop.
                    while (true)
                    {
                        //PC_REQUEST_CONNECTION
                        hComm.WritePort(cCmdBuf, 4, 5);
                        hComm.ReadPort(ref g_cReceBuf, 500, 10000, false);
                        if (g_cReceBuf.Length >= cACK.Length)
                        {
                            if (memcmp(cACK, 0, g_cReceBuf, 0, cACK.Length) == true)
                            {
                                // Bytes after the leading cACK in the same reply are kept as the
                                // first record; a reply of exactly cACK.Length bytes stores an
                                // empty array, which the file step skips because it needs more
                                // than 4 bytes.
                                byte[] data = new byte[g_cReceBuf.Length - cACK.Length];
                                Array.Copy(g_cReceBuf, cACK.Length, data, 0, data.Length);
                                my.data.Add(data);


                                //Send COM_ACK to device
                                hComm.WritePort(cACK, 0, cACK.Length);
                                break;
                            }
                            else
                            {
                                ret = -2;
                                Console.WriteLine("Received data with errors!!");
                            }
                        }
                        else
                        {
                            iTimeOut++;
                        }

                        if (ret < 0)
                        {
                            break;
                        }

                        if (iTimeOut >= 30)
                        {
                            ret = -5;
                            Console.WriteLine("Device not ack!!");
                        }

                    }
                }

                if (ret == 0)
                {
                    iTimeOut = 0;

                    if (my.display == false)
                    {
                        Console.WriteLine("# Wait for receive data to complete ....");
                    }

                    // Runs while ret stays non-negative; it ends by break on the end marker with
                    // ret still 0, or by ret becoming -2 after five bad reads in a row.
                    do
                    {
                        hComm.ReadPort(ref g_cReceBuf, 100);
                        //END 5bytes
                        //是否為OVER End?
                        if (g_cReceBuf.Length == cEND.Length && memcmp(cEND, 0, g_cReceBuf, 0, cEND.Length) == true)
                        {
                            // Answers the end marker with "Time", 14 local timestamp digits and a
                            // carriage return: 4 + 14 + 1 = 19 bytes, which fills cTime (15 + 4)
                            // exactly.
                            StrToByteArray("Time" + DateTime.Now.ToString("yyyyMMddHHmmss") + "\r", ref cTime);
                            hComm.WritePort(cTime, 0, cTime.Length);
                            break;
                        }

                        // Any read longer than 2 bytes that is not exactly cEND counts as a
                        // record; a 5-byte read equal to cEND was already handled above, so the
                        // end marker is never stored.
                        if (g_cReceBuf.Length > 2)
                        {
                            // A good record resets iTimeOut, so the limit of five applies to
                            // consecutive bad reads, not to their total.
                            iTimeOut = 0;

                            if (my.display == true)
                            {
                                // iStatus is printed before it is incremented, so the first record
                                // of this loop reports 0.
                                Console.WriteLine("# Receive " + iStatus.ToString() + " records");
                            }

                            my.data.Add(g_cReceBuf);
                            //等待設備處理新設定檔
                            Thread.Sleep(5);
                            //Send COM_ACK to device
                            hComm.WritePort(cACK, 0, cACK.Length);

                            iStatus++;
                        }
                        //未收到資料或資料錯誤
                        else
                        {
                            //Set NAK
                            my.nak = true;
                            iTimeOut++;
                            // Fifth consecutive short read: ret becomes -2, no cNAK is sent, and
                            // the do-while condition ends the loop, leaving my.result false so no
                            // file is written.
                            if (iTimeOut >= 5)
                            {
                                //set error number is -2
                                ret = -2;
                                Console.WriteLine("Received data with errors!!");
                            }
                            else
                            {
                                //Send COM_NAK to device
                                hComm.WritePort(cNAK, 0, cNAK.Length);
                            }
                        }
                    } while (ret >= 0);
                }

                if (ret == 0)
                {
                    my.result = true;
                    // iStatus counts only records from the receive loop; the data kept from the
                    // handshake reply is in my.data but not in this count.
                    Console.WriteLine("# Receive " + iStatus.ToString() + " records");
                    Console.WriteLine("# Receive data completed !!");
                }

            }
            else
            {
                Console.WriteLine("# Port open failed!!");
            }

            //Close serial port.
            hComm.PortClose();

            StreamWriter file;
            Int32 iLen;
            string strConvert;

            //Use your own string conversion functions 
            //to turn your byte values into something useful.
            if (my.result == true)
            {
                // The output file is opened only after a completed receive, so a failed transfer
                // leaves an existing file untouched. A completed one of no records still writes it.
                file = new StreamWriter(my.file, my.append, my.encoding);
                // Each record of more than 4 bytes becomes one line: ByteArrayToString starts at
                // byte 1 and takes Length - 4 bytes, dropping the first byte and the last three.
                // For a 12-byte record, bytes 1 through 8 are written followed by CR LF.
                for (iStatus = 0; iStatus < my.data.Count; iStatus++)
                {
                    if (my.data[iStatus].Length > 4)
                    {
                        iLen = my.data[iStatus].Length - 4;
                        strConvert = ByteArrayToString(my.data[iStatus], 1, iLen) + "\r\n";
                        file.Write(strConvert);
                    }
                }

                file.Close();
                file = null;
            }
        }


        /// <summary>
        /// 檢查是否為數值
        /// </summary>
        /// <param name="Expression"></param>
        /// <returns></returns>
        private static Boolean IsNumeric(object Expression)
        {
            // Convert.ToString turns null into an empty string, which fails to parse;
            // NumberStyles.Integer lets a leading sign and surrounding whitespace through, and
            // values outside the Int32 range fail.
            Int32 result;

            // Parsing uses the invariant culture and takes only a whole number, the form that
            // int.Parse reads the baud rate in.
            return Int32.TryParse(Convert.ToString(Expression), System.Globalization.NumberStyles.Integer,
              System.Globalization.NumberFormatInfo.InvariantInfo, out result);
        }

        /// <summary>
        /// 檢查參數是否正確
        /// </summary>
        /// <param name="args">系統原始參數</param>
        /// <param name="newargs">本程式使用參數</param>
        /// <param name="error">錯誤訊息</param>
        /// <returns></returns>
        private static Boolean CheckArguments(string[] args, ref string[] newargs, ref string error)
        {
            HidWatcher._HIDD[] myDevice = new HidWatcher._HIDD[1];
            List<string> com = new List<string>();
            HidWatcher hid = new HidWatcher();
            SerialPort serial = new SerialPort();
            bool bDefaultuse = false;
            bool bAuto = false;

            error = "";
            my.port = "";
            // Fewer than six arguments, including none, fall back to DataReader.set; with six or
            // more, each is trimmed and only the first six are kept.
            if (args.Length == 0)
            {
                bDefaultuse = true;
            }
            else if (args.Length < 6)
            {
                bDefaultuse = true;
            }
            else
            {
                newargs = new string[6];
                for (int i = 0; i < args.Length; i++)
                {
                    if (i < newargs.Length)
                    {
                        newargs[i] = args[i].Trim();
                    }
                }
            }


            if (bDefaultuse == true)
            {
                // A missing DataReader.set is created with default values and the call fails with
                // an empty error, so the first run only prints usage and a later run reads those
                // defaults.
                if (!File.Exists(m_ExeFolder + @"\DataReader.set"))
                {
                    StreamWriter cWriter = new StreamWriter(m_ExeFolder + @"\DataReader.set", false, Encoding.Default);
                    cWriter.WriteLine("AUTO");
                    cWriter.WriteLine("115200");
                    cWriter.WriteLine("0");
                    cWriter.WriteLine("1");
                    cWriter.WriteLine("1");
                    cWriter.WriteLine("C:\\upload_data.txt");
                    cWriter.Close();
                    cWriter = null;
                    return false;
                }

                StreamReader cReader = new StreamReader(m_ExeFolder + @"\DataReader.set", Encoding.Default);
                List<string> argss = new List<string>();
                string strline = cReader.ReadLine();
                // Lines are trimmed and blank ones skipped, so the first six non-blank lines map
                // in order to port, baud rate, encoding, append, progress and file path; extra
                // lines are ignored.
                while (strline != null)
                {
                    if (strline.Trim() != "")
                    {
                        argss.Add(strline.Trim());
                    }
                    strline = cReader.ReadLine();
                }

                if (argss.Count >= 6)
                {
                    newargs = new String[6] { argss[0], argss[1], argss[2], argss[3], argss[4], argss[5] };
                }
                cReader.Close();
                cReader = null;

                if (argss.Count < 6)
                {
                    return false;
                }
            }

            //check port
            bAuto = true;
            // A named port counts only if its upper-cased form matches one of the names
            // GetSerialPortNames returns; an unmatched name falls back to auto-detection instead
            // of failing.
            if (newargs[0].ToUpper() != "AUTO")
            {
                bAuto = false;
                serial.GetSerialPortNames(ref com);
                for (int i = 0; i < com.Count; i++)
                {
                    if (newargs[0].ToUpper() == com[i])
                    {
                        my.port = newargs[0].ToUpper();
                        break;
                    }
                }
                if (my.port == "")
                {
                    bAuto = true;
                }
            }

            if (bAuto == true)
            {
                myDevice[0].VID = 0x24EA;
                myDevice[0].PID = 0x0300;
                // SearchDevice_VCOM writes the found port name into my.port through the ref
                // argument; false ends the check with an error message.
                if (hid.SearchDevice_VCOM(myDevice, ref my.port) == false)
                {
                    error = "Device not ready!!";
                    return false;
                }
            }

            //check baudrate
            if (IsNumeric(newargs[1]) == false)
            {
                error = "The baud rate must be numeric.";
                return false;
            }

            my.baudrate = int.Parse(newargs[1]);

            //check encoding
            switch (newargs[2].Trim())
            {
                // Codes 1 to 5 choose the output file's encoding; any other text, including 0,
                // falls to Encoding.Default.
                case "1":
                    my.encoding = Encoding.BigEndianUnicode;
                    break;
                case "2":
                    my.encoding = Encoding.Unicode;
                    break;
                case "3":
                    my.encoding = Encoding.UTF7;
                    break;
                case "4":
                    my.encoding = Encoding.UTF8;
                    break;
                case "5":
                    my.encoding = Encoding.UTF32;
                    break;
                default:
                    my.encoding = Encoding.Default;
                    break;
            }

            //check append
            my.append = (newargs[3].Trim() == "1");

            //check progress
            my.display = (newargs[4].Trim() == "1");

            //check folder
            FileInfo info = new FileInfo(newargs[5]);
            // Only the folder is checked; the file itself need not exist, since StreamWriter
            // creates it or appends to it after a completed transfer.
            if (Directory.Exists(info.DirectoryName) == false)
            {
                error = "The folder does not exist!!";
                return false;
            }

            my.file = newargs[5];

            return true;
        }

        /// <summary>
        /// Sets data[i] for i from offset up to but not including length, so length works as an end
        /// index; with offset 0, as StrToByteArray calls it, exactly length bytes are set.
        /// </summary>
        private static void memset(ref byte[] data, byte value, int offset, int length)
        {
            for (int i = offset; i < length; i++)
            {
                data[i] = value;
            }
        }

        /// <summary>
        /// Compares length bytes from each offset and stops with false at the first mismatch;
        /// length 0 returns true. Callers check buffer lengths first, because an index past either
        /// array throws IndexOutOfRangeException.
        /// </summary>
        private static bool memcmp(byte[] source, int source_offset, byte[] target, int target_offset, int length)
        {
            bool rslt = true;

            for (int i = 0; i < length; i++)
            {
                if (source[source_offset + i] != target[target_offset + i])
                {
                    rslt = false;
                }
                if (rslt == false)
                {
                    break;
                }
            }
            return rslt;
        }

        /// <summary>
        /// Zero-fills data, then copies the ASCII bytes of str over its start, so a shorter string
        /// leaves zero bytes after it and a longer one makes Array.Copy throw. ASCIIEncoding turns
        /// characters outside ASCII into '?'.
        /// </summary>
        private static void StrToByteArray(string str, ref byte[] data)
        {
            ASCIIEncoding asciiEncoding = new ASCIIEncoding();
            byte[] byteArray = asciiEncoding.GetBytes(str);

            memset(ref data, 0x0, 0, data.Length);
            Array.Copy(byteArray, 0, data, 0, byteArray.Length);
        }

        /// <summary>
        /// Copies length bytes from offset, turns each zero byte into a space (0x20), reads the
        /// bytes as Encoding.Default text by converting them to UTF-8 and decoding, and cuts the
        /// string at the first NUL character if one is present. Main then writes the result in
        /// my.encoding, which can differ from the Encoding.Default used here.
        /// </summary>
        private static string ByteArrayToString(byte[] data, int offset, int length)
        {
            byte[] byteTemp = new byte[length];
            byte[] byteUTF8 = new byte[0];
            string strValue = "";
            int iPos = -1;

            Array.Copy(data, offset, byteTemp, 0, length);
            for (int i = 0; i < length; i++)
            {
                if (byteTemp[i] == 0)
                {
                    byteTemp[i] = 0x20;
                }
            }
            byteUTF8 = Encoding.Convert(Encoding.Default, Encoding.UTF8, byteTemp);
            strValue = Encoding.UTF8.GetString(byteUTF8);
            iPos = strValue.IndexOf("\0");
            if (iPos >= 0)
            {
                strValue = strValue.Substring(0, iPos);
            }
            return strValue;
        }
    }
}
