/*
 * Moves data between local files and two external executables run with a COM port and speed.
 * Export builds produkty.tmp, either by converting a tab-separated produkty.txt or, in GM.Optima
 * mode, from a table copied to the clipboard, and runs the export executable on it. Import deletes
 * old code files, runs the import executable to write kodyTMP, passes it to sql.ImportDocs and
 * then shows a form, or exports codes and offers to delete the document. RunExe judges each run by
 * the child's captured output. The static path fields carry state between these steps and across
 * calls in one process, and a non-null currDir moves them to a fixed ProgramData folder.
 */
using System.Linq;
using System;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.IO;
using System.Data;

namespace ciph8000
{   
    public class expImp
    {
        /// <summary>
        /// Import renames this to kody.ok in GM.Optima mode and to a full ProgramData path when
        /// currDir is set; being static, the change lasts for the rest of the process.
        /// </summary>
        public static string kody = "kody.txt";
        /// <summary>
        /// Fixed when the type is first used, from the current directory at that moment.
        /// </summary>
        public static string kodyTMP = Directory.GetCurrentDirectory() + "\\kody.tmp";
        /// <summary>
        /// Set by Import only when the current directory differs from the startup path; that copy
        /// of the codes file is then deleted too, ignoring failure.
        /// </summary>
        public static string kody2 = null; // bo jak bedzie statyczny to i tak zapisuje miedzy wywolaniami w tej samej sesji
        /// <summary>
        /// Taken from a fourth argument; when non-null it switches paths to ProgramData and becomes
        /// the child process's working directory.
        /// </summary>
        public static string currDir = null; // dla Ekomagazyn

        //-------------------------------
        // public                          
        //-------------------------------
        //c:\ciphLab\ciph8000_2.24\ciph8000.exe /E COM1 115200 %P% 

        //parametry programu:
        //        /E     - EXPORT W.P.R
        //        /I     - IMPORT W,Z
        //        COM    - port komunikacyjny (COM1, ..., COMn)
        //        Prędkość - prędkość łącza (115200, 57600, 38400, 19200,9600 jako domyślna)
        //
        public bool Export(string[] arg)
        {
            if (arg.Length == 4) currDir = arg[3];

            // Before export, a startup path containing DCOLL gets mgs_a.txt renamed to
            // produkty.txt there; any rename failure stops the export.
            if (!WFmag(false)) return false;

            // The relative name is tried against the current directory first, then beside the
            // executable; the message shows the second path.
            string exeFile = "LanteNix.exe";

            if (!File.Exists(exeFile))
            {
                exeFile = Application.StartupPath + "\\" + exeFile;
                if (!File.Exists(exeFile))
                {
                    MessageBox.Show("Brak sterownika: " + exeFile
                    + "\n\nZainstaluj program najnowszym instalatorem z:\n\nwww.obbedex.example");
                    return false;
                }
            }

            string dataFile = "produkty.txt";
            string destFile = Directory.GetCurrentDirectory() + "\\produkty.tmp";

            // In Ekomagazyn mode both the source and the converted list live under ProgramData, so
            // the working-directory defaults are replaced.
            // Full paths: under Mono these are relative, and only a full path has its backslashes mapped.
            if (currDir != null) // Win 7 - Program Files nie mozna pisac
            {
                dataFile = Path.GetFullPath("c:\\programData\\telnelix_soft\\miniMag\\ekp\\produkty.txt");
                destFile = Path.GetFullPath("c:\\programData\\telnelix_soft\\miniMag\\ekp\\produkty.tmp");
            }

            // GM.Optima mode ignores produkty.txt and writes produkty.tmp in the current directory
            // from the clipboard.
            if (Program.gm == Program.GM.Optima)
            {
                if (!Optima()) return false;
            }
            else
            {
                if (!File.Exists(dataFile))
                {
                    dataFile = Application.StartupPath + "\\" + dataFile;
                    if (!File.Exists(dataFile))
                    {
                        MessageBox.Show("Brak towarów: " + dataFile
                        + "\n\nZainstaluj program najnowszym instalatorem z:\n\nwww.obbedex.example\n\nlub popraw konfigurację programu magazynowego");
                        return false;
                    }
                }

                if (!Convert(dataFile, destFile)) return false;
            }

            // The port number is the second argument minus its first character, so "/3" gives
            // COM3; without it COM1 is used.
            string comName = "COM";
            
            if (arg.Length > 1)
            {
                comName += arg[1].Substring(1);
            }
            else
            {
                comName = "COM1";
            }
            
            string speed = "115200";
            
            Thread.Sleep(200); // na wszelki wypadek
            
            // The child gets port, speed, the flag 1 and the quoted product file; R is true only
            // when its output reports a completed transfer.
            bool R = RunExe(exeFile, comName + " " + speed + " 1 \"" + destFile + "\"");
            
            if (R && Program.gm == Program.GM.Optima)
            {
                Clipboard.Clear(); // po ekspocie
                // Under Mono the clearing reaches the X server only when events are processed.
                Application.DoEvents();
            }

            return R;
        }

