// Stand-in for SQL Server and the host program's database, for NetHelper's tests and example only.
// It is not SQL Server: a small TDS listener on a loopback port that serves what NetHelper's calls
// send through Mono's System.Data.SqlClient (login without TLS, SQL batches, sp_executesql,
// procedure calls by name, SqlBulkCopy, ExecuteXmlReader) and runs their SQL in SQLite through
// Mono.Data.Sqlite. A procedure is the SQL file of its name beside schema.sql; the SQLite
// function komunikat(text, state) sends an informational message in place of its statement's rows.
// Usage: mono SqlServerStub.exe PORT DATABASE_FILE (the file is made from schema.sql when new).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Mono.Data.Sqlite;

namespace SqlServerStub
{
    public class Serwer
    {
        public static readonly string Katalog = Path.GetDirectoryName(typeof(Serwer).Assembly.Location);

        public static void Main(string[] args)
        {
            Console.WriteLine("Serwer zastępczy SQL Server na porcie " + Uruchom(int.Parse(args[0]), args[1]));
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>Zakłada bazę, gdy jej nie ma, i przyjmuje połączenia w tle; zwraca port.</summary>
        public static int Uruchom(int port, string plikBazy)
        {
            SqliteFunction.RegisterFunction(typeof(Komunikat));
            SqliteFunction.RegisterFunction(typeof(DniOd1900));
            string polaczenie = "Data Source=" + plikBazy;
            if (!File.Exists(plikBazy))
                using (SqliteConnection baza = new SqliteConnection(polaczenie))
                using (SqliteCommand cmd = new SqliteCommand(File.ReadAllText(Path.Combine(Katalog, "schema.sql")), baza))
                {
                    baza.Open();
                    cmd.ExecuteNonQuery();
                }
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Thread watek = new Thread(delegate()
            {
                while (true)
                {
                    TcpClient klient = listener.AcceptTcpClient();
                    Thread sesja = new Thread(delegate() { new Sesja(klient, polaczenie).Obsluguj(); });
                    sesja.IsBackground = true;
                    sesja.Start();
                }
            });
            watek.IsBackground = true;
            watek.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }
    }

    [SqliteFunction(Name = "komunikat", Arguments = 2, FuncType = FunctionType.Scalar)]
    public class Komunikat : SqliteFunction
    {
        [ThreadStatic] public static List<KeyValuePair<string, byte>> wyslane;

        public override object Invoke(object[] args)
        {
            wyslane.Add(new KeyValuePair<string, byte>(Convert.ToString(args[0]), Convert.ToByte(args[1])));
            return null;
        }
    }

