/*
 * Runs the LanteNix and ZalnoBex drivers directly, with a device or without one. It checks that a
 * lookup table is sent and that a full memory stops it, that records are received in the chosen
 * encoding, that an existing file survives a read that fails partway, and that both drivers report
 * when no device answers.
 */
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests
{
    public class DriverTests : Programs
    {
        static readonly string LanteNix = Path.Combine(Bin, "LanteNix.exe");
        static readonly string ZalnoBex = Path.Combine(Bin, "ZalnoBex.exe");
        /// <summary>
        /// Three rows, so that a device with capacity 2 refuses the third.
        /// </summary>
        static readonly string[] Table = { "5901234123457\tMleko\t2.49\t12.5\t0", "5900000000017\tChleb\t3.20\t5\t0", "123\tSol\t1\t0\t0" };

        [Fact]
        public void LanteNix_sends_the_lookup_table()
        {
            File.WriteAllLines(Path.Combine(Dir, "table.txt"), Table);

            string output = Finish(StartWithDevice(100, LanteNix, "AUTO", "115200", "1", "table.txt"));

            Assert.Contains("# Send lookup table completed!!", output);
            Assert.Equal(Table, File.ReadAllLines(Path.Combine(Device, "lookup.txt")));
        }

        [Fact]
        public void LanteNix_stops_when_the_device_memory_is_full()
        {
            File.WriteAllLines(Path.Combine(Dir, "table.txt"), Table);

            string output = Finish(StartWithDevice(2, LanteNix, "AUTO", "115200", "0", "table.txt"));

            // The device answers FUFF on the third row, so the driver reports record 3 and never
            // reports completion.
            Assert.Contains("# Memory Full Rec- 3!!", output);
            Assert.DoesNotContain("completed", output);
        }

        [Fact]
        public void ZalnoBex_receives_the_records()
        {
            // Polish letters check that the text survives the default encoding.
            string[] records = { "PZ 1/2026\t5901234123457\t2", "Łódź\t5900000000017\t1.5" };
            File.WriteAllLines(Path.Combine(Device, "records.txt"), records);

            string output = Finish(StartWithDevice(100, ZalnoBex, "AUTO", "115200", "0", "0", "1", "received.txt"));

            Assert.Contains("# Receive data completed !!", output);
            Assert.Equal(records, File.ReadAllLines(Path.Combine(Dir, "received.txt")));
        }

        [Fact]
        public void ZalnoBex_keeps_the_file_when_the_device_stops_answering_mid_read()
        {
            // 20000 records make the read last long enough to stop the driver in the middle of it.
            File.WriteAllLines(Path.Combine(Device, "records.txt"), Enumerable.Range(1, 20000).Select(i => "PZ 1/2026\t" + i + "\t1"));
            File.WriteAllText(Path.Combine(Dir, "received.txt"), "PZ 0/2026\t1\t1\r\n");

            var run = StartWithDevice(100, ZalnoBex, "AUTO", "115200", "0", "0", "0", "received.txt");
            while (!run.StandardOutput.ReadLine().StartsWith("# Wait for receive")) { }
            Tool("kill", "-STOP " + run.Id);
            Assert.Equal("Received data with errors!!", run.StandardOutput.ReadLine());
            Tool("kill", "-CONT " + run.Id);
            Finish(run);

            // The earlier content of received.txt must remain unchanged after the read fails.
            Assert.Equal("PZ 0/2026\t1\t1\r\n", File.ReadAllText(Path.Combine(Dir, "received.txt")));
        }

        [Fact]
        public void ZalnoBex_writes_in_the_encoding_its_usage_gives_the_code_of()
        {
            string usage = Finish(Start(ZalnoBex, "AUTO", "115200", "0", "0", "1", "received.txt"));
            // The code for UTF-8 is taken from the usage text, where it stands as (N)->UTF8,
            // instead of being written into the test.
            string utf8 = Regex.Match(usage, @"\((\d)\)->UTF8\b").Groups[1].Value;
            File.WriteAllLines(Path.Combine(Device, "records.txt"), new[] { "Łódź\t5900000000017\t1" });

            Finish(StartWithDevice(100, ZalnoBex, "AUTO", "115200", utf8, "0", "1", "received.txt"));

            // The file is expected to hold a UTF-8 BOM followed by the line and a CR LF.
            Assert.Equal(Encoding.UTF8.GetPreamble().Concat(Encoding.UTF8.GetBytes("Łódź\t5900000000017\t1\r\n")),
                File.ReadAllBytes(Path.Combine(Dir, "received.txt")));
        }

        [Fact]
        public void Drivers_without_the_device_are_not_ready()
        {
            File.WriteAllLines(Path.Combine(Dir, "table.txt"), Table);

            Assert.Contains("Device not ready!!", Finish(Start(LanteNix, "AUTO", "115200", "1", "table.txt")));
            Assert.Contains("Device not ready!!", Finish(Start(ZalnoBex, "AUTO", "115200", "0", "0", "1", "received.txt")));
            // With no device, ZalnoBex does not create the output file.
            Assert.False(File.Exists(Path.Combine(Dir, "received.txt")));
        }
    }
}