        //----------------------------
        //    Export KONIEC
        //----------------------------
        
        //----------------------------
        //    Import
        //----------------------------
        //c:\ciphLab\ciph8000\ciph8000.exe /I COM1 115200 

        //parametry programu:
        //        /E     - EXPORT W.P.R
        //        /I     - IMPORT W,Z
        //        COM    - port komunikacyjny (COM1, …, COMn)
        //        Prędkość - prędkość łącza (115200, 57600, 38400, 19200,9600 jako domyślna)
        //
        public bool Import(string[] arg)
        {
            if (Program.gm == Program.GM.Optima) kody = "kody.ok";

            bool gooo = true;

            sql magDB = new sql();
            
            // With pending documents a dialog opens first; if it leaves wczytajZkol false, nothing
            // is read, yet WFmag(true) still runs and Import returns true.
            if (magDB.HowManyDocs() > 0)
            {
                Form1 form = new Form1(true);
                form.title = "Zaległe dokumenty";
                form.ShowDialog();
                if (!form.wczytajZkol) gooo = false;
            }

            
            if (gooo)
            {
                
                if (arg.Length == 4) currDir = arg[3];
                
                // Compared case-insensitively, so only a real directory difference sets kody2.
                if (Directory.GetCurrentDirectory().ToLower() != Application.StartupPath.ToLower())
                {
                    kody2 = Application.StartupPath + "\\" + kody;
                }

                if (currDir != null) // Win 7 - Program Files nie mozna pisac
                {
                    kody = Path.GetFullPath("c:\\programData\\telnelix_soft\\miniMag\\ekp\\kody.txt");
                    kodyTMP = Path.GetFullPath("c:\\programData\\telnelix_soft\\miniMag\\ekp\\kody.tmp");
                }

                // Old files go first so the File.Exists checks after the run only see a file this
                // run wrote; a failed delete stops the import.
                if (!DeleteFile(kodyTMP) || !DeleteFile(kody)) return false;
                
                if (kody2 != null) DeleteFile(kody2);

                string exeFile = "ZalnoBex.exe";

                if (!File.Exists(exeFile))
                {
                    exeFile = Application.StartupPath + "\\" + exeFile;
                    if (!File.Exists(exeFile))
                    {
                        MessageBox.Show("Brak sterownika: " + exeFile
                        + "\n\nZainstaluj program najnowszym instalatorem z:\n\nwww.obbedex.example");
                        return false;
                    }
                }

                string comName = "COM";

                if (arg.Length > 1)
                {
                    comName += arg[1].Substring(1);
                }
                else
                {
                    comName = "COM1";
                }

                string speed = "115200";

                // The result of RunExe is not used here; whether kodyTMP now exists decides
                // success instead. The arguments are port, speed, 0, 0, 1 and the quoted file.
                RunExe(exeFile, comName + " " + speed + " 0 0 1 \"" + kodyTMP + "\"");

                Thread.Sleep(200); // na wszelki wypadek

                bool isScanOnly;
                string docName;
                // In this branch a missing file only shows a message and ImportDocs still runs;
                // Import returns whatever RefreshDocs returns, so an empty tmp table gives false,
                // and WFmag(true) is not reached.
                if (currDir != null) //Ekomagazyn
                {
                    if (!File.Exists(kodyTMP))
                    {
                        MessageBox.Show("Zebex 9000 nie odpowiada, sprawdź nr portu COM");
                    }

                    if (!magDB.ImportDocs(kodyTMP, out isScanOnly, out docName)) return false;

                    return RefreshDocs();
                }
                else // miniMag
                {
                    if (!File.Exists(kodyTMP))
                    {
                        MessageBox.Show("Zebex 9000 nie odpowiada, sprawdź nr portu COM");
                        return false;
                    }

                    if (!magDB.ImportDocs(kodyTMP, out isScanOnly, out docName)) return false;

                    // A document that is not scan-only opens the editing form in its false mode.
                    if (!isScanOnly) // zapisz zeskanowane do bazy, jezeli nie ma WM przygotuj WM, jezeli jest wyslij do APP.EXE

                    {
                        Form1 form = new Form1(false);
                        form.ShowDialog();
                    }
                    else  // jezeli $ALL to eksport kodow do aplikacji API.EXE i usuwanie z pamieci

                    {
                        if (!magDB.ExportToKodyTxt(null))
                        {
                            MessageBox.Show("Bład zakładania pliku: " + kodyTMP);
                            return false;
                        }
                        else
                        {
                            // The fixed scan names ("Skanuj", "Skanuj+", or any containing "szybki
                            // skan" in any case) get a generic question, others name the document;
                            // a Yes removes that document's rows from tmp via DeleteDoc.
                            if (docName == "Skanuj" || docName == "Skanuj+" || docName.ToLower().Contains("szybki skan"))
                            {
                                if (MessageBox.Show("Czy usunąć zeskanowane kody?", "", MessageBoxButtons.YesNo) == DialogResult.Yes)
                                {
                                    DeleteDoc(docName);
                                }
                            }
                            else
                            {
                                if (MessageBox.Show("Czy usunąć dokument: " + docName + " ?", "", MessageBoxButtons.YesNo) == DialogResult.Yes)
                                {
                                    DeleteDoc(docName);
                                }
                            }
                        }
                    }
                }
            }
            //-----
            WFmag(true);
            // The WFmag(true) just above, which in DCOLL setups renames the codes file to
            // mgr_a.txt, has its result ignored; this path always reports success.
            return true;
        }
        //----------------------------
        //    Import KONIEC
        //----------------------------

