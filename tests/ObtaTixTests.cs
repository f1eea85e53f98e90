/*
 * xUnit tests that run the program end to end and inspect the state file it leaves behind.
 * varglobal is static and Program.Main replaces varglobal.ini, so parallel runs are turned off.
 * Each test writes into its own temporary folder and reads sections back by their header text.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

// i test condividono la classe statica varglobal
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObtaTix.Tests
{
    public class ObtaTixTests
    {
        // le righe della sezione, senza l'intestazione
        private static string[] Sezione(string[] righe, string nome)
        {
            // Takes the lines after the exact header, up to the next line that starts with [. A
            // missing section gives an empty array.
            return righe.SkipWhile(r => r != "[" + nome + "]").Skip(1).TakeWhile(r => !r.StartsWith("[")).ToArray();
        }

        [Fact]
        public void ImportVM_SessioneNonAperta_ScriveEsitoErroriELog()
        {
            string ini = Path.Combine(Directory.CreateTempSubdirectory().FullName, "stato.ini");

            // Eleven arguments pass the count check. The test expects the session to be refused,
            // and the quote in the password goes into the generated script.
            int rc = Program.Main(new[] { ini, "\\\\nas\\export\\vm1", "admin", "pa'ss", "localhost", "CONTOSO", "yes", "", "", "", "D:\\Temp" });

            Assert.Equal(1, rc);
            string[] righe = File.ReadAllLines(ini);
            string[] status = Sezione(righe, "STATUS");
            Assert.Contains("Status=F", status);
            Assert.Contains("Risultato=E", status);
            Assert.Contains("ErrorID=WRONG_SESS_PARAM", status);
            // LastWrite must be exactly fourteen digits, with nothing else after the equals sign.
            Assert.Contains(status, r => System.Text.RegularExpressions.Regex.IsMatch(r, "^LastWrite=\\d{14}$"));
            string[] errori = Sezione(righe, "ERROR");
            // Single fails if ErrN is missing or appears twice, and Substring(5) skips the "ErrN="
            // prefix.
            int errN = int.Parse(errori.Single(r => r.StartsWith("ErrN=")).Substring(5));
            Assert.True(errN >= 1);
            Assert.Contains(errori, r => r.StartsWith("Message0=") && r.Length > "Message0=".Length);
            for (int i = 0; i < errN; i++)
                Assert.Contains(errori, r => r.StartsWith("TargetType" + i + "="));
            // i file di debug si scrivono su ogni macchina: nessun errore viene da Out-File
            Assert.DoesNotContain(errori, r => r.StartsWith("Activity") && r.EndsWith("=Out-File"));
            Assert.NotEmpty(File.ReadAllLines(Path.ChangeExtension(ini, ".log")));
        }

        [Fact]
        public void Main_NumeroArgomentiErrato_NonCreaIlFileDiStato()
        {
            string ini = Path.Combine(Directory.CreateTempSubdirectory().FullName, "stato.ini");

            // Two arguments fail the count check before varglobal.ini is set, so Main returns 1
            // and nothing is written.
            Assert.Equal(1, Program.Main(new[] { ini, "\\\\nas\\export\\vm1" }));
            Assert.False(File.Exists(ini));
        }

        [Fact]
        public void IniWriteValue_SostituisceLaChiaveETieneLeAltreRighe()
        {
            IniFile file = new IniFile(Path.Combine(Directory.CreateTempSubdirectory().FullName, "stato.ini"));

            file.IniWriteValue("A", "x", "1");
            file.IniWriteValue("A", "y", "2");
            file.IniWriteValue("B", "x", "3");
            file.IniWriteValue("A", "x", "nuovo");
            file.IniWriteValue("A", "z", "riga1\r\nriga2");

            // Rewriting x keeps it in place ahead of y. The new key z goes at the end of section
            // A, just before [B]. The CRLF in the value becomes one space.
            Assert.Equal(new[] { "[A]", "x=nuovo", "y=2", "z=riga1 riga2", "[B]", "x=3" }, File.ReadAllLines(file.path));
        }
    }
}
