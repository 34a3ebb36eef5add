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
            ";User ID=nethelper;Password=nethelper";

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
        /// returns the boxes' texts.
        /// </summary>
        public static List<string> Odpowiadaj(string przycisk, Action akcja)
        {
            List<string> komunikaty = new List<string>();
            bool koniec = false;
            Thread uzytkownik = new Thread(delegate()
            {
                while (!koniec)
                {
                    // Like a user, it reads the box a moment before it answers.
                    Thread.Sleep(300);
                    try
                    {
                        foreach (Form okno in new ArrayList(Application.OpenForms))
                            if (okno.GetType().Name == "MessageBoxForm" && okno.Visible)
                                okno.Invoke(new MethodInvoker(delegate
                                {
                                    if (okno.DialogResult != DialogResult.None)
                                        return;
                                    komunikaty.Add((string)okno.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(okno));
                                    foreach (Control c in okno.Controls)
                                        if (c.Text == przycisk)
                                            ((Button)c).PerformClick();
                                }));
                    }
                    catch (Exception)
                    {
                        // The box closed or the list changed while it was read: look again.
                    }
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