        //------------------------------
        
        public bool RefreshDocs()
        {
            // Returns false when the database will not open; otherwise fills dokumenty with
            // distinct document names and pozycje with every row of tmp, and returns true only if
            // at least one document exists.
            DB db = new DB();
            if (!db.OpenDB()) return false;

            dokumenty = db.GetDTFromDB("SELECT DISTINCT nazwa FROM tmp");
            pozycje = db.GetDTFromDB("SELECT * FROM tmp");

            db.CloseConnectionDB();

            return dokumenty.Rows.Count > 0;
        }
        
        //--------------------
        // zamiana produkty.txt z formatu zewnetrznego na format API.EXE
        //--------------------
        private static bool Convert(string produkty, string tmp)
        {
            // Reads Windows-1250 and writes ASCII, trimming the code to 16 and the name to 32
            // characters, turning decimal commas into dots and appending a fixed 0 column.
            // "590123\tMąka\t10,5\t2,99" has four columns and becomes
            // "590123\tMaka\t10.5\t2.99\t0"; a five-column line takes columns 3 and 4 instead of 2
            // and 3. Any exception shows its message and returns false.
            try
            {
                int N = 0;
                using (StreamReader sr = new StreamReader(produkty, Encoding.GetEncoding("Windows-1250")))
                {
                    using (StreamWriter sw = new StreamWriter(tmp, false, Encoding.ASCII))
                    {
                        while (true)
                        {
                            var S = sr.ReadLine();

                            if (S == null)
                            {
                                break;
                            }

                            // N is the number of the line just read, blank ones included.
                            N++;

                            var st = S.Split('\t');

                            // Blank lines and lines without a tab are skipped.
                            if (st.Length < 2)
                            {
                                continue;
                            }
                                
                            // Three, six or more columns reject the whole file, naming the line
                            // number, and leave whatever was already written in tmp.
                            if (st.Length != 4 && st.Length != 5) // VAT nie podaje
                            {
                                MessageBox.Show("Plik: " + produkty + "\n\nnie jest w fomacie TELNELIX\n\nLinia: " + N);
                                return false;
                            }

                            string S2;

                            string nazwa = PolishLeter(st[1].Trim()); // usun polskie literki
                            string kod = st[0].Trim();

                            // Names are shortened after the letter replacement, so each Polish
                            // letter counts as one character.
                            if (nazwa.Length > 32) nazwa = nazwa.Substring(0, 32);
                            if (kod.Length > 16) kod = kod.Substring(0, 16);

                            if (st.Length == 5) // 5 kolumn
                            { 
                                S2 = kod + '\t' + nazwa + '\t' + st[3].Replace(',', '.').Trim() + '\t' + st[4].Replace(',', '.').Trim();
                            }
                            else
                            {
                                S2 = kod + '\t' + nazwa + '\t' + st[2].Replace(',', '.').Trim() + '\t' + st[3].Replace(',', '.').Trim();
                            }

                            S2 += "\t0";
                            sw.WriteLine(S2);
                        }

                        sw.Close();
                    }
                    sr.Close();
                }
            }
            catch (Exception E)
            {
                MessageBox.Show(E.Message);
                return false;
            }

            return true;
        }