    /// <summary>convert(int, convert(datetime, 'yyyymmdd')): dni od 1900-01-01, błąd dla złej daty.</summary>
    [SqliteFunction(Name = "dni_od_1900", Arguments = 1, FuncType = FunctionType.Scalar)]
    public class DniOd1900 : SqliteFunction
    {
        public override object Invoke(object[] args)
        {
            DateTime data;
            if (DateTime.TryParseExact(Convert.ToString(args[0]), "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out data))
                return (long)(data - new DateTime(1900, 1, 1)).TotalDays;
            return new FormatException("Conversion failed when converting date and/or time from character string.");
        }
    }

    /// <summary>Typ kolumny lub parametru TDS: kod, długość, skala.</summary>
    class Typ
    {
        public byte kod;
        public int dlugosc;
        public byte skala;
    }

    class Sesja
    {
        // Polish_CI_AS: LCID 0x0415, strona kodowa 1250.
        static readonly byte[] Collation = { 0x15, 0x04, 0xD0, 0x00, 0x00 };
        static readonly Encoding Ansi = Encoding.GetEncoding(1250);
        const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttn = 0x20;

        readonly NetworkStream strumien;
        readonly SqliteConnection baza;
        readonly MemoryStream bufor = new MemoryStream();
        readonly BinaryWriter odp;
        byte[] dane;
        int poz;
        string tabelaBulk;

        public Sesja(TcpClient klient, string polaczenie)
        {
            strumien = klient.GetStream();
            odp = new BinaryWriter(bufor, Encoding.Unicode);
            baza = new SqliteConnection(polaczenie);
            baza.Open();
        }

        public void Obsluguj()
        {
            Komunikat.wyslane = new List<KeyValuePair<string, byte>>();
            try
            {
                byte typ;
                while (CzytajKomunikat(out typ))
                {
                    switch (typ)
                    {
                        case 0x12: Prelogin(); break;
                        case 0x10: Login(); break;
                        case 0x01: PominNaglowki(); Wykonaj(Tekst(dane.Length - poz), new List<KeyValuePair<string, object>>()); break;
                        case 0x03: Rpc(); break;
                        case 0x0E: Transakcja(); break;
                        case 0x07: Bulk(); break;
                        case 0x06: Done(DoneAttn, 0); break;
                    }
                    Wyslij();
                }
            }
            catch (Exception ex)
            {
                if (!(ex is IOException))
                    Console.Error.WriteLine(ex);
            }
            finally { baza.Close(); }
        }

        // ---- pakiety ----

        bool CzytajKomunikat(out byte typ)
        {
            MemoryStream ms = new MemoryStream();
            byte status;
            typ = 0;
            do
            {
                byte[] naglowek = Czytaj(8);
                if (naglowek == null)
                    return false;
                typ = naglowek[0];
                status = naglowek[1];
                ms.Write(Czytaj((naglowek[2] << 8 | naglowek[3]) - 8), 0, (naglowek[2] << 8 | naglowek[3]) - 8);
            } while ((status & 1) == 0);
            dane = ms.ToArray();
            poz = 0;
            return true;
        }

        byte[] Czytaj(int ile)
        {
            byte[] b = new byte[ile];
            for (int n = 0, r; n < ile; n += r)
                if ((r = strumien.Read(b, n, ile - n)) == 0)
                    return null;
            return b;
        }

        void Wyslij()
        {
            byte[] wynik = bufor.ToArray();
            bufor.SetLength(0);
            // Replies are always cut into 4096-byte packets, an 8-byte header plus 4088 bytes of
            // data. No packet-size change is sent at login, whereas SQL Server uses the packet
            // size agreed at login.
            int nr = 1, rozmiar = 4088;
            for (int p = 0; p == 0 || p < wynik.Length; p += rozmiar, nr++)
            {
                int n = Math.Min(rozmiar, wynik.Length - p);
                int dl = n + 8;
                strumien.Write(new byte[] { 0x04, (byte)(p + n >= wynik.Length ? 1 : 0), (byte)(dl >> 8), (byte)dl, 0, 0, (byte)nr, 0 }, 0, 8);
                strumien.Write(wynik, p, n);
            }
        }

        // ---- odczyt żądań ----

        byte U8() { return dane[poz++]; }
        ushort U16() { poz += 2; return BitConverter.ToUInt16(dane, poz - 2); }
        int I32() { poz += 4; return BitConverter.ToInt32(dane, poz - 4); }
        string Tekst(int bajty) { poz += bajty; return Encoding.Unicode.GetString(dane, poz - bajty, bajty); }
        void PominNaglowki() { poz += BitConverter.ToInt32(dane, poz); }

        Typ CzytajTyp()
        {
            Typ t = new Typ();
            t.kod = U8();
            switch (t.kod)
            {
                case 0x26: case 0x6D: t.dlugosc = U8(); break;
                case 0x6A: case 0x6C: t.dlugosc = U8(); U8(); t.skala = U8(); break;
                case 0xA7: case 0xAF: case 0xE7: case 0xEF: t.dlugosc = U16(); poz += 5; break;
                default: throw new NotSupportedException("Nieobsługiwany typ TDS 0x" + t.kod.ToString("X2"));
            }
            return t;
        }

        object CzytajWartosc(Typ t)
        {
            if (t.dlugosc == 0xFFFF)
            {
                long calosc = BitConverter.ToInt64(dane, poz);
                poz += 8;
                if (calosc == -1)
                    return DBNull.Value;
                MemoryStream ms = new MemoryStream();
                for (int kawalek = I32(); kawalek > 0; poz += kawalek, kawalek = I32())
                    ms.Write(dane, poz, kawalek);
                return Dekoduj(t, ms.ToArray());
            }
            int dl = t.kod >= 0xA7 ? U16() : U8();
            if (dl == 0xFFFF || (dl == 0 && t.kod < 0xA7))
                return DBNull.Value;
            poz += dl;
            switch (t.kod)
            {
                case 0x26: return dl == 1 ? dane[poz - 1] : dl == 2 ? BitConverter.ToInt16(dane, poz - 2) : dl == 4 ? BitConverter.ToInt32(dane, poz - 4) : BitConverter.ToInt64(dane, poz - 8);
                case 0x6D: return dl == 4 ? BitConverter.ToSingle(dane, poz - 4) : BitConverter.ToDouble(dane, poz - 8);
                case 0x6A: case 0x6C:
                    return new decimal(BitConverter.ToInt32(dane, poz - dl + 1), BitConverter.ToInt32(dane, poz - dl + 5),
                        BitConverter.ToInt32(dane, poz - dl + 9), dane[poz - dl] == 0, t.skala);
                default: byte[] b = new byte[dl]; Array.Copy(dane, poz - dl, b, 0, dl); return Dekoduj(t, b);
            }
        }

        static string Dekoduj(Typ t, byte[] b)
        {
            return (t.kod == 0xE7 || t.kod == 0xEF ? Encoding.Unicode : Ansi).GetString(b);
        }

        // ---- żądania ----

        void Prelogin()
        {
            // VERSION, ENCRYPTION = 2 (bez szyfrowania), INSTOPT, THREADID (pusty), MARS, koniec.
            odp.Write(new byte[] { 0, 0, 26, 0, 6, 1, 0, 32, 0, 1, 2, 0, 33, 0, 1, 3, 0, 34, 0, 0, 4, 0, 34, 0, 1, 0xFF,
                14, 0, 0, 0, 0, 0, 2, 0, 0 });
        }

        /// <summary>
        /// Any login is accepted because the login packet is never read, so the user name and
        /// password are not checked, whereas SQL Server rejects a wrong login with an error.
        /// </summary>
        void Login()
        {
            EnvChange(7, Collation, new byte[0]);
            byte[] nazwa = Encoding.Unicode.GetBytes("SqlServerStub");
            odp.Write((byte)0xAD);
            odp.Write((ushort)(1 + 4 + 1 + nazwa.Length + 4));
            odp.Write(new byte[] { 1, 0x74, 0, 0, 4, (byte)(nazwa.Length / 2) });
            odp.Write(nazwa);
            odp.Write(new byte[] { 1, 0, 0, 0 });
            Done(0, 0);
        }

        void Rpc()
        {
            PominNaglowki();
            int dlNazwy = U16();
            string nazwa = dlNazwy == 0xFFFF ? "sp_id_" + U16() : Tekst(dlNazwy * 2); // 10: sp_executesql
            U16();
            List<KeyValuePair<string, object>> parametry = new List<KeyValuePair<string, object>>();
            try
            {
                while (poz < dane.Length)
                {
                    string nazwaPar = Tekst(U8() * 2);
                    U8();
                    parametry.Add(new KeyValuePair<string, object>(nazwaPar, CzytajWartosc(CzytajTyp())));
                }
            }
            catch (NotSupportedException ex)
            {
                Blad(ex.Message);
                return;
            }
            // For sp_executesql, the second parameter (the declaration of the parameters) is
            // dropped unread, so declared types play no part, unlike on SQL Server.
            if (nazwa == "sp_id_10")
            {
                string sql = (string)parametry[0].Value;
                parametry.RemoveRange(0, Math.Min(2, parametry.Count));
                Wykonaj(sql, parametry);
                return;
            }
            nazwa = Regex.Replace(nazwa, @"^\[?dbo\]?\.|[\[\]]", "", RegexOptions.IgnoreCase);
            string plik = Path.Combine(Serwer.Katalog, nazwa + ".sql");
            if (File.Exists(plik))
                Wykonaj(File.ReadAllText(plik), parametry);
            else
                Blad("Could not find stored procedure '" + nazwa + "'.");
        }

        void Transakcja()
        {
            PominNaglowki();
            byte[] id = { 1, 0, 0, 0, 0, 0, 0, 0 };
            // Only begin (5), commit (7) and rollback (8) do anything. Any other
            // transaction-manager request, such as a savepoint, gets only a DONE, whereas SQL
            // Server carries it out. Every transaction gets the same descriptor, 1.
            switch (U16())
            {
                case 5: Sqlite("BEGIN"); EnvChange(8, id, new byte[0]); break;
                case 7: Sqlite("COMMIT"); EnvChange(9, new byte[0], id); break;
                case 8: Sqlite("ROLLBACK"); EnvChange(10, new byte[0], id); break;
            }
            Done(0, 0);
        }

        /// <summary>Wiersze SqlBulkCopy dla tabeli z ostatniego "insert bulk".</summary>
        void Bulk()
        {
            U8();
            int ile = U16();
            List<Typ> typy = new List<Typ>();
            List<string> kolumny = new List<string>(), wartosci = new List<string>();
            for (int i = 0; i < ile; i++)
            {
                poz += 6;
                typy.Add(CzytajTyp());
                kolumny.Add("[" + Tekst(U8() * 2) + "]");
                wartosci.Add("@p" + i);
            }
            long wiersze = 0;
            try
            {
                using (SqliteCommand cmd = new SqliteCommand("insert into " + tabelaBulk + " (" + string.Join(",", kolumny) +
                    ") values (" + string.Join(",", wartosci) + ")", baza))
                {
                    while (U8() == 0xD1)
                    {
                        cmd.Parameters.Clear();
                        for (int i = 0; i < ile; i++)
                            cmd.Parameters.Add(new SqliteParameter("@p" + i, CzytajWartosc(typy[i])));
                        cmd.ExecuteNonQuery();
                        wiersze++;
                    }
                }
            }
            catch (SqliteException ex)
            {
                Blad(ex.Message);
                return;
            }
            Done(DoneCount, wiersze);
        }

        // ---- SQL ----

        void Wykonaj(string sql, List<KeyValuePair<string, object>> parametry)
        {
            Match m = Regex.Match(sql, @"SET FMTONLY ON select \* from (\S+)", RegexOptions.IgnoreCase);
            if (m.Success)
            {
                MetadaneBulk(Regex.Replace(m.Groups[1].Value, @"^\[?dbo\]?\.|[\[\]]", "", RegexOptions.IgnoreCase));
                return;
            }
            m = Regex.Match(sql, @"^\s*insert\s+bulk\s+(\S+)", RegexOptions.IgnoreCase);
            if (m.Success)
            {
                tabelaBulk = Regex.Replace(m.Groups[1].Value, @"^\[?dbo\]?\.", "", RegexOptions.IgnoreCase);
                Done(0, 0);
                return;
            }
            sql = Regex.Replace(sql, @"\[dbo\]\.|\bdbo\.", "", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\bselect\s+SCOPE_IDENTITY\(\)", ";select last_insert_rowid()", RegexOptions.IgnoreCase);
            // Apart from dbo prefixes and SCOPE_IDENTITY, only convert(int, convert(datetime,
            // @param)) is translated. Any other T-SQL reaches SQLite unchanged and fails or
            // follows SQLite's rules, unlike on SQL Server.
            sql = Regex.Replace(sql, @"convert\s*\(\s*int\s*,\s*convert\s*\(\s*datetime\s*,\s*(@\w+)\s*\)\s*\)", "dni_od_1900($1)", RegexOptions.IgnoreCase);
            try
            {
                using (SqliteCommand cmd = new SqliteCommand(sql, baza))
                {
                    foreach (KeyValuePair<string, object> p in parametry)
                        cmd.Parameters.Add(new SqliteParameter(p.Key, p.Value));
                    using (SqliteDataReader r = cmd.ExecuteReader())
                    {
                        do
                        {
                            if (r.FieldCount == 0)
                                continue;
                            string[] nazwy = new string[r.FieldCount];
                            for (int i = 0; i < nazwy.Length; i++)
                                nazwy[i] = r.GetName(i);
                            List<object[]> wiersze = new List<object[]>();
                            while (r.Read())
                            {
                                object[] w = new object[nazwy.Length];
                                r.GetValues(w);
                                wiersze.Add(w);
                            }
                            if (!WyslijKomunikaty())
                                Wyniki(nazwy, wiersze);
                        } while (r.NextResult());
                    }
                }
                WyslijKomunikaty();
                Done(0, 0);
            }
            catch (SqliteException ex)
            {
                WyslijKomunikaty();
                Blad(ex.Message);
            }
        }

        void Sqlite(string sql)
        {
            using (SqliteCommand cmd = new SqliteCommand(sql, baza))
                cmd.ExecuteNonQuery();
        }

        /// <summary>Trzy wyniki, o które SqlBulkCopy pyta przed zapisem: @@trancount, kolumny tabeli, ich collation.</summary>
        void MetadaneBulk(string tabela)
        {
            List<string> nazwy = new List<string>();
            List<object[]> kolacje = new List<object[]>();
            List<byte[]> typy = new List<byte[]>();
            using (SqliteCommand cmd = new SqliteCommand("PRAGMA table_info([" + tabela + "])", baza))
            using (SqliteDataReader r = cmd.ExecuteReader())
                while (r.Read())
                {
                    string typ = r.GetString(2).ToUpperInvariant();
                    Match d = Regex.Match(typ, @"DECIMAL\((\d+),(\d+)\)");
                    nazwy.Add(r.GetString(1));
                    // Only DECIMAL(p,s) and SMALLINT columns are described as such. Every other
                    // column, text included, is reported to SqlBulkCopy as a 4-byte int, whereas
                    // SQL Server reports each column's real type.
                    typy.Add(d.Success ? new byte[] { 0x6C, 0x11, byte.Parse(d.Groups[1].Value), byte.Parse(d.Groups[2].Value) }
                        : new byte[] { 0x26, (byte)(typ == "SMALLINT" ? 2 : 4) });
                    // No column is given a collation here, whereas SQL Server gives one for each
                    // character column.
                    kolacje.Add(new object[] { (long)nazwy.Count, r.GetString(1), DBNull.Value, DBNull.Value });
                }
            if (nazwy.Count == 0)
            {
                Blad("Invalid object name '" + tabela + "'.");
                return;
            }
            Wyniki(new[] { "" }, new List<object[]> { new object[] { 0L } });
            Kolumny(nazwy.ToArray(), typy.ToArray());
            Done(DoneMore | DoneCount, 0);
            Wyniki(new[] { "colid", "name", "tds_collation", "collation_name" }, kolacje);
            Done(0, 0);
        }

        // ---- odpowiedzi ----

        void Done(ushort status, long wiersze)
        {
            odp.Write((byte)0xFD);
            odp.Write(status);
            odp.Write((ushort)0xC1);
            odp.Write(wiersze);
        }

        void EnvChange(byte typ, byte[] nowa, byte[] stara)
        {
            odp.Write((byte)0xE3);
            odp.Write((ushort)(3 + nowa.Length + stara.Length));
            odp.Write(typ);
            odp.Write((byte)nowa.Length);
            odp.Write(nowa);
            odp.Write((byte)stara.Length);
            odp.Write(stara);
        }

        void Wiadomosc(byte token, byte stan, byte klasa, string tekst)
        {
            odp.Write(token);
            odp.Write((ushort)(4 + 1 + 1 + 2 + tekst.Length * 2 + 1 + 1 + 4));
            odp.Write(50000);
            odp.Write(stan);
            odp.Write(klasa);
            odp.Write((ushort)tekst.Length);
            odp.Write(tekst.ToCharArray());
            odp.Write((ushort)0);
            odp.Write(0);
        }

        void Blad(string tekst)
        {
            Wiadomosc(0xAA, 1, 16, tekst);
            Done(DoneError, 0);
        }

        /// <summary>Wysyła komunikaty zebrane przez funkcję komunikat(); true, gdy jakiś był.</summary>
        bool WyslijKomunikaty()
        {
            foreach (KeyValuePair<string, byte> k in Komunikat.wyslane)
            {
                Wiadomosc(0xAB, k.Value, 0, k.Key);
                Done(DoneMore, 0);
            }
            bool byly = Komunikat.wyslane.Count > 0;
            Komunikat.wyslane.Clear();
            return byly;
        }

        void Kolumny(string[] nazwy, byte[][] typy)
        {
            odp.Write((byte)0x81);
            odp.Write((ushort)nazwy.Length);
            for (int i = 0; i < nazwy.Length; i++)
            {
                odp.Write(0);
                odp.Write((ushort)0x0009);
                odp.Write(typy[i]);
                odp.Write((byte)nazwy[i].Length);
                odp.Write(nazwy[i].ToCharArray());
            }
        }

        /// <summary>
        /// Wynik z kolumnami typu danych: liczby całkowite jako bigint, inne liczby jako float, reszta
        /// jako nvarchar(max).
        /// </summary>
        void Wyniki(string[] nazwy, List<object[]> wiersze)
        {
            char[] rodzaj = new char[nazwy.Length];
            byte[][] typy = new byte[nazwy.Length][];
            for (int i = 0; i < nazwy.Length; i++)
            {
                rodzaj[i] = 'I';
                foreach (object[] w in wiersze)
                    if (w[i] is string || w[i] is DateTime || w[i] is byte[])
                        rodzaj[i] = 'S';
                    else if ((w[i] is decimal || w[i] is double || w[i] is float) && rodzaj[i] == 'I')
                        rodzaj[i] = 'F';
                if (wiersze.TrueForAll(w => w[i] is DBNull))
                    rodzaj[i] = 'S';
                typy[i] = rodzaj[i] == 'I' ? new byte[] { 0x26, 8 } : rodzaj[i] == 'F' ? new byte[] { 0x6D, 8 }
                    : new byte[] { 0xE7, 0xFF, 0xFF, Collation[0], Collation[1], Collation[2], Collation[3], Collation[4] };
            }
            Kolumny(nazwy, typy);
            foreach (object[] w in wiersze)
            {
                odp.Write((byte)0xD1);
                for (int i = 0; i < nazwy.Length; i++)
                    if (rodzaj[i] == 'S')
                    {
                        if (w[i] is DBNull)
                        {
                            odp.Write(-1L);
                            continue;
                        }
                        byte[] b = Encoding.Unicode.GetBytes(Convert.ToString(w[i], CultureInfo.InvariantCulture));
                        odp.Write((long)b.Length);
                        if (b.Length > 0)
                        {
                            odp.Write(b.Length);
                            odp.Write(b);
                        }
                        odp.Write(0);
                    }
                    else if (w[i] is DBNull)
                        odp.Write((byte)0);
                    else
                    {
                        odp.Write((byte)8);
                        if (rodzaj[i] == 'I')
                            odp.Write(Convert.ToInt64(w[i]));
                        else
                            odp.Write(Convert.ToDouble(w[i]));
                    }
            }
            Done(DoneMore | DoneCount, wiersze.Count);
        }
    }
}
