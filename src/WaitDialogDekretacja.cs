/*
 * Methods called from the worker thread only store the progress value and the two texts in
 * volatile fields. Odswiez runs in the window thread when the dialog is shown and on each
 * base-class timer tick, and copies those fields into the bar and the labels. Until a number is
 * set, the second label reads just "Dokument: ".
 */
using System.Threading;
using System.Windows.Forms;

namespace NetHelper
{
    /// <summary>
    /// Okno postępu dekretacji: pasek postępu, "n z m" i numer dokumentu. Zamyka się, gdy wątek
    /// roboczy ustawi ShouldCloseNow albo gdy ten wątek się skończy.
    /// </summary>
    public class WaitDialogDekretacja : WaitDialog
    {
        private readonly Thread watek;
        private volatile int postep;
        private volatile string ilosc = "";
        private volatile string nrDok = "";
        private readonly ProgressBar progressBar;
        private readonly Label labelIlosc;
        private readonly Label labelNrDok;

        public WaitDialogDekretacja(Thread watek) : base("Dekretacja dokumentów", 110)
        {
            this.watek = watek;
            progressBar = new ProgressBar();
            progressBar.SetBounds(12, 15, ClientSize.Width - 24, 22);
            Controls.Add(progressBar);
            labelIlosc = DodajEtykiete(45);
            labelNrDok = DodajEtykiete(75);
        }

        public int SetProgressBarValue
        {
            set { postep = value; }
        }

        public string SetLabelIlosc
        {
            set { ilosc = value; }
        }

        public string SetLabelNrDok
        {
            set { nrDok = value; }
        }

        public bool ShouldCloseNow
        {
            set { zamknij = value; }
        }

        protected override void Odswiez()
        {
            // The bar keeps its default range of 0 to 100, so a SetProgressBarValue outside it
            // makes this assignment throw ArgumentOutOfRangeException in the window thread on the
            // next tick.
            progressBar.Value = postep;
            labelIlosc.Text = ilosc;
            labelNrDok.Text = "Dokument: " + nrDok;
            // This check lets the dialog close even when the worker ends, by exception or
            // otherwise, without ever setting ShouldCloseNow.
            if (!watek.IsAlive)
                zamknij = true;
        }
    }
}
