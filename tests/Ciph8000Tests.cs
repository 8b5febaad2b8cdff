/*
 * Runs ciph8000.exe, or the Ekomagazyn example, under Mono against a device folder, then checks
 * what the device took in lookup.txt, what reached kody.txt or mgr_a.txt, and what is left in the
 * database. Each test installs its own copy of bin/ so that it has a database of its own.
 */
using System.IO;
using System.Linq;
using System.Text;
using ciph8000;
using Microsoft.Data.Sqlite;
using Xunit;

namespace Tests
{
    public class Ciph8000Tests : Programs
    {
        /// <summary>
        /// The product lists are written in code page 1250, and the export is expected to turn the
        /// Polish letters into plain ASCII.
        /// </summary>
        static readonly Encoding Windows1250 = Encoding.GetEncoding(1250);

        [Fact]
        public void Export_sends_the_converted_products()
        {
            string app = Install("app");
            // Both a five-column row and a four-column row come out as code, ASCII name, price
            // with a dot, the next number and 0. The blank line is skipped.
            File.WriteAllLines(Path.Combine(Dir, "produkty.txt"), new[] {
                "5901234123457\tMleko łaciate\t23\t2,49\t12,5", "", "5900000000017\tChleb żytni\t3,20\t5" }, Windows1250);

            Finish(StartWithDevice(100, Path.Combine(app, "ciph8000.exe"), "/e", "/3"));

            Assert.Equal(new[] { "5901234123457\tMleko laciate\t2.49\t12.5\t0", "5900000000017\tChleb zytni\t3.20\t5\t0" },
                File.ReadAllLines(Path.Combine(Device, "lookup.txt")));
        }

        [Fact]
        public void Export_refuses_a_product_list_of_three_columns()
        {
            string app = Install("app");
            // The second row has only three columns. The error box is clicked away, the program
            // exits with 255, and the device receives no table.
            File.WriteAllLines(Path.Combine(Dir, "produkty.txt"), new[] { "1\tMleko\t2,49\t1", "2\tChleb\t3" }, Windows1250);

            var run = StartWithDevice(100, Path.Combine(app, "ciph8000.exe"), "/e", "/3");
            Click("^OK$");
            Finish(run, 255);

            Assert.False(File.Exists(Path.Combine(Device, "lookup.txt")));
        }

        [Fact]
        public void Optima_export_sends_every_product_of_the_clipboard_and_clears_it()
        {
            string app = Install("app");
            File.WriteAllText(Path.Combine(Dir, "gmName.txt"), "Optima");
            string[] header = { "Kod", "Nazwa", "EAN", "Cena", "Ilość dostępna" };
            // A header and three rows, each padded with 13 extra columns and joined with TAB CR
            // LF. Row 1 is expected to become 5900000000001, Towar 1, 1000, 1.50, 0.
            var rows = new[] { header }.Concat(Enumerable.Range(1, 3).Select(i => new[] { "T" + i, "Towar " + i, "590000000000" + i, i + ",50", i + "000" }))
                .Select(r => string.Join("\t", r.Concat(Enumerable.Repeat("x", 13))));
            Tool("xclip", "-selection clipboard", string.Join("\t\r\n", rows));

            Finish(StartWithDevice(100, Path.Combine(app, "ciph8000.exe"), "/e", "/3"));

            Assert.Equal(Enumerable.Range(1, 3).Select(i => "590000000000" + i + "\tTowar " + i + "\t" + i + "000\t" + i + ".50\t0"),
                File.ReadAllLines(Path.Combine(Device, "lookup.txt")));
            // The clipboard is empty once the export is done.
            Assert.Equal("", Tool("xclip", "-o -selection clipboard"));
        }

