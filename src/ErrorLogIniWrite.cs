/*
 * Writes errors caught by a PowerShell script's catch block into the ERROR section of the state
 * file, and copies each message to the log. The arrays run in parallel: index i of every array
 * describes the same error and is written under keys ending in i.
 */
namespace ObtaTix
{
    public static class ErrorLogIniWrite
    {
        // scrive nella sezione ERROR del file di stato gli errori raccolti dal catch degli script
        public static void WriteError(int ErrN, string[] cat, string[] act, string[] Reas, string[] TargetN, string[] TargetT, string[] invkInfo, string[] ExceptMess)
        {
            varglobal.IfErr = true;
            varglobal.ini.IniWriteValue("ERROR", "ErrN", ErrN.ToString());
            // Each array must hold at least ErrN elements. ErrN 2 writes Category0 and Category1,
            // while ErrN 0 writes only the count, so readers should take ErrN as the number of
            // entries.
            for (int i = 0; i < ErrN; i++)
            {
                varglobal.ini.IniWriteValue("ERROR", "Category" + i, cat[i]);
                varglobal.ini.IniWriteValue("ERROR", "Activity" + i, act[i]);
                varglobal.ini.IniWriteValue("ERROR", "Reason" + i, Reas[i]);
                varglobal.ini.IniWriteValue("ERROR", "TargetName" + i, TargetN[i]);
                varglobal.ini.IniWriteValue("ERROR", "TargetType" + i, TargetT[i]);
                varglobal.ini.IniWriteValue("ERROR", "Position" + i, invkInfo[i]);
                varglobal.ini.IniWriteValue("ERROR", "Message" + i, ExceptMess[i]);
                Utility.log("ERRORE " + i + ": " + ExceptMess[i]);
            }
        }
    }
}
