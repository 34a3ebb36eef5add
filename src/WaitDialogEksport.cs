/*
 * SetMsgLabel only stores the text, and the base class copies it into the label when the dialog is
 * shown and then every 100 ms, so the newest text appears within one tick.
 */
namespace NetHelper
{
    /// <summary>
    /// Okno oczekiwania z jednym komunikatem.
    /// </summary>
    public class WaitDialogEksport : WaitDialog
    {
        private volatile string komunikat = "Proszę czekać...";
        private readonly System.Windows.Forms.Label labelKomunikat;

        public WaitDialogEksport() : base("Proszę czekać", 60)
        {
            labelKomunikat = DodajEtykiete(20);
        }

        public void SetMsgLabel(string tekst)
        {
            komunikat = tekst;
        }

        protected override void Odswiez()
        {
            labelKomunikat.Text = komunikat;
        }
    }
}