        //-----
        // przenos produkty.txt 
        // przenoc kody.txt
        //-----
        // Paths start with .\ so that Mono maps their backslashes as well.
        private static bool WFmag(bool Import)
        {
            // Acts only when the startup path contains DCOLL in any case; otherwise it just waits
            // 200 ms and succeeds. On import, a stale mgr_a.txt is deleted and DCOLL\kody.txt, or
            // else kody.txt in the current directory, is renamed to it, failing if neither exists.
            // On export, produkty.txt is replaced by mgs_a.txt, which must exist.
            if (Application.StartupPath.ToUpper().Contains("DCOLL"))
            {
                if (Import)
                {
                    if (File.Exists(".\\DCOLL\\mgr_a.txt")) if(!DeleteFile(".\\DCOLL\\mgr_a.txt")) return false;
                    if (File.Exists(".\\DCOLL\\kody.txt"))
                    {
                        if (!MoveFile(".\\DCOLL\\kody.txt", ".\\DCOLL\\mgr_a.txt")) return false;
                    }
                    else
                    {
                        if (!MoveFile("kody.txt", ".\\DCOLL\\mgr_a.txt")) return false;
                    }
                }
                else
                {
                    if (File.Exists(".\\DCOLL\\produkty.txt")) if(!DeleteFile(".\\DCOLL\\produkty.txt")) return false;
                    if (!File.Exists(".\\DCOLL\\mgs_a.txt"))
                    {
                        MessageBox.Show("Brak pliku: DCOLL\\MGS_A.TXT z towarami !");
                        return false;
                    }
                    if (!MoveFile(".\\DCOLL\\mgs_a.txt", ".\\DCOLL\\produkty.txt")) return false;
                }
            }
            
            Thread.Sleep(200);

            return true;
        }

        //------------------ API konwersje -----------------

