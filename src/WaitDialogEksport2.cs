/*
 * Both setters only store their text in volatile fields, and the base class's timer copies both
 * into the labels in the window thread when the dialog is shown and every 100 ms after that. Until
 * SetMsgLabel1 is called, the top line stays empty.
 */
namespace NetHelper
{
    /// <summary>
    /// Okno oczekiwania z dwoma komunikatami: u góry źródło danych, u dołu etap pracy.
    /// </summary>
    public class WaitDialogEksport2 : WaitDialog
    {
        private volatile string komunikat1 = "";
        private volatile string komunikat2 = "Proszę czekać...";
        private readonly System.Windows.Forms.Label labelKomunikat1;
        private readonly System.Windows.Forms.Label labelKomunikat2;

        /// <summary>
        /// A client height of 80 fits the two 20-pixel labels placed at 15 and 45.
        /// </summary>
        public WaitDialogEksport2() : base("Proszę czekać", 80)
        {
            labelKomunikat1 = DodajEtykiete(15);
            labelKomunikat2 = DodajEtykiete(45);
        }

        public void SetMsgLabel1(string tekst)
        {
            komunikat1 = tekst;
        }

        public void SetMsgLabel2(string tekst)
        {
            komunikat2 = tekst;
        }

        protected override void Odswiez()
        {
            labelKomunikat1.Text = komunikat1;
            labelKomunikat2.Text = komunikat2;
        }
    }
}
