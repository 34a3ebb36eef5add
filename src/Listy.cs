namespace NetHelper
{
    /// <summary>
    /// Nagłówek pliku XML (element INFO_EKSPORTU).
    /// </summary>
    public class ListInfoKup
    {
        public string NAZWA_FIRMY;
        public string NIP;
        public int DATA_EKSPORTU;
    }

    /// <summary>
    /// Pozycja pliku XML (wiersz elementu DANE_EKSPORTU), kolumny IMP_KUP_ZAKUP_SPRZEDAZ_INTER.
    /// </summary>
    public class ListPozycjaKup
    {
        public int ID_DATY;
        public int ID_POZ_DOK_ROZCH;
        public int MAG_ID_DOKUMENTU_FS;
        public int MAG_ID_DOKUMENTU_FZ;
        public int MAG_ID_DOKUMENTU_WZ;
        public decimal WARTOSC_ROZCH_NETTO_ZAKUP;
        public short STATUS_KOSZTU;
    }

    /// <summary>
    /// Aktywne źródło importu z konfiguracji okna; argumenty w kolejności listy select.
    /// </summary>
    public class ListaZrDoImportu
    {
        public int idUzytkownika;
        public int idFirmy;
        public int idZrDanych;
        public string sciezkaPlik;
        public int czyWspolnaBaza;
        public string zrNazwa;

        public ListaZrDoImportu(int idUzytkownika, int idFirmy, int idZrDanych, string sciezkaPlik, int czyWspolnaBaza, string zrNazwa)
        {
            this.idUzytkownika = idUzytkownika;
            this.idFirmy = idFirmy;
            this.idZrDanych = idZrDanych;
            this.sciezkaPlik = sciezkaPlik;
            this.czyWspolnaBaza = czyWspolnaBaza;
            this.zrNazwa = zrNazwa;
        }
    }

    /// <summary>
    /// Zaimportowany dokument do dekretacji.
    /// </summary>
    public class ListaImpDok
    {
        public int idImpDok;
        public string numerDok;

        public ListaImpDok(int idImpDok, string numerDok)
        {
            this.idImpDok = idImpDok;
            this.numerDok = numerDok;
        }
    }
}
