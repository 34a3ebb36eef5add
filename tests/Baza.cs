using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using NetHelper;
using SqlServerStub;

namespace NetHelper.Tests
{
    /// <summary>
    /// The SQL Server stand-in, started once on a free loopback port with a new database.
    /// </summary>
    static class Baza
    {
        public static readonly string Polaczenie = "Data Source=127.0.0.1," +
            Serwer.Uruchom(0, Path.Combine(Path.GetTempPath(), "NetHelperTests-" + Guid.NewGuid() + ".db")) +
            ";User ID=fakir;Password=fakir";

        public static object Skalar(string sql)
        {
            using (SqlConnection cn = new SqlConnection(Polaczenie))
            {
                cn.Open();
                return new SqlCommand(sql, cn).ExecuteScalar();
            }
        }

        /// <summary>
        /// Runs the action while a user answers each message box it shows with the given button;
        /// returns the boxes as "caption: text".
        /// </summary>
        public static List<string> Odpowiadaj(string przycisk, Action akcja)
        {
            List<string> komunikaty = new List<string>();
            bool koniec = false;
            Thread uzytkownik = new Thread(delegate()
            {
                while (!koniec)
                {
                    Thread.Sleep(50);
                    ArrayList okna;
                    try
                    {
                        okna = new ArrayList(Application.OpenForms);
                    }
                    catch (Exception)
                    {
                        continue;
                    }
                    foreach (Form okno in okna)
                        if (okno != null && okno.GetType().Name == "MessageBoxForm" && okno.Visible)
                            okno.Invoke(new MethodInvoker(delegate
                            {
                                if (!okno.Visible)
                                    return;
                                komunikaty.Add(okno.Text + ": " + okno.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(okno));
                                foreach (Control c in okno.Controls)
                                    if (c.Text == przycisk)
                                        ((Button)c).PerformClick();
                            }));
                }
            });
            uzytkownik.Start();
            try
            {
                akcja();
            }
            finally
            {
                koniec = true;
                uzytkownik.Join();
            }
            return komunikaty;
        }
    }
}
