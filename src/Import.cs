/*
 * Imports a Hyper-V virtual machine onto a remote server through PowerShell remoting and reports
 * its progress and result through the static varglobal fields and an INI file. ImportVM builds two
 * scripts as text and runs them one after the other on the same runspace. The first opens a named
 * remote session and can map a network share. The second finds the VM definition under the Virtual
 * Machines folder, starts Import-VM as a job, polls it, then unmaps the share and closes the
 * session. While each script runs, the method spins on its async result, logging new error records
 * and session state changes that the scripts write back through [ObtaTix.varglobal]. Once both
 * have finished, it sorts the outcome into status, Risultato and ErrorID.
 */
using System;
using System.IO;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Security;
using System.Linq;

namespace ObtaTix
{
    /// <summary>
    /// Holds no state of its own: every status, flag and result goes through static varglobal
    /// fields that the scripts also write, so two imports in one process would share them.
    /// </summary>
    public static class Import
    {
        // racchiude un valore tra apici singoli per PowerShell
        internal static string PsQuote(string valore)
        {
            // Doubles each single quote inside the value, the PowerShell literal form where
            // nothing is expanded: O'Brien becomes 'O''Brien', and null becomes ''. Every caller
            // value spliced into the script text passes through here.
            return "'" + (valore ?? "").Replace("'", "''") + "'";
        }

