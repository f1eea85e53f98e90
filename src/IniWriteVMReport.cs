/*
 * Stores one Compare-VM report as plain key lines in its own numbered section of the state file.
 * Each field goes through IniWriteValue, which rereads and rewrites the whole file under its lock,
 * so a report costs ten full rewrites.
 */
namespace ObtaTix
{
    public static class IniWriteVMReport
    {
        // scrive il report di una macchina nella sezione VM<i> del file di stato
        public static void WriteMethod(int i, string Name, string Id, string Generation, string Version, string Path, string ProcessorCount, string MemoryStartup, string OperationType, string[] Incompatibilities, string Error)
        {
            // With i equal to 0 the section is VM0, following the loop index of the calling
            // script.
            string sezione = "VM" + i;
            varglobal.ini.IniWriteValue(sezione, "Name", Name);
            varglobal.ini.IniWriteValue(sezione, "Id", Id);
            varglobal.ini.IniWriteValue(sezione, "Generation", Generation);
            varglobal.ini.IniWriteValue(sezione, "Version", Version);
            varglobal.ini.IniWriteValue(sezione, "Path", Path);
            varglobal.ini.IniWriteValue(sezione, "ProcessorCount", ProcessorCount);
            varglobal.ini.IniWriteValue(sezione, "MemoryStartup", MemoryStartup);
            varglobal.ini.IniWriteValue(sezione, "OperationType", OperationType);
            // A null array gives an empty value, and the messages a and b are stored as "a; b" on
            // one line.
            varglobal.ini.IniWriteValue(sezione, "Incompatibilities", string.Join("; ", Incompatibilities ?? new string[0]));
            varglobal.ini.IniWriteValue(sezione, "Error", Error);
        }
    }
}