        [Fact]
        public void Import_sends_the_chosen_document_then_the_documents_left_and_a_scan()
        {
            string app = Install("app");
            // Two documents are read. The first one is sent and No is clicked, so kody.txt holds
            // only PZ 1/2026's lines and its quantity loses the group separator.
            File.WriteAllLines(Path.Combine(Device, "records.txt"), new[] { "PZ 1/2026\t111\t2", "PZ 1/2026\t222\t1 234.500", "WZ 2/2026\t333\t5.000" });

            var run = StartWithDevice(100, Path.Combine(app, "ciph8000.exe"), "/i", "/3");
            Click("^Wy.*lij do programu");
            Click("^No$");
            Finish(run);

            Assert.Equal(new[] { "111\t2", "222\t1234.5" }, File.ReadAllLines(Path.Combine(Dir, "kody.txt")));

            // The second run reads a scan. With the earlier documents still stored, kody.txt then
            // holds all four lines in import order, while the database keeps only PZ 1/2026 and WZ
            // 2/2026.
            File.WriteAllLines(Path.Combine(Device, "records.txt"), new[] { "$ALL", "Skanuj\t444\t1" });
            run = StartWithDevice(100, Path.Combine(app, "ciph8000.exe"), "/i", "/3");
            Tool("xdotool", "search --sync --onlyvisible --name \"^Zaleg.*e dokumenty$\"");
            Click("^Wczytaj z kolektora$");
            Click("^Yes$");
            Finish(run);

            Assert.Equal(new[] { "111\t2", "222\t1234.5", "333\t5", "444\t1" }, File.ReadAllLines(Path.Combine(Dir, "kody.txt")));
            Assert.Equal("PZ 1/2026,WZ 2/2026", Documents(app));
        }

        [Fact]
        public void Dcoll_install_exports_mgs_a_and_imports_into_mgr_a()
        {
            // An install folder named DCOLL reads mgs_a.txt from the app folder for the export and
            // writes mgr_a.txt there for the import.
            string app = Install("DCOLL");
            File.WriteAllLines(Path.Combine(app, "mgs_a.txt"), new[] { "1\tMleko\t2,49\t1" });
            File.WriteAllLines(Path.Combine(Device, "records.txt"), new[] { "$ALL", "Skanuj\t111\t3" });

            Finish(StartWithDevice(100, Path.Combine(app, "ciph8000.exe"), "/e", "/3"));
            var run = StartWithDevice(100, Path.Combine(app, "ciph8000.exe"), "/i", "/3");
            Click("^Yes$");
            Finish(run);

            Assert.Equal(new[] { "1\tMleko\t2.49\t1\t0" }, File.ReadAllLines(Path.Combine(Device, "lookup.txt")));
            Assert.Equal(new[] { "111\t3" }, File.ReadAllLines(Path.Combine(app, "mgr_a.txt")));
        }

        [Fact]
        public void Ekomagazyn_example_exports_imports_and_deletes_the_document()
        {
            string app = Install("app");
            string ekp = Directory.CreateDirectory(Path.Combine(Dir, "c:", "programData", "telnelix_soft", "miniMag", "ekp")).FullName;
            File.WriteAllLines(Path.Combine(ekp, "produkty.txt"), new[] { "1\tMleko\t2,49\t1" }, Windows1250);
            File.WriteAllLines(Path.Combine(Device, "records.txt"), new[] { "WZ 7/2026\t111\t3", "WZ 7/2026\t222\t1.500" });

            string output = Finish(StartWithDevice(100, Path.Combine(app, "EkomagazynExample.exe")));

            Assert.Equal(new[] { "1\tMleko\t2.49\t1\t0" }, File.ReadAllLines(Path.Combine(Device, "lookup.txt")));
            Assert.Contains("Dokument: WZ 7/2026\nPozycja: WZ 7/2026\t111\t3\nPozycja: WZ 7/2026\t222\t1.500\n", output);
            // The document is deleted, so no names remain and Documents returns null.
            Assert.Null(Documents(app));
        }

        [Fact]
        public void Codec_number_is_the_exit_code()
        {
            // For codec 1234 the exit code is expected to be 44.
            Finish(Start(Path.Combine(Install("app"), "ciph8000.exe"), "/t", "/1234"), 44);
        }

        [Fact]
        public void Quantities_lose_group_separators_and_trailing_zero_decimals()
        {
            // U+00A0 counts as whitespace and is removed.
            Assert.Equal("1234.5", sql.FormatujIlosc("1\u00a0234.500"));
            Assert.Equal("5", sql.FormatujIlosc("5.000"));
            Assert.Equal("100", sql.FormatujIlosc("100"));
        }

        /// <summary>The names of the documents in the database of ciph8000 installed in app.</summary>
        static string Documents(string app)
        {
            using (var db = new SqliteConnection("Data Source=" + Path.Combine(app, "ciph8000.db")))
            {
                db.Open();
                var command = db.CreateCommand();
                // group_concat joins the names with commas and gives NULL when tmp has no rows.
                command.CommandText = "SELECT group_concat(DISTINCT nazwa) FROM tmp";
                return command.ExecuteScalar() as string;
            }
        }
    }
}
