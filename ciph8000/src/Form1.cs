/*
 * Lists the document names from expImp.dokumenty on the left and, on the right, the positions of
 * the selected document filtered out of expImp.pozycje. The send button writes that document's
 * codes to the expImp.kody file through sql.ExportToKodyTxt, offers to delete it and closes the
 * form. When the form is built with zalegle set to true, a second button sets wczytajZkol and
 * closes, so the code that showed the form can start a new reading.
 */
using System;
using System.Data;
using System.Drawing;
using System.Windows.Forms;

namespace ciph8000
{
    /// <summary>
    /// The documents read from the collector: the chosen one is sent to the warehouse program
    /// (kody.txt). Made with true, for documents left from before, it also offers a new reading.
    /// </summary>
    public class Form1 : Form
    {
        /// <summary>
        /// Becomes true only when the reading button is clicked, and is read after the form closes.
        /// </summary>
        public bool wczytajZkol = false;

        public string title
        {
            get { return Text; }
            set { Text = value; }
        }

        expImp expImp = new expImp();
        ListBox dokumenty = new ListBox();
        DataGridView pozycje = new DataGridView();

        public Form1(bool zalegle)
        {
            Text = "Dokumenty z kolektora";
            ClientSize = new Size(640, 400);
            StartPosition = FormStartPosition.CenterScreen;

            dokumenty.Dock = DockStyle.Left;
            dokumenty.Width = 200;
            // Also fires when SelectedIndex is set in the constructor, so the first document's
            // positions show straight away.
            dokumenty.SelectedIndexChanged += (s, e) => PokazPozycje();

            pozycje.Dock = DockStyle.Fill;
            pozycje.ReadOnly = true;
            pozycje.AllowUserToAddRows = false;
            pozycje.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;

            FlowLayoutPanel przyciski = new FlowLayoutPanel();
            przyciski.Dock = DockStyle.Bottom;
            przyciski.Height = 36;

            Button wyslij = new Button();
            wyslij.Text = "Wyślij do programu magazynowego";
            wyslij.AutoSize = true;
            wyslij.Click += (s, e) => Wyslij();
            przyciski.Controls.Add(wyslij);

            if (zalegle)
            {
                Button wczytaj = new Button();
                wczytaj.Text = "Wczytaj z kolektora";
                wczytaj.AutoSize = true;
                wczytaj.Click += (s, e) => { wczytajZkol = true; Close(); };
                przyciski.Controls.Add(wczytaj);
            }

            // The Fill grid is added first, so the bottom panel and the left list take their space
            // and the grid fills what is left.
            Controls.Add(pozycje);
            Controls.Add(dokumenty);
            Controls.Add(przyciski);

            // The list is filled only when RefreshDocs succeeds, and the first document is then
            // selected.
            if (expImp.RefreshDocs())
            {
                foreach (DataRow row in expImp.dokumenty.Rows) dokumenty.Items.Add(row["nazwa"].ToString());
                dokumenty.SelectedIndex = 0;
            }
        }

        private void PokazPozycje()
        {
            DataView widok = new DataView(expImp.pozycje);
            // Apostrophes are doubled inside the quoted literal, so a name such as A'B gives the
            // filter nazwa = 'A''B'.
            widok.RowFilter = "nazwa = '" + dokumenty.SelectedItem.ToString().Replace("'", "''") + "'";
            pozycje.DataSource = widok;
        }

        private void Wyslij()
        {
            if (dokumenty.SelectedItem == null) return;
            string nazwa = dokumenty.SelectedItem.ToString();

            // A failure shows the path of the file that could not be written.
            if (!new sql().ExportToKodyTxt(nazwa))
            {
                MessageBox.Show("Bład zakładania pliku: " + expImp.kody);
                return;
            }

            // The document is deleted only on Yes. After a successful export the form closes
            // whichever answer is given.
            if (MessageBox.Show("Czy usunąć dokument: " + nazwa + " ?", "", MessageBoxButtons.YesNo) == DialogResult.Yes)
            {
                expImp.DeleteDoc(nazwa);
            }
            Close();
        }
    }
}
