using System;
using System.Collections.Generic;
using System.IO;

namespace ObtaTix
{
    // file di stato in formato ini, letto e riscritto in codice gestito
    public class IniFile
    {
        // il programma e la pipeline PowerShell scrivono il file da thread diversi
        private static readonly object blocco = new object();

        public string path;

        public IniFile(string INIPath)
        {
            path = INIPath;
        }

        // scrive Key=Value nella sezione: sostituisce il valore se la chiave c'e', altrimenti aggiunge sezione e chiave
        public void IniWriteValue(string Section, string Key, string Value)
        {
            string riga = Key + "=" + (Value ?? "").Replace("\r\n", " ").Replace('\r', ' ').Replace('\n', ' ');
            lock (blocco)
            {
                List<string> righe = File.Exists(path) ? new List<string>(File.ReadAllLines(path)) : new List<string>();
                int inizio = righe.FindIndex(r => r.Trim().Equals("[" + Section + "]", StringComparison.OrdinalIgnoreCase));
                if (inizio < 0)
                {
                    righe.Add("[" + Section + "]");
                    righe.Add(riga);
                }
                else
                {
                    int fine = inizio + 1;
                    while (fine < righe.Count && !righe[fine].TrimStart().StartsWith("["))
                        fine++;
                    int chiave = righe.FindIndex(inizio + 1, fine - inizio - 1, r => r.Split('=')[0].Trim().Equals(Key, StringComparison.OrdinalIgnoreCase));
                    if (chiave >= 0)
                        righe[chiave] = riga;
                    else
                        righe.Insert(fine, riga);
                }
                File.WriteAllLines(path, righe);
            }
        }
    }
}
