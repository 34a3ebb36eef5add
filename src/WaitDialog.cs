using System;
using System.Drawing;
using System.Windows.Forms;

namespace NetHelper
{
    /// <summary>
    /// Wspólna część okien oczekiwania. Wątek roboczy tylko zapisuje pola okna, a zegar w wątku
    /// okna przepisuje je do kontrolek i zamyka okno, gdy ustawiono zamknij; dlatego każde
    /// wywołanie jest bezpieczne z innego wątku, także zanim okno się pokaże.
    /// </summary>
    public abstract class WaitDialog : Form
    {
        protected volatile bool zamknij;
        private readonly Timer zegar = new Timer();

        protected WaitDialog(string tytul, int wysokosc)
        {
            Text = tytul;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            ControlBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(400, wysokosc);
            zegar.Interval = 100;
            zegar.Tick += delegate
            {
                Odswiez();
                // Okno zablokowane przez okno komunikatu wątku roboczego nie daje się zamknąć, więc
                // zamyka się dopiero po odblokowaniu.
                if (zamknij && Enabled)
                {
                    zegar.Stop();
                    Close();
                }
            };
        }

        public void ShowWaitDialog()
        {
            ShowDialog();
        }

        public void HideWaitDialog()
        {
            zamknij = true;
        }

        protected abstract void Odswiez();

        protected Label DodajEtykiete(int y)
        {
            Label etykieta = new Label();
            etykieta.SetBounds(12, y, ClientSize.Width - 24, 20);
            etykieta.TextAlign = ContentAlignment.MiddleCenter;
            Controls.Add(etykieta);
            return etykieta;
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            Odswiez();
            zegar.Start();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                zegar.Dispose();
            base.Dispose(disposing);
        }
    }
}
