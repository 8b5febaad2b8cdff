/*
 * Opens a SQLite file in the program's startup folder and runs SQL on it, with values passed as
 * numbered parameters. Callers call OpenDB, then any number of GetDTFromDB or SQLCmd calls, then
 * CloseConnectionDB, because all of them share the one connection held in conn. Errors are written
 * with Program.WriteLog and come back as false or as a DataTable with no rows, never as
 * exceptions.
 */
using System;
using System.Data;
using System.IO;
using System.Windows.Forms;
using Microsoft.Data.Sqlite;

namespace ciph8000
{
    /// <summary>
    /// The local database: a SQLite file beside zebex.log, table tmp with one row a position of a
    /// document read from the collector. Values go to the SQL as parameters @p0, @p1, ...
    /// </summary>
    public class DB
    {
        /// <summary>
        /// Fixed once per process from Application.StartupPath, so each folder the program runs
        /// from has a database of its own.
        /// </summary>
        static string file = Path.Combine(Application.StartupPath, "ciph8000.db");

        /// <summary>
        /// Replaced with a new connection on every OpenDB call.
        /// </summary>
        SqliteConnection conn;

        // tworzy baze i tabele, jezeli ich nie ma
        public void Convert()
        {
            if (!OpenDB()) return;
            // IF NOT EXISTS makes repeated calls harmless. Every column is TEXT, so a quantity
            // such as "1 234.500" is stored exactly as it was read.
            SQLCmd("CREATE TABLE IF NOT EXISTS tmp (nazwa TEXT, kod TEXT, ilosc TEXT)");
            CloseConnectionDB();
        }

        public bool OpenDB()
        {
            try
            {
                conn = new SqliteConnection("Data Source=" + file);
                conn.Open();
            }
            catch (Exception E)
            {
                Program.WriteLog(E.Message, file);
                return false;
            }
            return true;
        }

        public DataTable GetDTFromDB(string cmd, params object[] values)
        {
            DataTable dt = new DataTable();
            try
            {
                using (SqliteCommand command = Command(cmd, values))
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    dt.Load(reader);
                }
            }
            catch (Exception E)
            {
                // On an error the table is returned as it stands, so the caller sees an empty
                // result.
                Program.WriteLog(E.Message, cmd);
            }
            return dt;
        }

        public bool SQLCmd(string cmd, params object[] values)
        {
            try
            {
                using (SqliteCommand command = Command(cmd, values))
                {
                    command.ExecuteNonQuery();
                }
            }
            catch (Exception E)
            {
                Program.WriteLog(E.Message, cmd);
                return false;
            }
            return true;
        }

        public void CloseConnectionDB()
        {
            conn.Close();
        }

        private SqliteCommand Command(string cmd, object[] values)
        {
            SqliteCommand command = conn.CreateCommand();
            command.CommandText = cmd;
            // Parameters are numbered by position: values ("a", "b") bind @p0 = "a" and @p1 = "b".
            for (int i = 0; i < values.Length; i++)
            {
                command.Parameters.AddWithValue("@p" + i, values[i]);
            }
            return command;
        }
    }
}
