/*
 * Keeps the documents read from the collector in table tmp. ImportDocs parses a tab-separated file
 * from the driver into rows, HowManyDocs counts the distinct document names, and ExportToKodyTxt
 * writes code and quantity lines for one document or for all of them. Each method opens its own DB
 * and closes it before it returns.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace ciph8000
{
    /// <summary>
    /// The documents read from the collector, kept in the local database (table tmp).
    /// </summary>
    public class sql
    {
        public int HowManyDocs()
        {
            DB db = new DB();
            if (!db.OpenDB()) return 0;
            DataTable dt = db.GetDTFromDB("SELECT COUNT(DISTINCT nazwa) FROM tmp");
            db.CloseConnectionDB();
            // COUNT gives a single row. The result is 0 when the database cannot be opened or the
            // query fails.
            return dt.Rows.Count > 0 ? System.Convert.ToInt32(dt.Rows[0][0]) : 0;
        }

        //--------------------
        // plik z ZalnoBex do bazy: nazwa<TAB>kod<TAB>ilosc, pierwsza linia $ALL - tylko skanowanie
        //--------------------
        public bool ImportDocs(string file, out bool isScanOnly, out string docName)
        {
            isScanOnly = false;
            docName = "";
            List<string[]> pozycje = new List<string[]>();

            try
            {
                string[] lines = File.ReadAllLines(file, Encoding.Default);
                // N counts from 1 so that the error message gives a line number the user can find;
                // blank lines are counted too.
                for (int N = 1; N <= lines.Length; N++)
                {
                    string S = lines[N - 1].Trim();

                    // $ALL counts only on the first line; it marks the file as scan-only and is
                    // not stored.
                    if (N == 1 && S == "$ALL")
                    {
                        isScanOnly = true;
                        continue;
                    }

                    if (S == "") continue;

                    var st = S.Split('\t');

                    // Any line without exactly three fields aborts the import. Nothing has been
                    // inserted by then, because the inserts only start after every line has been
                    // parsed.
                    if (st.Length != 3)
                    {
                        MessageBox.Show("Plik: " + file + "\n\nnie jest w fomacie TELNELIX\n\nLinia: " + N);
                        return false;
                    }

                    pozycje.Add(st);
                }
            }
            catch (Exception E)
            {
                MessageBox.Show(E.Message);
                return false;
            }

            // The document name comes from the first position, and stays empty when the file holds
            // no positions.
            if (pozycje.Count > 0) docName = pozycje[0][0].Trim();

            DB db = new DB();
            if (!db.OpenDB()) return false;
            // All inserts go into one transaction. The method returns the result of COMMIT, which
            // is true for an empty file as well.
            db.SQLCmd("BEGIN");
            foreach (var st in pozycje)
            {
                db.SQLCmd("INSERT INTO tmp (nazwa, kod, ilosc) VALUES (@p0, @p1, @p2)", st[0].Trim(), st[1].Trim(), st[2].Trim());
            }
            bool R = db.SQLCmd("COMMIT");
            db.CloseConnectionDB();

            return R;
        }

        //--------------------
        // kody.txt dla programu magazynowego: kod<TAB>ilosc, dokument nazwa albo wszystko (null)
        //--------------------
        public bool ExportToKodyTxt(string nazwa)
        {
            DB db = new DB();
            if (!db.OpenDB()) return false;
            // null selects every document. ORDER BY rowid keeps the order in which the lines were
            // imported.
            DataTable dt = nazwa == null
                ? db.GetDTFromDB("SELECT kod, ilosc FROM tmp ORDER BY rowid")
                : db.GetDTFromDB("SELECT kod, ilosc FROM tmp WHERE nazwa = @p0 ORDER BY rowid", nazwa);
            db.CloseConnectionDB();

            try
            {
                // The file is overwritten, not appended to, and written in code page 1250.
                using (StreamWriter sw = new StreamWriter(expImp.kody, false, Encoding.GetEncoding(1250)))
                {
                    foreach (DataRow row in dt.Rows)
                    {
                        // A row ("222", "1 234.500") is written as 222<TAB>1234.5.
                        sw.WriteLine(row["kod"] + "\t" + FormatujIlosc(row["ilosc"].ToString()));
                    }
                }
            }
            catch (Exception E)
            {
                Program.WriteLog(E.Message, expImp.kody);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Without group separators and trailing zero decimals: "1 234.500" gives "1234.5", "5.000" gives "5".
        /// </summary>
        public static string FormatujIlosc(string ilosc)
        {
            // Removes every whitespace character, the non-breaking space included.
            string S = new string(ilosc.Where(c => !char.IsWhiteSpace(c)).ToArray());
            // Zeros are trimmed only after a dot, so "100" stays as it is, while "5.000" becomes
            // "5." and then "5".
            if (S.Contains(".")) S = S.TrimEnd('0').TrimEnd('.');
            return S;
        }
    }
}
