/*
 * Runs Compare-VM on a remote Hyper-V server against each VM configuration file in an export
 * folder, then writes every report to the state file. The C# side builds a single PowerShell
 * script whose options match the import's and runs it in a new local runspace, with the credential
 * injected as $credenziali. The script calls back into IniWriteVMReport.WriteMethod for each file.
 * On a failure it calls ErrorLogIniWrite.WriteError with every distinct entry of $Error. Nothing
 * is returned: results reach the caller only through the state file and the log.
 */
using System;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Net;

namespace ObtaTix
{
    public static class TestBackup
    {
        // verifica con Compare-VM, senza modificare il server, che l'export in sPercorsoDest sia importabile
        public static void TestBKP(string sPercorsoDest, string user, string pass, string server, string nomedominio, string VHD_DEST, string tempfolder, string NewID, bool Register, string NetUser, string NetPass, bool necreds)
        {
            Utility.log("Test del backup: confronto dell'export " + sPercorsoDest + " con il server " + server);

            // opzioni di Compare-VM come quelle dell'import
            string opzioni = (Register ? "" : " -Copy -VirtualMachinePath " + Import.PsQuote(tempfolder))
                + (NewID == "yes" ? " -GenerateNewId" : "")
                + (VHD_DEST != "" ? " -VhdDestinationPath " + Import.PsQuote(VHD_DEST) : "");

            // monto e smonto il path di rete nella sessione, come l'import
            string Mount_Net_PATH = "";
            string Destroy_Net_PATH = "";
            // The share is mounted only when both user and password are non-empty. Otherwise both
            // snippets stay empty and no NET USE runs.
            if (NetUser != "" && NetPass != "")
            {
                // The mount runs inside the remote session before the files are listed, and the
                // delete snippet is placed after the comparison loop, before the session is
                // removed.
                Mount_Net_PATH = "Invoke-Command -Session $St -Script {NET USE " + Import.PsQuote(sPercorsoDest) + " " + Import.PsQuote(NetPass) + " " + Import.PsQuote("/User:" + NetUser) + " }" + Environment.NewLine;
                Destroy_Net_PATH = "Invoke-Command -Session $St -Script {NET USE " + Import.PsQuote(sPercorsoDest) + " /delete }" + Environment.NewLine;
            }

            // i campi del report tornano come stringhe; le incompatibilita' seguono gli otto campi della VM
            string script = "try {$St = New-PSSession -ComputerName " + Import.PsQuote(server) + " -Credential $credenziali -ErrorAction Stop" + Environment.NewLine
                + Mount_Net_PATH
                + "$file = @(Invoke-Command -Session $St -ScriptBlock {(Get-ChildItem " + Import.PsQuote(sPercorsoDest + "\\Virtual Machines\\*.*") + " -Include *.xml,*.vmcx).FullName})" + Environment.NewLine
                + "for ($i = 0; $i -lt $file.Count; $i++) {" + Environment.NewLine
                + "$r = @(Invoke-Command -Session $St -ArgumentList $file[$i] -ScriptBlock {$rep = Compare-VM -Path $args[0]" + opzioni + " -ErrorAction Stop; $vm = $rep.VM; \"$($vm.Name)\", \"$($vm.Id)\", \"$($vm.Generation)\", \"$($vm.Version)\", \"$($vm.Path)\", \"$($vm.ProcessorCount)\", \"$($vm.MemoryStartup)\", \"$($rep.OperationType)\"; $rep.Incompatibilities | % {\"$($_.Message)\"}})" + Environment.NewLine
                + "[ObtaTix.IniWriteVMReport]::WriteMethod($i, $r[0], $r[1], $r[2], $r[3], $r[4], $r[5], $r[6], $r[7], [string[]]($r | select -Skip 8), \"\")}" + Environment.NewLine
                + Destroy_Net_PATH
                + "Remove-PSSession $St}" + Environment.NewLine
                // un elemento per errore in ogni array, anche dove il campo e' vuoto
                + "catch {$Err = @($Error | select -unique)" + Environment.NewLine
                + "[ObtaTix.ErrorLogIniWrite]::WriteError($Err.Count, "
                + string.Join(", ", new[] { "CategoryInfo.Category", "CategoryInfo.Activity", "CategoryInfo.Reason", "CategoryInfo.TargetName", "CategoryInfo.TargetType", "InvocationInfo.PositionMessage", "Exception.Message" }.Select(campo => "[string[]]($Err | % {\"$($_." + campo + ")\"})"))
                + ")}";

            // Each call opens its own runspace with the default session state and disposes it at
            // the end, so $credenziali and $Error start fresh every time.
            using (Runspace runspace = RunspaceFactory.CreateRunspace(InitialSessionState.CreateDefault()))
            {
                runspace.Open();
                using (PowerShell ps = PowerShell.Create())
                {
                    ps.Runspace = runspace;
                    ps.AddCommand("Set-Variable").AddParameter("Name", "credenziali").AddParameter("Value", new PSCredential(nomedominio + "\\" + user, new NetworkCredential("", pass).SecurePassword));
                    if (necreds)
                        ps.AddCommand("Set-Variable").AddParameter("Name", "NAScredenziali").AddParameter("Value", new PSCredential(NetUser, new NetworkCredential("", NetPass).SecurePassword));
                    ps.AddScript(script);
                    // Neither the output nor the Error stream of Invoke is read here. Reports and
                    // errors reach the state file only through the static methods that the script
                    // calls.
                    ps.Invoke();
                }
            }

            // This line is also logged when the script failed, because errors caught by the
            // script's catch block do not throw here.
            Utility.log("Test del backup concluso");
        }
    }
}
