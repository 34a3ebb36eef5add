/*
 * Runs each NetHelper job the way the host program calls it and checks the rows, files and
 * messages it leaves behind. Every test inserts its own rows through `Baza` under a company id no
 * other test uses, so tests share one database without reading each other's data. Message boxes
 * are answered through `Baza.Odpowiadaj`, which runs the action and returns the texts it showed,
 * so tests can count and inspect them. Parallel runs are switched off because tests change the
 * static connection string and the thread culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NetHelper.Tests
{
    /// <summary>
    /// Each job called as the host program calls it, on data of its own (a company and user id a
    /// test), against the SQL Server stand-in.
    /// </summary>
    public class NetHelperTests
    {
        public NetHelperTests()
        {
            // Resets the connection string before every test, since the export test points it at
            // an unreachable server and later tests would otherwise inherit that.
            NetHelperGlo.connectionString = Baza.Polaczenie;
        }

        static string Plik(string tresc)
        {
            // GetTempFileName already creates an empty file, which is then overwritten with the
            // content; the path is returned and the file is left in place.
            string plik = Path.GetTempFileName();
            File.WriteAllText(plik, tresc);
            return plik;
        }

        static string PlikXml(string nazwa, int data, string pozycje)
        {
            // Builds an import file in the export layout with a fixed NIP of 7770001; name and
            // date go in as given, so callers pass only text that needs no XML escaping.
            return Plik("<?xml version=\"1.0\" encoding=\"utf-8\"?><EKSPORT><INFO_EKSPORTU><NAZWA>" + nazwa + "</NAZWA><NIP>7770001</NIP><DATA_EKSPORTU>" +
                data + "</DATA_EKSPORTU></INFO_EKSPORTU><DANE_EKSPORTU>" + pozycje + "</DANE_EKSPORTU></EKSPORT>");
        }

        static string Pozycja(int id, string wartosc)
        {
            // The value is passed as text so a test controls exactly how the decimal is written in
            // the file; document ids and status are the same for every position.
            return "<POZYCJA ID_POZ_DOK_ROZCH=\"" + id + "\" MAG_ID_DOKUMENTU_FS=\"1\" MAG_ID_DOKUMENTU_FZ=\"2\" MAG_ID_DOKUMENTU_WZ=\"3\" WARTOSC_ROZCH_NETTO_ZAKUP=\"" +
                wartosc + "\" STATUS_KOSZTU=\"1\"/>";
        }

        static object Koszty(int idFirmy)
        {
            // Returns one company's cost rows as "source:position:value" joined by spaces, or
            // DBNull when the company has none, which the error test relies on.
            return Baza.Skalar("select group_concat(ID_MK_ZRDANYCH || ':' || ID_POZ_DOK_ROZCH || ':' || WARTOSC_ROZCH_NETTO_ZAKUP, ' ') from KUP_ZAKUP_SPRZEDAZ_INTER where ID_FIRMY = " + idFirmy);
        }

        [Fact]
        public void EksportPrzenosiZaznaczoneDokumentyFirmy()
        {
            // Company 1 owns documents 101 to 103, and 104 belongs to company 2. Document 102 is
            // already marked as posted. Each document is selected under a different code.
            Baza.Skalar("insert into MAG_DOKUMENT values (101, 1, 'FS/1', 'FS', 0), (102, 1, 'FZ/1', 'FZ', 1), (103, 1, 'WZ/1', 'WZ', 0), (104, 2, 'FS/9', 'FS', 0);" +
                "insert into ZAZNACZENIE values (1, 201, 101), (1, 204, 102), (1, 203, 104), (1, 300, 103)");

            int idTransakcji = NetHelper.StartEksport(1, 1, 5, 1, 1);

            // Only FS/1 (101) is carried into the transaction's headers, with its original
            // document id kept.
            Assert.Equal("FS/1:101", Baza.Skalar("select group_concat(NUMER_DOKUMENTU || ':' || ID_DOKUMENTU_ORYG) from IMP_NAG_DOK where ID_TRANSAKCJI = " + idTransakcji));
            Assert.Equal(5L, Baza.Skalar("select ID_MK_ZRDANYCH from IMP_TRANSAKCJA where ID_TRANSAKCJI = " + idTransakcji));
            // 101 is now marked as posted, and 102 was already marked when inserted, giving
            // "101,102".
            Assert.Equal("101,102", Baza.Skalar("select group_concat(ID_DOKUMENTU) from MAG_DOKUMENT where ZAKSIEGOWANY = 1 and ID_FIRMY = 1"));

            // With the server out of reach the export shows the error and gives no transaction id,
            // not the last one.
            NetHelperGlo.connectionString = "Data Source=127.0.0.1,1;User ID=nethelper;Password=nethelper;Connect Timeout=2";
            // Starting at -1 proves the call really returned 0 rather than leaving the variable
            // untouched.
            int wynik = -1;
            List<string> komunikaty = Baza.Odpowiadaj("OK", () => wynik = NetHelper.StartEksport(1, 1, 5, 1, 1));
            Assert.Equal(0, wynik);
            Assert.Single(komunikaty);
        }

        [Fact]
        public void DekretacjaKsiegujeKazdyZaznaczonyDokumentTransakcji()
        {
            // Document 203 is not selected, so only FS/2 and FS/3 may end up posted.
            Baza.Skalar("insert into MAG_DOKUMENT values (201, 20, 'FS/2', 'FS', 0), (202, 20, 'FS/3', 'FS', 0), (203, 20, 'FS/4', 'FS', 0);" +
                "insert into ZAZNACZENIE values (20, 202, 201), (20, 201, 202)");
            int idTransakcji = NetHelper.StartEksport(20, 20, 6, 0, 0);

            // Source 6 matches the source the transaction was exported with.
            NetHelper.StartDekretacja("pr_imp_DekretujDokument", 6, 3, 44, 80000, 2026, 79990, 80001);

            // Each posting row must carry the arguments in call order: company 20, source 6,
            // schema 3, the transaction argument 44, then 80000, 2026, 79990 and 80001. The fourth
            // argument lands in DEKRET.ID_TRANSAKCJI, while the header keeps the exported
            // transaction id.
            Assert.Equal("FS/2 20 6 3 44 80000 2026 79990 80001,FS/3 20 6 3 44 80000 2026 79990 80001", Baza.Skalar(
                "select group_concat(n.NUMER_DOKUMENTU || ' ' || ID_FIRMY || ' ' || ID_MK_ZRDANYCH || ' ' || ID_SCHEMATU || ' ' || d.ID_TRANSAKCJI || ' ' || " +
                "DATA_TRANSAKCJI || ' ' || ID_LATA_OBROT || ' ' || DATA_OKRESU || ' ' || DATA_BIEZACA) " +
                "from DEKRET d join IMP_NAG_DOK n on n.ID_DOKUMENTU = d.IMP_ID_DOKUMENTU where n.ID_TRANSAKCJI = " + idTransakcji));

            // Another source than the transaction's has no documents to post.
            NetHelper.StartDekretacja("pr_imp_DekretujDokument", 7, 3, 45, 80000, 2026, 79990, 80001);
            // The check uses the transaction value 45 passed in this call, so rows from the first
            // posting do not count.
            Assert.Equal(0L, Baza.Skalar("select count(*) from DEKRET where ID_TRANSAKCJI = 45"));
        }

        [Fact]
        public void ZapisXmlDajePlikZDanymiFirmyZDnia()
        {
            // The ampersand in the name checks that the writer escapes it, since `Load` would
            // reject a raw one. Rows 301 and 302 carry date 80100 and row 303 a different date.
            Baza.Skalar("insert into FIRMA values (3, 'Hurtownia & Syn', '5260001122');" +
                "insert into MAG_ZAKUP_SPRZEDAZ_INTER values (301, 3, 80100, 11, 12, 13, 12.5, 1), (302, 3, 80100, 21, 22, 23, 7, 2), (303, 3, 80101, 31, 32, 33, 1, 1)");
            // The old content is longer than the new document, so if the file were not truncated
            // the leftover `<dawny/>` would be a second root and `Load` would throw.
            string plik = Plik(new string(' ', 5000) + "<dawny/>");

            Assert.True(NetHelper.StartZapiszXmlMagZakupSprzedazInter(plik, 80100, 3, 3));

            XmlDocument xml = new XmlDocument();
            xml.Load(plik);
            Assert.Equal("Hurtownia & Syn|5260001122|80100", xml.SelectSingleNode("//INFO_EKSPORTU/NAZWA").InnerText + "|" +
                xml.SelectSingleNode("//INFO_EKSPORTU/NIP").InnerText + "|" + xml.SelectSingleNode("//INFO_EKSPORTU/DATA_EKSPORTU").InnerText);
            List<string> pozycje = new List<string>();
            foreach (XmlElement e in xml.SelectNodes("//DANE_EKSPORTU/*"))
                pozycje.Add(e.GetAttribute("ID_POZ_DOK_ROZCH") + ":" + e.GetAttribute("MAG_ID_DOKUMENTU_WZ") + ":" + e.GetAttribute("WARTOSC_ROZCH_NETTO_ZAKUP"));
            // Only rows with date 80100 are written. The sixth column becomes the WZ attribute,
            // and values are written with two decimals: 12.5 becomes "12.50" and 7 becomes "7.00".
            Assert.Equal(new[] { "301:13:12.50", "302:23:7.00" }, pozycje);
        }

        [Fact]
        public void CichyZapisXmlDajePlikBezOkna()
        {
            Baza.Skalar("insert into FIRMA values (30, 'Sklep', '111'); insert into MAG_ZAKUP_SPRZEDAZ_INTER values (3001, 30, 80110, 1, 2, 3, 0.5, 1)");
            string plik = Path.GetTempFileName();

            // The silent variant returns nothing, so the written file is the only evidence it ran.
            NetHelper.executeZapiszXmlMagZakupSprzedazInterCichy(plik, 80110, 30, 30);

            XmlDocument xml = new XmlDocument();
            xml.Load(plik);
            Assert.Equal("3001", ((XmlElement)xml.SelectSingleNode("//DANE_EKSPORTU/*")).GetAttribute("ID_POZ_DOK_ROZCH"));
        }

        [Fact]
        public void ImportPlikuXmlPrzenosiPozycjeDoKosztow()
        {
            string plik = PlikXml("Spółka", 80200, Pozycja(401, "12.50") + Pozycja(402, "3.25"));

            Assert.True(NetHelper.StartImportMagZakupSprzedazInterPlikXml(4, 7, 4, plik));

            // Rows are stored under source 7, the second argument, and the text "12.50" reads back
            // as the number 12.5.
            Assert.Equal("7:401:12.5 7:402:3.25", Koszty(4));
            // The import header joins the file's name and NIP with a space, keeps the export date
            // and stores today's date converted by the same function.
            Assert.Equal("Spółka 7770001|80200|" + NetHelperFunction.ConvertDateToClarion(DateTime.Today.ToString("yyyy-MM-dd")), Baza.Skalar(
                "select INFO || '|' || DATA_EKSPORTU || '|' || DATA_WYKONANIA from IMP_KUP_ZAKUP_SPRZEDAZ_INTER_DATA where ID_FIRMY = 4"));
            long godzina = (long)Baza.Skalar("select GODZINA_WYKONANIA from IMP_KUP_ZAKUP_SPRZEDAZ_INTER_DATA where ID_FIRMY = 4");
            // The stored time is in hundredths of a second since midnight, so dividing by 100
            // gives seconds, and it must fall within the last minute.
            Assert.InRange(DateTime.Now.TimeOfDay.TotalSeconds - godzina / 100.0, 0, 60);
        }

        [Fact]
        public void CichyImportPlikuXmlPrzenosiPozycjeBezOkna()
        {
            string plik = PlikXml("Sklep", 80210, Pozycja(4001, "1.10"));
            CultureInfo kultura = Thread.CurrentThread.CurrentCulture;

            // The file's decimal point reads the same under a culture that uses a point.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
            try
            {
                NetHelper.executeImportMagZakupSprzedazInterPlikCichy(40, 9, 40, plik);
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = kultura;
            }

            // "1.10" from the file is stored as 1.1.
            Assert.Equal("9:4001:1.1", Koszty(40));
        }

        [Fact]
        public void ImportZBazyWspolnejPrzenosiPozycjeZDnia()
        {
            Baza.Skalar("insert into FIRMA values (5, 'Wspólna', '555');" +
                "insert into MAG_ZAKUP_SPRZEDAZ_INTER values (501, 5, 80300, 1, 2, 3, 10, 1), (502, 5, 80300, 1, 2, 3, 20.75, 1), (503, 5, 80301, 1, 2, 3, 1, 1)");

            // Rows 501 and 502 match date 80300, while 503, with another date, must not be
            // imported.
            Assert.True(NetHelper.StartImportMagZakupSprzedazInterBaza(5, 8, 5, 80300));

            Assert.Equal("8:501:10 8:502:20.75", Koszty(5));
            // No staging rows may remain for the company once the import has finished.
            Assert.Equal(0L, Baza.Skalar("select count(*) from IMP_KUP_ZAKUP_SPRZEDAZ_INTER i join IMP_KUP_ZAKUP_SPRZEDAZ_INTER_DATA d on d.ID_DATY = i.ID_DATY where d.ID_FIRMY = 5"));
        }

        [Fact]
        public void ImportZKonfiguracjiOknaCzytaKazdeAktywneZrodlo()
        {
            string plik = PlikXml("Sklep", 80400, Pozycja(611, "2.00"));
            // Source 61 has no path, 62 points at the file and 63 points at the same file but is
            // switched off in the import configuration.
            Baza.Skalar("insert into MK_ZRDANYCH values (61, 'Hurtownia', 1), (62, 'Sklep', 0), (63, 'Stary sklep', 0);" +
                "insert into KUP_KONFIG_OKNO values (60, 6, 6);" +
                "insert into KUP_KONFIG_IMPORT (ID_KUP_KONFIG_OKNO, ID_ZRODLA_DANYCH, SCIEZKA_PLIKU, STATUS) values (60, 61, '', 1), (60, 62, '" + plik + "', 1), (60, 63, '" + plik + "', 0);" +
                "insert into MAG_ZAKUP_SPRZEDAZ_INTER values (601, 6, 80400, 1, 2, 3, 5, 1)");

            Assert.Equal(0, NetHelper.StartImportKupZakupSprzedazInter(60, 80400));

            // Source 61 takes row 601 from the database and 62 takes position 611 from the file.
            // The disabled source 63 adds nothing, and 0 means success.
            Assert.Equal("61:601:5 62:611:2", Koszty(6));
        }

        [Fact]
        public void DataNaDzienClarionaLiczySerwer()
        {
            // Compares the converted value of a fixed date against the expected day count.
            Assert.Equal(72687, NetHelperFunction.ConvertDateToClarion("2000-01-01"));
        }

        [Fact]
        public void PytanieZwracaWcisnietyPrzycisk()
        {
            DialogResult odpowiedz = DialogResult.None;

            // The question is shown once and whichever button answers it is returned as the
            // result.
            List<string> komunikaty = Baza.Odpowiadaj("Cancel", () => odpowiedz = NetHelperFunction.Pytanie("Zapisać zmiany?"));

            Assert.Equal(DialogResult.Cancel, odpowiedz);
            Assert.Equal(new[] { "Zapisać zmiany?" }, komunikaty);
        }

        [Fact]
        public void BlednaDataDajeZeroPoKomunikatach()
        {
            int wynik = -1;

            // 30 February is not a valid date, so the conversion reports the database error first
            // and then its own Polish notice, and returns 0.
            List<string> komunikaty = Baza.Odpowiadaj("OK", () => wynik = NetHelperFunction.ConvertDateToClarion("2000-02-30"));

            Assert.Equal(0, wynik);
            Assert.Equal(2, komunikaty.Count);
            Assert.Contains("Conversion failed", komunikaty[0]);
            Assert.Equal("Wystąpił problem podczas konwersji daty.", komunikaty[1]);
        }

        [Fact]
        public void BladZrodlaPrzerywaImportIUstawiaStatus()
        {
            Baza.Skalar("insert into MK_ZRDANYCH values (71, 'Zły plik', 0), (72, 'Hurtownia 2', 1);" +
                "insert into KUP_KONFIG_OKNO values (70, 7, 7);" +
                "insert into KUP_KONFIG_IMPORT (ID_KUP_KONFIG_OKNO, ID_ZRODLA_DANYCH, SCIEZKA_PLIKU, STATUS) values (70, 71, '/nie/ma/takiego.xml', 1), (70, 72, '', 1);" +
                "insert into MAG_ZAKUP_SPRZEDAZ_INTER values (701, 7, 80500, 1, 2, 3, 4, 1)");
            int status = 0;

            List<string> komunikaty = Baza.Odpowiadaj("OK", () => status = NetHelper.StartImportKupZakupSprzedazInter(70, 80500));

            // Status 1 marks the failed import, and the one message names the missing file.
            Assert.Equal(1, status);
            Assert.Contains("/nie/ma/takiego.xml", Assert.Single(komunikaty));
            // Nothing is stored for company 7, not even from the valid source 72.
            Assert.Equal(DBNull.Value, Koszty(7));

            // The next call starts clean: with the bad source switched off it succeeds.
            Baza.Skalar("update KUP_KONFIG_IMPORT set STATUS = 0 where ID_ZRODLA_DANYCH = 71");
            // A status of 0 after switching off the bad source shows that no error state is
            // carried over between calls.
            Assert.Equal(0, NetHelper.StartImportKupZakupSprzedazInter(70, 80500));
            Assert.Equal("72:701:4", Koszty(7));
        }

        [Fact]
        public void ZapisXmlZwracaFalszGdyPlikuNieMoznaZapisac()
        {
            Baza.Skalar("insert into FIRMA values (8, 'Firma 8', '888')");

            List<string> komunikaty = Baza.Odpowiadaj("OK", delegate
            {
                // Both a path in a missing directory and a path that is itself a directory must
                // make the write return false after showing one message each.
                Assert.False(NetHelper.StartZapiszXmlMagZakupSprzedazInter("/nie/ma/katalogu/plik.xml", 80600, 8, 8));
                Assert.False(NetHelper.StartZapiszXmlMagZakupSprzedazInter(Path.GetTempPath(), 80600, 8, 8));
            });

            Assert.Equal(2, komunikaty.Count);
        }

        [Fact]
        public void BladProceduryDekretacjiZamykaOkno()
        {
            Baza.Skalar("insert into MAG_DOKUMENT values (901, 90, 'FS/90', 'FS', 0); insert into ZAZNACZENIE values (90, 201, 901)");
            NetHelper.StartEksport(90, 90, 6, 0, 0);

            // An unknown procedure name makes the posting stop after a single message carrying the
            // database's error text.
            List<string> komunikaty = Baza.Odpowiadaj("OK", () => NetHelper.StartDekretacja("AZ_NieMaTakiejProcedury", 6, 1, 1, 1, 1, 1, 1));

            Assert.Contains("Could not find stored procedure 'AZ_NieMaTakiejProcedury'", Assert.Single(komunikaty));
        }

        [Fact]
        public void OknoOczekiwaniaZamykaSieNaProsbePrzedPokazaniem()
        {
            using (WaitDialogEksport2 okno = new WaitDialogEksport2())
            {
                // Hiding before showing must still let `ShowDialog` return; otherwise this modal
                // window would block the test forever.
                okno.HideWaitDialog();
                okno.ShowDialog();
            }
        }
    }
}