        private static string PolishLeter(string s)
        {
            // Replaces each of the nine lower-case and nine upper-case Polish letters with its
            // plain base letter in place, so the length never changes: "Żółć" becomes "Zolc".
            // Other characters pass through unchanged.
            StringBuilder s2 = new StringBuilder(s);

            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] == 0x0105) s2[i] = 'a';
                if (s[i] == 0x0107) s2[i] = 'c';
                if (s[i] == 0x0119) s2[i] = 'e';
                if (s[i] == 0x0142) s2[i] = 'l';
                if (s[i] == 0x0144) s2[i] = 'n';
                if (s[i] == 0x00f3) s2[i] = 'o';
                if (s[i] == 0x015b) s2[i] = 's';
                if (s[i] == 0x017c) s2[i] = 'z';
                if (s[i] == 0x017a) s2[i] = 'z';
                if (s[i] == 0x0104) s2[i] = 'A';
                if (s[i] == 0x0106) s2[i] = 'C';
                if (s[i] == 0x0118) s2[i] = 'E';
                if (s[i] == 0x0141) s2[i] = 'L';
                if (s[i] == 0x0143) s2[i] = 'N';
                if (s[i] == 0x00D3) s2[i] = 'O';
                if (s[i] == 0x015A) s2[i] = 'S';
                if (s[i] == 0x017B) s2[i] = 'Z';
                if (s[i] == 0x0179) s2[i] = 'Z';
            }

            return s2.ToString();
        }

        //------------- RUN EXE =----------

        private bool RunExe(string exeName, string param)
        {
            string S;
            // Standard output is redirected and read line by line; no window is shown, and
            // standard input is redirected but never written.
            ProcessStartInfo startInfo = new ProcessStartInfo();
            Process process;
            StringBuilder outputBuilder = new StringBuilder();
            startInfo.CreateNoWindow = true; //don’t show window
            startInfo.RedirectStandardOutput = true; //prepare for redirection
            startInfo.RedirectStandardInput = true;
            startInfo.UseShellExecute = false;
            startInfo.Arguments = param;
            
            startInfo.FileName = exeName;

            //We set the output capture function

            process = new Process();
            process.StartInfo = startInfo;
            if (currDir != null)
            {
                process.StartInfo.WorkingDirectory = currDir;
            }
                       
            process.EnableRaisingEvents = true;
            // Each line is stored with CRLF; the null Data sent at end of stream adds one more
            // empty line.
            process.OutputDataReceived += (sender, e) => { outputBuilder.Append(e.Data + "\r\n"); };

            process.Start();
            process.BeginOutputReadLine();
            // The parameterless WaitForExit also waits for the asynchronous output reader to
            // finish, so outputBuilder is complete when read below.
            process.WaitForExit();
            
            S = outputBuilder.ToString();
            process.Close();

            try
            {
                // The full output overwrites err.txt in the process's current directory; if that
                // file cannot be written, the run counts as failed even when the transfer itself
                // succeeded.
                using (StreamWriter sw = new StreamWriter("err.txt", false, Encoding.ASCII))
                {
                    sw.WriteLine(S);
                    sw.Close();
                }
            }
            catch
            {
                MessageBox.Show("Błąd kopiowania pliku do: err.txt" +
                    "\n\nSprawdź czy uruchamiasz program z prawami Admina" +
                    "\n\nlub zainstaluj program ponownie");
                return false;
            }

            // Success needs either completion phrase anywhere in the lower-cased output; otherwise
            // the whole output is shown.
            if (!S.ToLower().Contains("send lookup table completed") && !S.ToLower().Contains("receive data completed"))
            {
                MessageBox.Show("Błąd połaczenia z Zebex-9000:\n" + S);
                return false;
            }
            
            return true;
        }

        //----
        // LIB
        //----

        //------
        // Truncate
        //------
        public static bool TruncateFile(string Path)
        {
            // A missing file counts as success; an existing one is cut to zero length, not
            // deleted.
            if (!File.Exists(Path)) return true;
            
            try
            {
                FileStream Sf = new FileStream(Path, FileMode.Open);
                Sf.SetLength(0);
                Sf.Close();
            }
            catch
            {
                MessageBox.Show("Błąd kasownia(truncate) pliku: " + Path +
                    "\n\nSprawdź czy uruchamiasz program z prawami Admina" +
                    "\n\nlub zainstaluj program ponownie");
                return false;
            }

            return true;
        }

        //---- DeleteFile
        public static bool DeleteFile(string Path)
        {
            // A missing file counts as success, so callers can chain it before writing; a failure
            // shows a message and returns false.
            if (!File.Exists(Path)) return true;

            try
            {
                File.Delete(Path);
            }
            catch
            {
                MessageBox.Show("Błąd kasownia pliku: " + Path +
                    "\n\nSprawdź czy uruchamiasz program z prawami Admina" +
                    "\n\nlub zainstaluj program ponownie");

                return false;
            }

            return true;
        }

        //----- MoveFile

        public static bool MoveFile(string Path1, string Path2)
        {
            try
            {
                // The target is deleted first because File.Move fails when the destination exists;
                // a failed delete has already shown its own message.
                if (!DeleteFile(Path2)) return false;
                File.Move(Path1, Path2);
            }
            catch
            {
                MessageBox.Show("Błąd zmiany nazwy pliku na: " + Path2 +
                    "\n\nSprawdź czy uruchamiasz program z prawami Admina" +
                    "\n\nlub zainstaluj program ponownie");

                return false;
            }
            return true;
        }

        //---- CopyFile

        public static bool CopyFile(string Path1, string Path2)
        {
            try
            {
                // Same delete-then-act order as MoveFile, and a missing source lands in the catch.
                if (!DeleteFile(Path2)) return false;
                File.Copy(Path1, Path2, true);
            }
            catch
            {
                MessageBox.Show("Błąd kopiowania pliku do: " + Path2 +
                    "\n\nSprawdź czy uruchamiasz program z prawami Admina" +
                    "\n\nlub zainstaluj program ponownie");
                return false;
            }
            
            return true;
        }
        
        public void DeleteDoc(string nazwa)
        {
            DB db = new DB();
            db.OpenDB();
            // Single quotes are doubled so the name forms one SQL string literal, and a null name
            // becomes an empty one.
            db.SQLCmd("DELETE FROM tmp WHERE nazwa = '" + (nazwa ?? "").Replace("'", "''") + "'");
            db.CloseConnectionDB();
        }

        //----------------------------------
        //-- IMPORT
        //---------------------------------
        public DataTable dokumenty;
        /// <summary>
        /// Both tables are filled by RefreshDocs: one row per distinct document name, and every row
        /// of tmp.
        /// </summary>
        public DataTable pozycje;
        //--------
        // Z Clipboard  to: produkty.txt
        //--------
        private bool Optima()
        {
            // Quotes and line breaks are removed and Polish letters replaced before splitting on
            // tabs, so the table becomes one flat cell list read as rows of 18 cells; 18 or fewer
            // cells mean no data row.
            string S = Clipboard.GetText();
            S = S.Replace("\"", "");
            S = PolishLeter(S);
            S = S.Replace("\n", "");
            S = S.Replace("\r", "");
            var collumns = S.Split('\t');

            if (!(collumns.Length > 18))
            {
                MessageBox.Show("Wyeksportuj w Optimie produkty do schowka");
                return false;
            }
            
            int cNazwa = -1;
            int cEan = -1;
            int cCena = -1;
            int cIlosc = -1;

            try
            {
                // Each lookup takes the index of the first header cell matching the lower-cased,
                // trimmed text; with no match First throws, the catch swallows it and the index
                // stays -1. Because of the letter replacement, "ilość dostępna" matches "ilosc
                // dostepna".
                cNazwa = (from c in collumns.Select((nazwa, ind) => new { nazwa, ind })
                      where c.nazwa.Trim().ToLower() == "nazwa"
                      select c).First().ind;
            }
            catch { }

            try
            {
                cEan = (from c in collumns.Select((nazwa, ind) => new { nazwa, ind })
                      where c.nazwa.Trim().ToLower() == "ean"
                      select c).First().ind;
            }
            catch { }

            try
            {
                cIlosc = (from c in collumns.Select((nazwa, ind) => new { nazwa, ind })
                      where c.nazwa.Trim().ToLower() == "ilosc dostepna"
                      select c).First().ind;
            }
            catch { }

            try
            {
                cCena = (from c in collumns.Select((nazwa, ind) => new { nazwa, ind })
                      where c.nazwa.Trim().ToLower() == "cena"
                      select c).First().ind;
            }
            catch { }

            // Name and EAN are required; a missing quantity or price column is written as 0.
            if (cNazwa == -1 || cEan == -1)
            {
                MessageBox.Show("Brak kodu ean lub nazwy produktu, zmień w Optimie widok produktów");
                return false;
            }

            // Always written in the current directory, in Windows-1250, whatever currDir is.
            using (StreamWriter SW = new StreamWriter("produkty.tmp", false, Encoding.GetEncoding(1250)))
            {
                try
                {
                    // i is the first cell of a row; the rows start at cell 18, and the last row
                    // starts at Length-18. For example, with 72 cells it reads the rows at 18, 36 and 54.
                    for (int i = 18; i <= collumns.Length - 18; i += 18)
                    {
                        // Rows with a blank EAN are dropped.
                        if (collumns[i + cEan].Trim() == "") continue;// bez EANu

                        if (cIlosc != -1) // ilosc
                        {
                            // Dots become commas before parsing with the current culture, then the
                            // value is formatted with three decimals: under a comma-decimal
                            // culture "12.5" becomes "12,500", and below "12.500" before
                            // FormatujIlosc.
                            var num = System.Convert.ToDecimal(collumns[i + cIlosc].Replace('.', ','));
                            collumns[i + cIlosc] = num.ToString("N3");
                        }

                        string S3 = (cIlosc == -1 ? "0" : collumns[i + cIlosc].Replace(',', '.'));
                        
                        S3 = sql.FormatujIlosc(S3);

                        string S2 = (cCena == -1 ? "0" : collumns[i + cCena].Replace(',', '.'));
                        
                        string S4 = collumns[i + cNazwa];
                        
                        if (S4.Length > 32) S4 = S4.Substring(0, 32);

                        // Each line is EAN, name cut to 32 characters, quantity, price and a fixed
                        // 0, tab-separated, the same layout Convert writes.
                        SW.WriteLine(collumns[i + cEan] + "\t" + S4 + "\t" + S3 + "\t" + S2 + "\t0");
                    }
                }
                catch
                {
                    // A bad number or an index past the end of the list aborts the whole export;
                    // rows already written stay in produkty.tmp.
                    MessageBox.Show("Błąd struktury danych w schowku w Optimie");
                    SW.Close();
                    Thread.Sleep(100);
                    return false;
                }
                SW.Close();

                Thread.Sleep(50);
            }

            return true;
        }
    }
}
