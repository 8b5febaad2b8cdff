// Example: plays Ekomagazyn's part, a program that calls ciph8000's expImp directly with its
// folder as the fourth argument: export, import, the documents read, and one of them removed.
using System;
using System.Data;
using System.IO;
using ciph8000;

namespace EkomagazynExample
{
    class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            string[] arg = { "/e", "/3", "115200", Directory.GetCurrentDirectory() };
            new DB().Convert();
            expImp expImp = new expImp();

            if (!expImp.Export(arg)) return 1;

            arg[0] = "/i";
            if (!expImp.Import(arg)) return 2;

            foreach (DataRow dokument in expImp.dokumenty.Rows) Console.WriteLine("Dokument: " + dokument["nazwa"]);
            foreach (DataRow pozycja in expImp.pozycje.Rows) Console.WriteLine("Pozycja: " + pozycja["nazwa"] + "\t" + pozycja["kod"] + "\t" + pozycja["ilosc"]);

            string nazwa = expImp.dokumenty.Rows[0]["nazwa"].ToString();
            expImp.DeleteDoc(nazwa);
            Console.WriteLine("Usunięty: " + nazwa);
            return 0;
        }
    }
}
