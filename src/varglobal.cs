namespace ObtaTix
{
    // variabili globali condivise tra il programma e gli script PowerShell ([ObtaTix.varglobal]::nome)
    public static class varglobal
    {
        public static IniFile ini;
        public static string status, importstatus, VmachPath, statesess, sessavail, Risultato, ErrorID, Error;
        public static int multibar;
        public static bool statusflag, Sflag, Pflag, check, abortcalled, SflagText, IfErr, WrongSessParam, flagfail;
    }
}
