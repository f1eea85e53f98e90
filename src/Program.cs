using System;
using System.IO;

namespace ObtaTix
{
    public static class Program
    {
        // argomenti: il file di stato, poi quelli di Import.ImportVM nel suo ordine
        public static int Main(string[] args)
        {
            if (args.Length != 11)
            {
                Console.WriteLine("Uso: ObtaTix <file di stato> <cartella export> <utente> <password> <server> <dominio> <NewID yes|no> <cartella VHD> <utente share> <password share> <cartella temporanea>");
                return 1;
            }
            varglobal.ini = new IniFile(Path.GetFullPath(args[0]));
            Import.ImportVM(args[1], args[2], args[3], args[4], args[5], args[6], args[7], args[8], args[9], args[10]);

            // esito finale nella sezione STATUS (Import scrive solo "C" e "P")
            varglobal.ini.IniWriteValue("STATUS", "Status", varglobal.status);
            varglobal.ini.IniWriteValue("STATUS", "Risultato", varglobal.Risultato);
            varglobal.ini.IniWriteValue("STATUS", "ErrorID", varglobal.ErrorID);
            varglobal.ini.IniWriteValue("STATUS", "Error", varglobal.Error);
            return varglobal.Risultato == "O" ? 0 : 1;
        }
    }
}