        // import della VM 
        public static void ImportVM(string sPercorsoDest, string user, string pass, string server, string nomedominio, string NewID, string VHD_DEST, string NetUser, string NetPass, string tempfolder)
        {
            try
            {
                // Status C and a 14-digit yyyyMMddHHmmss stamp reach the INI before any remote
                // work, so the start is recorded even if the backup or session step fails.
                varglobal.status = "C";
                varglobal.ini.IniWriteValue("STATUS", "Status", varglobal.status);
                varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.Now.ToString("yyyyMMddHHmmss"));

                varglobal.importstatus = "ToBeStarted";

                varglobal.statusflag = true;
                // The scripts read this back as $Vmach through [ObtaTix.varglobal]::VmachPath
                // instead of having it spliced into the text; a destination of \\host\share gives
                // \\host\share\Virtual Machines.
                varglobal.VmachPath = sPercorsoDest + "\\Virtual Machines";

                // passo false di default l'opzione GenerateNewID
                string newVMIDopt = "";
                // The comparison is exact and case-sensitive, so only "yes" adds the switch; "Yes"
                // or "true" leave it off.
                if (NewID == "yes")
                    newVMIDopt = " -GenerateNewID ";

                // passo false di default l'opzione Destination path
                string VHD_DIR = "";
                // D:\VHD yields " -VHDDestinationPath 'D:\VHD' ", and the spaces around it keep it
                // apart from the neighbouring switches on the Import-VM line.
                if (VHD_DEST != "")
                    VHD_DIR = " -VHDDestinationPath " + PsQuote(VHD_DEST) + " ";

                // monto sul server il path per le credenziali di rete
                string Mount_Net_PATH = "";

                // smonto il path per le credenziali di rete
                string Destroy_Net_PATH = "";

                bool necreds = false;

                // The share is mapped only when both network values are non-empty. The mount runs
                // inside the remote session $Si, so it happens on the server where Import-VM runs.
                // The unmount text starts with ';' because it is appended right after the inner
                // catch block of the second script.
                if (NetUser != "" && NetPass != "")
                {
                    Mount_Net_PATH = "Invoke-Command -Session $Si -Script {NET USE " + PsQuote(sPercorsoDest) + " " + PsQuote(NetPass) + " " + PsQuote("/User:" + NetUser) + " }";

                    Destroy_Net_PATH = ";Invoke-Command -Session $Si -Script {NET USE " + PsQuote(sPercorsoDest) + " /delete }";
                }

                // PSCredential needs a SecureString, so the password is copied in one character at
                // a time; a null pass throws here and lands in the outer catch.
                SecureString secstr = new SecureString();
                foreach (char c in pass)
                {
                    secstr.AppendChar(c);
                }
                PSCredential credentials = new PSCredential(user, secstr);

                // backup del componente di destinazione
                TestBackup.TestBKP(sPercorsoDest, user, pass, server, nomedominio, "", tempfolder, NewID, false, NetUser, NetPass, false);


                // One runspace serves both scripts. The variables the first script creates, $Si
                // and $Vmach, stay in its global scope, and the second script depends on them.
                Runspace runspace = RunspaceFactory.CreateRunspace(InitialSessionState.CreateDefault());
                runspace.Open();

                Utility.log("Creazione e apertura Runspace");

                PowerShell ps = PowerShell.Create();
                ps.Runspace = runspace;

                Utility.log("Creazione Powershell");

                ps.Streams.Error.Clear();
                ps.Streams.Warning.Clear();
                // Set-Variable is queued ahead of the first script in the same command list, which
                // defines the $credenziali that New-PSSession uses.
                ps.AddCommand("Set-Variable");
                ps.AddParameter("Name", "credenziali");
                ps.AddParameter("Value", credentials);

                if (necreds)
                {
                    SecureString secstr2 = new SecureString();
                    foreach (char c in NetPass)
                    {
                        secstr2.AppendChar(c);
                    }
                    PSCredential credentials2 = new PSCredential(NetUser, secstr2);

                    ps.AddCommand("Set-Variable");
                    ps.AddParameter("Name", "NAScredenziali");
                    ps.AddParameter("Value", credentials2);
                }

                // The scripts write these varglobal fields directly through [ObtaTix.varglobal], in
                // the same process. The polling loops below read them while the pipeline runs, so
                // they are reset here before starting.
                varglobal.multibar = 0;

                // Neither placeholder equals Opened or Available, so the session-ready test in the
                // loop stays false until the first script writes the real values.
                varglobal.statesess = "Chiusa - Da inizializzare";
                varglobal.sessavail = "Non Disponibile - Da inizializzare";
                // WrongSessParam is raised before New-PSSession and lowered only after it
                // succeeds. -ErrorAction Stop turns a failed connection into a jump to catch,
                // which leaves the flag true for the WRONG_SESS_PARAM branch at the end.
                string script = "try {$Error.Clear()" + Environment.NewLine
                 + "[ObtaTix.varglobal]::WrongSessParam = $true" + Environment.NewLine
                 + "Set-ExecutionPolicy RemoteSigned -Confirm:$false" + Environment.NewLine
                 + "[void]($Si = New-PSSession -Name ImportVM -ComputerName " + PsQuote(server) + " -Credential $credenziali -ErrorAction Stop)" + Environment.NewLine //creazione della sessione ps tramite credenziali
                 + "$Si.Instanceid | Out-file C:\\Users\\sessionID.txt" + Environment.NewLine
                 + "[ObtaTix.varglobal]::WrongSessParam = $false" + Environment.NewLine
                 + "[ObtaTix.varglobal]::statesess = $Si.State" + Environment.NewLine
                 + "[ObtaTix.varglobal]::sessavail = $Si.Availability" + Environment.NewLine
                 + "$Vmach = [ObtaTix.varglobal]::VmachPath" + Environment.NewLine
                 + "$Vmach | out-file " + PsQuote(Path.Combine(Path.GetTempPath(), "ciao.txt")) + Environment.NewLine
                 + "$NasCredenziali | Out-file C:\\Users\\cred.txt" + Environment.NewLine
                 + Mount_Net_PATH + Environment.NewLine;

                // The catch emits "ERRORE" and clears statusflag. It copies category, activity,
                // reason, target name and type, position and message of each distinct error into
                // parallel string arrays of length $ErrN, then passes them with the count to
                // ErrorLogIniWrite.WriteError.
                script = script + "}" + Environment.NewLine
                + "catch {\"ERRORE\"; [ObtaTix.varglobal]::statusflag = $FALSE; $Err = ($Error | select -unique); $ErrN = $Err.Count;" + Environment.NewLine +
                    "$cat=new-object string[] $ErrN; $act=new-object string[] $ErrN; $Reas=new-object string[] $ErrN;$TargetN=new-object string[] $ErrN; $TargetT=new-object string[] $ErrN;$invkInfo=new-object string[] $ErrN; $ExceptMess=new-object string[] $ErrN;" + Environment.NewLine +
                    "for ($i=0; $i -lt $ErrN ; $i++) {$cat[$i] = $Err.categoryinfo[$i].category.ToString();$act[$i]=$Err.categoryinfo[$i].Activity.ToString();$Reas[$i]=$Err.categoryinfo[$i].Reason.ToString();$TargetN[$i]=$Err.categoryinfo[$i].TargetName;$TargetT[$i]=$Err.categoryinfo[$i].TargetType;$invkInfo[$i]=$Err.invocationinfo[$i].positionmessage;$ExceptMess[$i]=$Err.exception[$i].message} ;" + Environment.NewLine +
                "[ObtaTix.ErrorLogIniWrite]::WriteError($ErrN, $cat, $act, $Reas, $TargetN, $TargetT, $invkInfo, $ExceptMess)}";

                // Lists the *.xml and *.vmcx names in the remote Virtual Machines folder and
                // appends them to $Vmach as the Import-VM path. Import-VM -copy starts as a job
                // inside $Si; because the session keeps $importjob between Invoke-Command calls,
                // the do loop reads its State and PercentComplete into importstatus and multibar
                // until it leaves Running and NotStarted. Any end state other than Completed sets
                // flagfail, and so does the inner catch, which also writes a report row.
                // Unmounting and Remove-PSSession follow, and the outer catch reports errors the
                // same way the first script does.
                string script2 = "try {$Vmach | out-file " + PsQuote(Path.Combine(Path.GetTempPath(), "ciao2.txt")) + " ;Invoke-Command -Session $Si -Argumentlist $Vmach -script {test-path $args | out-file C:\\Users\\testpath.txt}" + Environment.NewLine
                + "New-Variable -Name \"Vmachine\" -Value (Invoke-Command -Session $Si -ArgumentList $Vmach -Scriptblock {(get-childitem \"$args\\*.*\" -include *.xml,*.vmcx).name})" + Environment.NewLine
                + "$Vmachine | out-file " + PsQuote(Path.Combine(Path.GetTempPath(), "speriamo.txt")) + Environment.NewLine
                + "New-Variable -Name \"VPath\" -Value (\"$Vmach\\$Vmachine\") " + Environment.NewLine
                + "$Vpath | out-file C:\\Users\\daje.txt" + Environment.NewLine
                + "try {Invoke-Command -Session $Si -ArgumentList $Vpath -Scriptblock {$importjob = Import-VM -Path \"$args\" -copy " + newVMIDopt + VHD_DIR + "-asjob -Erroraction Stop}" + Environment.NewLine
                + "do {[ObtaTix.varglobal]::importstatus = Invoke-Command -Session $Si -Scriptblock {$importJob.State}; [ObtaTix.varglobal]::multibar = Invoke-Command -Session $Si -Scriptblock {$ImportJob.Progress.PercentComplete}} while (([ObtaTix.varglobal]::importstatus -eq \"Running\") -or ([ObtaTix.varglobal]::importstatus -eq \"NotStarted\")); if ([ObtaTix.varglobal]::importstatus -ne \"Completed\") {[ObtaTix.varglobal]::flagfail = $True}}" + Environment.NewLine
                + "catch {[ObtaTix.varglobal]::flagfail = $True; $VoidString = \"\" ;$ErrShow = $Error[-1].Exception.Message; [ObtaTix.IniWriteVMReport]::WriteMethod($i,$VoidString,$VoidString,$VoidString,$VoidString,$VoidString,$VoidString,$VoidString,$VoidString,$VoidString -as [string[]], $ErrShow)}"
                + Destroy_Net_PATH + Environment.NewLine + "Remove-PSSession $Si -ErrorAction stop}" + Environment.NewLine +

                "catch {\"ERRORE\"; [ObtaTix.varglobal]::statusflag = $FALSE; $Err = ($Error | select -unique); $ErrN = $Err.Count;" + Environment.NewLine +
                    "$cat=new-object string[] $ErrN; $act=new-object string[] $ErrN; $Reas=new-object string[] $ErrN;$TargetN=new-object string[] $ErrN; $TargetT=new-object string[] $ErrN;$invkInfo=new-object string[] $ErrN; $ExceptMess=new-object string[] $ErrN;" + Environment.NewLine +
                    "for ($i=0; $i -lt $ErrN ; $i++) {$cat[$i] = $Err.categoryinfo[$i].category.ToString();$act[$i]=$Err.categoryinfo[$i].Activity.ToString();$Reas[$i]=$Err.categoryinfo[$i].Reason.ToString();$TargetN[$i]=$Err.categoryinfo[$i].TargetName;$TargetT[$i]=$Err.categoryinfo[$i].TargetType;$invkInfo[$i]=$Err.invocationinfo[$i].positionmessage;$ExceptMess[$i]=$Err.exception[$i].message} ;" + Environment.NewLine +
                "[ObtaTix.ErrorLogIniWrite]::WriteError($ErrN, $cat, $act, $Reas, $TargetN, $TargetT, $invkInfo, $ExceptMess)}";


                Utility.log("Caricamento Script");
                ps.AddScript(script);
                Utility.log("Script Caricato");

                // The handler is attached for the first run, detached after its EndInvoke, and
                // attached again for the second run.
                ps.Streams.Error.DataAdded += PSErrorAdd.Error_DataAdded;

                Utility.log("Avvio Istruzione Powershell Invoke IMPORT");
                // BeginInvoke returns at once. The loop below polls IsCompleted with no wait,
                // reading fields the script updates from the pipeline's own thread.
                IAsyncResult result = ps.BeginInvoke();
                Utility.log("Powershell IMPORT Invoke Avviato");
                // Status P goes to the INI once the pipeline has started; Sflag and check switch
                // on the session-state logging in the loop.
                varglobal.status = "P";
                varglobal.ini.IniWriteValue("STATUS", "Status", varglobal.status);
                varglobal.statusflag = true;
                varglobal.Sflag = true;
                varglobal.Pflag = true;
                varglobal.check = true;
                bool checkpwsh = true;
                // errori dello stream gia' scritti nel log
                int errlogged = 0;
                // stato e disponibilita' della sessione al passaggio precedente
                string statoPrec = varglobal.statesess;
                string dispPrec = varglobal.sessavail;

                varglobal.abortcalled = false;
                while (!result.IsCompleted)
                {

                    // Each pass logs only the records after the first errlogged ones, so a record
                    // is logged once although the stream keeps growing; Risultato becomes E as
                    // soon as any record exists.
                    if (ps.Streams.Error.Count() != 0)
                    {
                        varglobal.Risultato = "E";
                        foreach (ErrorRecord err in ps.Streams.Error.Skip(errlogged))
                        {
                            errlogged++;
                            varglobal.ErrorID = "EXCEXPT. ERR IN PS";
                            varglobal.Error = err.ToString();
                            Utility.log(varglobal.ErrorID + ": " + varglobal.Error);
                        }
                    }

                    // When the script reports Opened and Available, the state is logged one time
                    // and checkpwsh, Sflag and check are cleared, so neither this block nor the
                    // change tracking below runs again.
                    if ((varglobal.statesess == "Opened" && varglobal.sessavail == "Available") && checkpwsh) //sessione da inizializzata diventa disponibile
                    {
                        Utility.log("STATO SESSIONE: " + varglobal.statesess);
                        Utility.log("DISPONIBILITA' SESSIONE: " + varglobal.sessavail);
                        varglobal.Sflag = false;
                        checkpwsh = false;
                        varglobal.check = false;
                    }

                    if (varglobal.Sflag)
                    {
                        if (varglobal.check)
                        {
                            Utility.log("STATO SESSIONE: " + varglobal.statesess);
                            Utility.log("DISPONIBILITA' SESSIONE: " + varglobal.sessavail);

                        }
                        // check is recomputed after logging, so a change seen on one pass is
                        // logged on the next. The first pass logs the placeholders, a later pass
                        // that finds new values sets check, and the pass after that logs them.
                        string statoSess = varglobal.statesess;
                        string dispSess = varglobal.sessavail;

                        if (statoSess == statoPrec && dispSess == dispPrec)
                        {
                            varglobal.check = false;
                        }
                        else
                            varglobal.check = true;
                        statoPrec = statoSess;
                        dispPrec = dispSess;

                    }
                }

                // EndInvoke waits for the pipeline and rethrows a terminating failure, which the
                // outer catch records as EXCEXPT_ERR.
                ps.EndInvoke(result);
                ps.Streams.Error.DataAdded -= PSErrorAdd.Error_DataAdded;

                varglobal.SflagText = true;

                Utility.log("Chiusura Invoke Powershell");
                // Clearing the commands drops Set-Variable and the first script but keeps the
                // runspace and its variables. The error stream is not reset, so records from the
                // first run stay in it.
                ps.Commands.Clear();

                if (ps.Streams.Error.Count() != 0)
                {
                    // Every record from the first run is logged again under PS_ERR, including
                    // those the loop already logged.
                    foreach (ErrorRecord err in ps.Streams.Error)
                    {
                        varglobal.ErrorID = "PS_ERR";
                        varglobal.Error = err.ToString();
                        Utility.log(varglobal.ErrorID + ": " + varglobal.Error);
                    }
                }

                // Counting the existing records makes the second loop skip them and log only the
                // new ones.
                errlogged = ps.Streams.Error.Count;

                Utility.log("Caricamento Script");
                ps.AddScript(script2);
                Utility.log("Script Caricato");

                ps.Streams.Error.DataAdded += PSErrorAdd.Error_DataAdded;

                Utility.log("Avvio Istruzione Powershell Invoke IMPORT");

                // The second invocation has no Set-Variable; script2 does not use $credenziali,
                // because $Si already exists.
                IAsyncResult result2 = ps.BeginInvoke();

                Utility.log("Powershell IMPORT Invoke Avviato");

                while (!result2.IsCompleted)
                {
                    // Progress and ImportState are rewritten on every pass with the latest values
                    // stored by the script's polling loop. Unlike the first loop, errors here
                    // leave Risultato unchanged.
                    varglobal.ini.IniWriteValue("STATUS", "Progress", varglobal.multibar.ToString());
                    varglobal.ini.IniWriteValue("STATUS", "ImportState", varglobal.importstatus);
                    if (ps.Streams.Error.Count() != 0)
                    {
                        foreach (ErrorRecord err in ps.Streams.Error.Skip(errlogged))
                        {
                            errlogged++;
                            varglobal.ErrorID = "EXCEXPT. ERR IN PS";
                            varglobal.Error = err.ToString();
                            Utility.log(varglobal.ErrorID + ": " + varglobal.Error);
                        }
                    }
                }

                ps.EndInvoke(result2);

                // Success needs IfErr false, the session values written at creation still reading
                // Opened and Available, an error stream empty across both runs, and flagfail
                // unset. The same conditions with flagfail set mean the import job itself failed.
                if (varglobal.IfErr == false && varglobal.statesess == "Opened" && varglobal.sessavail == "Available" && ps.Streams.Error.Count() == 0 && !varglobal.flagfail)
                {
                    Utility.log("Sessione Aperta con successo, Nessun Errore PS, Import concluso con successo ");
                    Utility.log("Execution has stopped. The pipeline state: " + ps.InvocationStateInfo.State);
                    varglobal.status = "F";
                    varglobal.Risultato = "O";

                }
                else if (varglobal.IfErr == false && varglobal.statesess == "Opened" && varglobal.sessavail == "Available" && ps.Streams.Error.Count() == 0 && varglobal.flagfail)
                {
                    Utility.log("Sessione Aperta con successo, Nessun Errore PS, Import Fallito");
                    Utility.log("Execution has stopped. The pipeline state: " + ps.InvocationStateInfo.State);
                    varglobal.status = "F";
                    varglobal.ErrorID = "IMP_ERR";
                    varglobal.Error = "Import failed. Check Error parameter to see error message";
                    varglobal.Risultato = "E";
                }
                else if (varglobal.IfErr == true && varglobal.WrongSessParam == true)
                {
                    Utility.log("Sessione NON aperta, ci sono stati errori durante l'apertura. Controllare se i valori di dominio,user,password, sono corretti");
                    Utility.log("Execution has stopped. The pipeline state: " + ps.InvocationStateInfo.State);
                    varglobal.status = "F";
                    varglobal.ErrorID = "WRONG_SESS_PARAM";
                    varglobal.Risultato = "E";
                }
                else
                {
                    Utility.log("CRITIC_ERROR");
                    varglobal.status = "F";
                    varglobal.ErrorID = "CRITIC_FAILURE";
                    varglobal.Risultato = "E";

                }
                ps.Dispose();
                runspace.Dispose();
            }
            catch (Exception exc)
            {
                // Any exception in the method ends here with status F and Risultato E. The regex
                // turns CRLF, a lone CR and a lone LF into spaces, so a multi-line stack trace
                // fits on one log line.
                varglobal.ErrorID = "EXCEXPT_ERR";
                varglobal.Error = exc.ToString();
                Utility.log(varglobal.ErrorID + ": " + System.Text.RegularExpressions.Regex.Replace(varglobal.Error, "\\r\\n?|\\n", " "));
                varglobal.status = "F";
                varglobal.Risultato = "E";
            }
        }

    }
}
