/*
 * Static helpers for a Windows Forms app: one turns a date string into an integer day number by
 * asking SQL Server to do the conversion, and the others show modal message boxes with fixed
 * captions and icons. The date conversion opens a new connection from the shared connection string
 * on every call and reports SQL errors through the message-box helper.
 */
using System;
using System.Data.SqlClient;
using System.Windows.Forms;
using System.Data;

namespace NetHelper
{
    #region Funkcje pomocnicze
    
    public class NetHelperFunction
    {
        public static int ConvertDateToClarion(string date)
        {
            try
            {
                SqlConnection sqlConn = new SqlConnection(NetHelperGlo.connectionString);

                // SQL Server's int conversion of a datetime gives whole days since 1900-01-01, and
                // 36163 is then added to that count.
                string sqlString = "select convert(int,CONVERT(datetime,@date)) + 36163";
                SqlCommand cmd = new SqlCommand(sqlString, sqlConn);
                cmd.Parameters.Add("date", SqlDbType.VarChar, 10);
                // Hyphens are stripped, so input like yyyy-mm-dd becomes the compact yyyymmdd
                // form, which fits the 10-character parameter.
                cmd.Parameters["date"].Value = date.Replace("-", "");

                sqlConn.Open();
                int ret = Convert.ToInt32(cmd.ExecuteScalar());
                sqlConn.Close();
                return ret;
            }
            catch (SqlException ex)
            {
                // wyświetl komunikat o błędzie
                Blad(ex.Message);
                Blad("Wystąpił problem podczas konwersji daty.");
                // Only SqlException is caught; a null date or any other exception propagates to
                // the caller instead of yielding 0.
                return 0;
            }
        }

        public static void Blad(string tekst)
        {
            MessageBox.Show(tekst, "WF-Fakir: Komunikat", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
        }

        public static DialogResult Pytanie(string pytanie)
        {
            // The caller gets OK or Cancel back and must compare against DialogResult.OK itself.
            return MessageBox.Show(pytanie, "WF-Fakir: Pytanie", MessageBoxButtons.OKCancel, MessageBoxIcon.Question);
        }

        public static void Informacja(string tekst)
        {
            MessageBox.Show(tekst, "WF-Fakir: Informacja", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        public static void InformacjaMag(string tekst)
        {
            MessageBox.Show(tekst, "WF-Mag: Informacja", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }
    #endregion
}
