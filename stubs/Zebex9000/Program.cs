// Stand-in for the Zebex 9000 data collector (a device, not rebuilt here): it makes the serial line
// from a pair of linked pseudo-terminals (socat), registers the PC's end as the virtual COM port of
// USB VID_24EA&PID_0300, answers on its own end as the device does for LanteNix and ZalnoBex, and
// runs the given command while it is there, with ptymodem.so preloaded so that Mono can open the pty.
//
//   Zebex9000.exe FOLDER CAPACITY COMMAND [ARGS...]
//
// In FOLDER: records.txt, the records it holds for a read, one a line; lookup.txt, the rows of the
// last lookup table it took (at most CAPACITY rows; past that it answers FUFF).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace Zebex9000
{
    class Program
    {
        const string UsbKey = @"SYSTEM\CurrentControlSet\Enum\USB\VID_24EA&PID_0300";

        enum Mode { Idle, Lookup, Read, Time }

        static Stream line;
        static string folder;
        static int capacity;
        static Mode mode = Mode.Idle;
        static List<string> rows = new List<string>();
        static string[] records = new string[0];
        static int current;

        static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("Usage: Zebex9000.exe FOLDER CAPACITY COMMAND [ARGS...]");
                return 2;
            }
            folder = Directory.CreateDirectory(args[0]).FullName;
            capacity = int.Parse(args[1]);
            string pc = Path.Combine(folder, "ttyPC");
            string dev = Path.Combine(folder, "ttyDEV");
            File.Delete(pc);
            File.Delete(dev);

            Process socat = Process.Start(new ProcessStartInfo("socat",
                "pty,raw,echo=0,link=" + pc + " pty,raw,echo=0,link=" + dev) { UseShellExecute = false });
            for (int i = 0; i < 100 && !(File.Exists(pc) && File.Exists(dev)); i++) Thread.Sleep(50);

            line = new FileStream(dev, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
            new Thread(Serve) { IsBackground = true }.Start();

            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(UsbKey + @"\ZEBEX9000\Device Parameters"))
            {
                key.SetValue("PortName", pc);
            }

            ProcessStartInfo command = new ProcessStartInfo(args[2],
                string.Join(" ", args.Skip(3).Select(a => "\"" + a.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"")));
            command.UseShellExecute = false;
            string exeFolder = Path.GetDirectoryName(typeof(Program).Assembly.Location);
            command.EnvironmentVariables["LD_PRELOAD"] = Path.Combine(exeFolder, "ptymodem.so");
            Process child = Process.Start(command);
            child.WaitForExit();

            Registry.LocalMachine.DeleteSubKeyTree(UsbKey, false);
            socat.Kill();
            return child.ExitCode;
        }

        static void Serve()
        {
            List<byte> frame = new List<byte>();
            byte[] buffer = new byte[4096];
            int n;
            try
            {
                while ((n = line.Read(buffer, 0, buffer.Length)) > 0)
                {
                    for (int i = 0; i < n; i++)
                    {
                        frame.Add(buffer[i]);
                        if (buffer[i] == 0x0D)
                        {
                            Answer(frame.ToArray());
                            frame.Clear();
                        }
                    }
                }
            }
            catch (IOException)
            {
                // the line is gone: socat ended when the command did
            }
        }

        static void Answer(byte[] frame)
        {
            string text = Encoding.ASCII.GetString(frame, 0, frame.Length - 1);
            if (text == "CIPHER")
            {
                rows.Clear();
                mode = Mode.Lookup;
                Send("ACK\r");
            }
            else if (text == "READ")
            {
                string file = Path.Combine(folder, "records.txt");
                records = File.Exists(file) ? File.ReadAllLines(file, Encoding.Default) : new string[0];
                current = -1;
                mode = Mode.Read;
                Send("ACK\r");
            }
            else if (mode == Mode.Lookup && text == "OVER")
            {
                File.WriteAllLines(Path.Combine(folder, "lookup.txt"), rows, Encoding.ASCII);
                Console.Error.WriteLine("Zebex 9000 stand-in: took a lookup table of " + rows.Count + " rows");
                mode = Mode.Idle;
                Send("ACK\r");
            }
            else if (mode == Mode.Lookup)
            {
                byte[] data = frame.Take(Math.Max(frame.Length - 3, 0)).ToArray();
                if (rows.Count >= capacity)
                {
                    Send("FUFF\r");
                }
                else if (frame.Length >= 3 && Checksum(data).SequenceEqual(frame.Skip(data.Length).Take(2)))
                {
                    rows.Add(Encoding.ASCII.GetString(data));
                    Send("ACK\r");
                }
                else
                {
                    Send("NAK\r");
                }
            }
            else if (mode == Mode.Read && (text == "ACK" || text == "NAK"))
            {
                if (text == "ACK") current++;
                if (current >= records.Length)
                {
                    Console.Error.WriteLine("Zebex 9000 stand-in: sent " + records.Length + " records");
                    mode = Mode.Time;
                    Send("OVER\r");
                }
                else if (current >= 0)
                {
                    byte[] data = Encoding.Default.GetBytes(records[current]);
                    Send(new byte[] { 0x02 }.Concat(data).Concat(Checksum(data)).Concat(new byte[] { 0x0D }).ToArray());
                }
            }
            else if (mode == Mode.Time && text.StartsWith("Time"))
            {
                Console.Error.WriteLine("Zebex 9000 stand-in: clock set to " + text.Substring(4));
                mode = Mode.Idle;
            }
        }

        /// <summary>
        /// The byte sum kept in a short, high byte first; a byte that would be 0x0D is sent as 0x0E.
        /// </summary>
        static byte[] Checksum(byte[] data)
        {
            short sum = 0;
            foreach (byte b in data) sum += b;
            byte[] crc = BitConverter.GetBytes(sum);
            return new byte[] { crc[1] != 0x0D ? crc[1] : (byte)0x0E, crc[0] != 0x0D ? crc[0] : (byte)0x0E };
        }

        static void Send(string text)
        {
            Send(Encoding.ASCII.GetBytes(text));
        }

        static void Send(byte[] data)
        {
            line.Write(data, 0, data.Length);
            line.Flush();
        }
    }
}
