using System.Management.Automation;

namespace ObtaTix
{
    public static class PSErrorAdd
    {
        // registra nel log l'errore appena aggiunto allo stream Error della pipeline
        public static void Error_DataAdded(object sender, DataAddedEventArgs e)
        {
            ErrorRecord err = ((PSDataCollection<ErrorRecord>)sender)[e.Index];
            Utility.log("ERRORE PS: " + err.ToString());
        }
    }
}
