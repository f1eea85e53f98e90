using System;
using System.IO;

namespace ObtaTix
{
    public static class Utility
    {
        private static readonly object blocco = new object();

        // aggiunge una riga al log accanto al file di stato (stesso percorso, estensione .log)
        public static void log(string testo)
        {
            lock (blocco)
                File.AppendAllText(Path.ChangeExtension(varglobal.ini.path, ".log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + testo + Environment.NewLine);
        }
    }
}
