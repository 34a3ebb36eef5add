/*
 * Runs long SQL Server operations for a WinForms host on worker threads while a wait dialog is
 * shown. The operations are: running AZ_MagikTransferDokMaga to create an import transaction,
 * running a named procedure on each selected document of that transaction, writing a procedure's
 * XML result to a file, and loading such a file or a shared database into
 * IMP_KUP_ZAKUP_SPRZEDAZ_INTER. Each Start method creates its dialog, starts a worker, shows the
 * dialog and then returns a value the worker left in a static field. Workers report progress
 * through the dialog setters and SQL InfoMessage events. The posting step reads idTransakcjiImp,
 * GloidUzytkownika and GloIdFirmy, and only executeEksport sets them, so StartEksport has to run
 * before StartDekretacja. The Cichy methods repeat the file export and import with no dialog, no
 * messages and no change to czy_operacja_ok.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Windows.Forms;
using System.Threading;


using System.Xml;
using System.IO;
using System.Data;
using System.Globalization;

namespace NetHelper
{
    /// <summary>
    /// Every member is static, so these fields pass results and context from worker threads back to
    /// the Start methods, and from one operation to the next. For example, the transaction id made
    /// by the export is later used by the posting step.
    /// </summary>
    public class NetHelper
    {
        /// <summary>
        /// Shared success flag set true by the Start methods and false by the import and export
        /// workers on error; the Start methods return it after their dialog closes.
        /// </summary>
        public static bool czy_operacja_ok = true;
        /// <summary>
        /// Result of StartImportKupZakupSprzedazInter: 0 when czy_operacja_ok was still true after
        /// the workers finished, 1 otherwise.
        /// </summary>
        public static int status_bledu = 0;
        /// <summary>
        /// Dialog for StartEksport and StartZapiszXmlMagZakupSprzedazInter; the workers change its
        /// label through SetMsgLabel and close it with HideWaitDialog.
        /// </summary>
        private static WaitDialogEksport waitEksport;
        /// <summary>
        /// Two-label dialog for the import Start methods; UpdateProgressEksport2 fills both labels
        /// from a server message split on '|'.
        /// </summary>
        private static WaitDialogEksport2 waitEksport2;
        /// <summary>
        /// Posting dialog, built around the worker thread; it receives the progress percentage, the
        /// "n z total" counter and the current document number, and closes when ShouldCloseNow is
        /// set.
        /// </summary>
        private static WaitDialogDekretacja waitDekr;
        /// <summary>
        /// Reassigned by each worker that opens a connection. GetIloscDok runs on the cn that
        /// executeDekretacja has just opened. The file import runs its final procedure on the cn it
        /// opened for the header insert.
        /// </summary>
        public static SqlConnection cn;
        public static string xml;
        /// <summary>
        /// Scalar result of AZ_MagikTransferDokMaga, or 0 after any export error; StartEksport
        /// returns it and executeDekretacja selects documents by it.
        /// </summary>
        public static int idTransakcjiImp;
        /// <summary>
        /// Scalar result of pr_imp_TransferKupZakupSprzedazInter; the database import passes it on
        /// as id_daty to the merge procedure.
        /// </summary>
        public static int id_daty_imp; 
        /// <summary>
        /// Copied from the export arguments by executeEksport; executeDekretacja uses it to pick
        /// the user's marked documents.
        /// </summary>
        public static int GloidUzytkownika;
        /// <summary>
        /// Copied from the export arguments by executeEksport; executeDekretacja passes it as
        /// id_firmy to the posting procedure.
        /// </summary>
        public static int GloIdFirmy;
        /// <summary>
        /// Header of the file being imported: company name, NIP and export date read from
        /// INFO_EKSPORTU.
        /// </summary>
        public static ListInfoKup infoKup;
        /// <summary>
        /// The position currently being filled from the attributes of one element; a new object is
        /// created for each element, so the list holds separate records.
        /// </summary>
        public static ListPozycjaKup pozKup;

        /// <summary>
        /// Buffer for SqlBulkCopy. The file imports replace it with an eight-column table;
        /// PopulateDataTable fills it by column index and WriteToDatabase empties it.
        /// </summary>
        public static DataTable dataTable = new DataTable();
        /// <summary>
        /// Number of rows added to dataTable since the last bulk copy. Flush compares it with
        /// 10000, and WriteToDatabase resets it to 0.
        /// </summary>
        public static int recordCount = 0;
        /// <summary>
        /// Starts executeEksport on a new thread and shows the modal dialog until the worker hides
        /// it. Returns the new transaction id, or 0 when the export threw. The dialog is assigned
        /// before t.Start so that the worker's calls on waitEksport reach this dialog and not an
        /// older one.
        /// </summary>
        public static int StartEksport(int idUzytkownika, int idFirmy, int rodzWsp, int ustawZnacznikKsiegowania, int pominZaksiegowane)
        {
            Thread t = new Thread(delegate()
            {
                executeEksport( idUzytkownika,  idFirmy,  rodzWsp,  ustawZnacznikKsiegowania,  pominZaksiegowane);
            });
            waitEksport = new WaitDialogEksport();
            t.Start();
            waitEksport.ShowDialog();
            return idTransakcjiImp;
        }
        /// <summary>
        /// Starts executeDekretacja on a new thread and shows the posting dialog; it returns
        /// nothing. The caller has to run StartEksport first so that idTransakcjiImp,
        /// GloidUzytkownika and GloIdFirmy hold that export's values.
        /// </summary>
        public static void StartDekretacja(string nazwaProc, int idMkZrDanych, int idAktywnegoSchematu, int idTransMK, 
            int today, int daneLataObrotowe, int daneDataOkresu,int daneDataBiezaca)
        {
            Thread t = new Thread(delegate()
            {
                executeDekretacja(nazwaProc, idMkZrDanych, idAktywnegoSchematu, idTransMK, today, daneLataObrotowe, daneDataOkresu,daneDataBiezaca);
            });
            // The dialog gets the thread before it starts; executeDekretacja closes the dialog
            // from its finally block, including after an early return.
            waitDekr = new WaitDialogDekretacja(t);
            t.Start();

            waitDekr.ShowDialog();
        }

        /// <summary>
        /// Writes the XML export to filePath on a thread-pool thread and returns false when the
        /// procedure or the file write failed.
        /// </summary>
        public static Boolean StartZapiszXmlMagZakupSprzedazInter(string filePath,int data,int id_uzytkownika, int id_firmy)
        {
            // Reset before the worker starts, because the workers only ever set the flag to false.
            czy_operacja_ok = true;
            //Praca w tle
            using (waitEksport = new WaitDialogEksport())
            {
                // The worker sets the same label and hides the dialog itself on both its success
                // path and its SQL-error path.
                ThreadPool.QueueUserWorkItem(o => executeZapiszXmlMagZakupSprzedazInter(filePath,data,id_uzytkownika, id_firmy));
                waitEksport.SetMsgLabel("Trwa tworzenie pliku...");
                waitEksport.ShowWaitDialog();
            }
            return czy_operacja_ok;
        }

        /// <summary>
        /// Imports an XML file on a thread-pool thread and returns false if any exception occurred
        /// while reading it or writing it to the database.
        /// </summary>
        public static Boolean StartImportMagZakupSprzedazInterPlikXml(int id_firmy, int id_mk_zrdanych, int id_uzytkownika, string filePath)
        {
            czy_operacja_ok = true;
            //Praca w tle
            using (waitEksport2 = new WaitDialogEksport2())
            {
                // The lambda hides the dialog after the worker returns, on success or failure,
                // because executeImportMagZakupSprzedazInterPlik never hides it itself.
                ThreadPool.QueueUserWorkItem(o => { executeImportMagZakupSprzedazInterPlik(id_firmy, id_mk_zrdanych, id_uzytkownika, filePath); waitEksport2.HideWaitDialog(); });
                waitEksport2.SetMsgLabel2("Trwa buforowanie danych...");
                waitEksport2.ShowDialog();
            }
            return czy_operacja_ok;
        }
        /// <summary>
        /// Imports from the shared database for export date data_eksportu on a new thread; returns
        /// false when an SQL error was caught.
        /// </summary>
        public static Boolean StartImportMagZakupSprzedazInterBaza(int id_firmy, int id_mk_zrdanych, int id_uzytkownika, int data_eksportu)
        {
            czy_operacja_ok = true;
            //Praca w tle
            
            using (waitEksport2 = new WaitDialogEksport2())
            {
               
                Thread t = new Thread(delegate()
                {
                    executeImportMagZakupSprzedazInterBaza(id_firmy, id_mk_zrdanych, id_uzytkownika, data_eksportu);
                    // Hiding the dialog here, after the worker returns, covers both outcomes; the
                    // worker itself only changes labels.
                    waitEksport2.HideWaitDialog();
                });

                // Set before the thread starts; later server messages and worker labels replace
                // this text.
                waitEksport2.SetMsgLabel2("Trwa buforowanie danych...");
                t.Start();
                waitEksport2.ShowWaitDialog();
            }
            return czy_operacja_ok;
        }

        /// <summary>
        /// Database import in two steps on one connection. pr_imp_TransferKupZakupSprzedazInter
        /// returns an id, stored in id_daty_imp, and AZ_MagikKupZakupSprzedazInterZImpDoKup then
        /// receives that id as id_daty. Also called once per source by
        /// executeStartImportKupZakupSprzedazInter. An SqlException clears czy_operacja_ok and
        /// shows the message; the caller closes the dialog.
        /// </summary>
        private static void executeImportMagZakupSprzedazInterBaza(int id_firmy, int id_mk_zrdanych, int id_uzytkownika, int data_eksportu)
        {
            try
            {
                string WyborEksportu = "pr_imp_TransferKupZakupSprzedazInter";
                cn = new SqlConnection(NetHelperGlo.connectionString);
                // Server messages from both procedures are expected as "label1|label2" and go to
                // the two labels of waitEksport2.
                cn.InfoMessage += new SqlInfoMessageEventHandler(conn_InfoMessageEksport2);
                SqlCommand cmd = new SqlCommand(WyborEksportu);

                // A timeout of 0 lets the procedure run with no time limit; the same setting is
                // used on every command in this class.
                cmd.CommandTimeout = 0;
                cmd.Parameters.Add("dataEksportu", System.Data.SqlDbType.Int);
                cmd.Parameters["dataEksportu"].Value = data_eksportu;

                cmd.Parameters.Add("idFirmy", System.Data.SqlDbType.Int);
                cmd.Parameters["idFirmy"].Value = id_firmy;

                cmd.Parameters.Add("idUzytkownika", System.Data.SqlDbType.Int);
                cmd.Parameters["idUzytkownika"].Value = id_uzytkownika;
               
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Connection = cn;
                cn.Open();
                // The first procedure's scalar has to reach id_daty_imp before cmd2 is built,
                // because cmd2 reads it as its id_daty parameter.
                id_daty_imp = Convert.ToInt32(cmd.ExecuteScalar());
               
                waitEksport2.SetMsgLabel2("Trwa aktualizacja danych...");
                string WyborEksp2 = "AZ_MagikKupZakupSprzedazInterZImpDoKup";
                SqlCommand cmd2 = new SqlCommand(WyborEksp2);
                cmd2.CommandTimeout = 0;

                cmd2.Parameters.Add("id_daty", System.Data.SqlDbType.Int);
                cmd2.Parameters["id_daty"].Value = id_daty_imp;

                cmd2.Parameters.Add("id_firmy", System.Data.SqlDbType.Int);
                cmd2.Parameters["id_firmy"].Value = id_firmy;

                cmd2.Parameters.Add("id_mk_zrdanych", System.Data.SqlDbType.Int);
                cmd2.Parameters["id_mk_zrdanych"].Value = id_mk_zrdanych;

                cmd2.Parameters.Add("id_uzytkownika", System.Data.SqlDbType.Int);
                cmd2.Parameters["id_uzytkownika"].Value = id_uzytkownika;

                cmd2.CommandType = CommandType.StoredProcedure;
                cmd2.Connection = cn;
           
                // Runs on the connection that is still open from the first procedure, so no second
                // connection is opened.
                cmd2.ExecuteNonQuery();
              
                cn.Close();
              
                waitEksport2.SetMsgLabel2("Operacja zakończona sukcesem.");
            }catch (SqlException ex)
            {
                czy_operacja_ok = false;
                NetHelperFunction.Informacja(ex.Message);
            }
        }

        /// <summary>
        /// Imports every source that is linked to configuration window id_kup_konfig_okno with
        /// STATUS = 1, using data as the export date for database sources. Returns 0 when every
        /// source succeeded and 1 when one failed; sources after a failed one are not imported.
        /// </summary>
        public static int StartImportKupZakupSprzedazInter(int id_kup_konfig_okno,int data)
        {
            czy_operacja_ok = true;
            //Praca w tle

            using (waitEksport2 = new WaitDialogEksport2())
            {

                Thread t = new Thread(delegate()
                {
                    executeStartImportKupZakupSprzedazInter(id_kup_konfig_okno, data);
                });

                t.Start();
                waitEksport2.ShowWaitDialog();
            }
            // For example, a failed second source leaves czy_operacja_ok false, so the method
            // returns 1.
            status_bledu = czy_operacja_ok ? 0 : 1;
            return status_bledu;
        }

        /// <summary>
        /// Reads the source list of the window and imports each row in reader order. Each source is
        /// loaded either by the database import or by the file import, and both of them report
        /// failure only through czy_operacja_ok. An SqlException from the list query clears the
        /// flag, hides the dialog and shows the message.
        /// </summary>
        private static void executeStartImportKupZakupSprzedazInter(int id_kup_konfig_okno, int data)
        {
            try
            {
                cn = new SqlConnection(NetHelperGlo.connectionString);
                cn.Open();
                string query = "select ko.ID_UZYTKOWNIKA" +
                                              ",ko.ID_FIRMY"+
	                                          ",ki.ID_ZRODLA_DANYCH"+
	                                          ",ki.SCIEZKA_PLIKU"+
	                                          ",zr.CZY_WSPOLNA_BAZA"+
                                              ",zr.NAZWA" +
                                       " from KUP_KONFIG_OKNO ko " +
	                                       "inner join KUP_KONFIG_IMPORT ki on ko.ID_KUP_KONFIG_OKNO = ki.ID_KUP_KONFIG_OKNO and ki.STATUS = 1 "+
	                                       "inner join MK_ZRDANYCH zr on ki.ID_ZRODLA_DANYCH = zr.ID_MK_ZRDANYCH "+
                                        "where ko.ID_KUP_KONFIG_OKNO = @id_kup_konfig_okno";
                SqlCommand cmd = new SqlCommand(query);
                cmd.CommandTimeout = 0;

                cmd.Parameters.Add("id_kup_konfig_okno", System.Data.SqlDbType.Int);
                cmd.Parameters["id_kup_konfig_okno"].Value = id_kup_konfig_okno;

                cmd.Connection = cn;

                // CloseConnection makes dr.Close also close the connection opened above. The
                // imports in the loop replace the static cn with their own connections, so
                // dr.Close is what closes this first one.
                SqlDataReader dr = cmd.ExecuteReader(CommandBehavior.CloseConnection);
                while (dr.Read())
                {
                    // The indexes follow the select list: user, company, source id, file path,
                    // shared-database flag, source name.
                    ListaZrDoImportu zrDoImportu = new ListaZrDoImportu(Convert.ToInt32(dr[0]), Convert.ToInt32(dr[1]), Convert.ToInt32(dr[2])
                       , dr[3].ToString(), Convert.ToInt32(dr[4]), dr[5].ToString());

                    // The source name goes on the first label so the user can see which source is
                    // in progress.
                    waitEksport2.SetMsgLabel1(zrDoImportu.zrNazwa);
                    waitEksport2.SetMsgLabel2("Trwa buforowanie danych...");
                    // A flag of 1 selects the database import with data as its export date; any
                    // other value reads the file at SCIEZKA_PLIKU, which carries its own export
                    // date.
                    if (zrDoImportu.czyWspolnaBaza == 1)
                        executeImportMagZakupSprzedazInterBaza(zrDoImportu.idFirmy, zrDoImportu.idZrDanych, zrDoImportu.idUzytkownika, data);
                    else
                        executeImportMagZakupSprzedazInterPlik(zrDoImportu.idFirmy, zrDoImportu.idZrDanych, zrDoImportu.idUzytkownika, zrDoImportu.sciezkaPlik);

                    // StartImportKupZakupSprzedazInter reset the flag to true, so a false value
                    // here means this source or an earlier one failed. The dialog is hidden before
                    // the loop ends early.
                    if (czy_operacja_ok == false)
                    {
                        waitEksport2.HideWaitDialog();
                        break;
                    }

                }
                dr.Close();
                // On success the dialog is hidden once, after all sources; on failure it was
                // already hidden before the break.
                if (czy_operacja_ok == true)
                    waitEksport2.HideWaitDialog();
    
            }
            catch (SqlException ex)
            {
                czy_operacja_ok = false;
                waitEksport2.HideWaitDialog();
                NetHelperFunction.Informacja(ex.Message);
            }
        }


        /// <summary>
        /// Runs AZ_MagikTransferDokMaga with the five arguments and keeps its scalar result as
        /// idTransakcjiImp. User and company are stored first for the later posting step. Any
        /// exception sets the id to 0, hides the dialog and shows the message, so StartEksport then
        /// returns 0.
        /// </summary>
        private static void executeEksport(int idUzytkownika, int idFirmy, int rodzWsp, int ustawZnacznikKsiegowania, int pominZaksiegowane)
        {
            try
            {
                GloidUzytkownika = idUzytkownika;
                GloIdFirmy = idFirmy;
                string WyborEksportu = "AZ_MagikTransferDokMaga";
                cn = new SqlConnection(NetHelperGlo.connectionString);
                SqlCommand cmd = new SqlCommand(WyborEksportu);
                cmd.CommandTimeout = 0;
                cmd.Parameters.Add("id_uzytkownika", System.Data.SqlDbType.Int);
                cmd.Parameters["id_uzytkownika"].Value = idUzytkownika;

                cmd.Parameters.Add("id_firmy", System.Data.SqlDbType.Int);
                cmd.Parameters["id_firmy"].Value = idFirmy;

                cmd.Parameters.Add("rodz_wsp", System.Data.SqlDbType.Int);
                cmd.Parameters["rodz_wsp"].Value = rodzWsp;

                cmd.Parameters.Add("ustaw_znacznik_ksiegowania", System.Data.SqlDbType.Int);
                cmd.Parameters["ustaw_znacznik_ksiegowania"].Value = ustawZnacznikKsiegowania;

                cmd.Parameters.Add("pomin_zaksiegowane", System.Data.SqlDbType.Int);
                cmd.Parameters["pomin_zaksiegowane"].Value = pominZaksiegowane;

                // With this setting, server errors of low severity arrive as InfoMessage events
                // and not as an SqlException. They show up on the dialog label and do not make the
                // export fail.
                cn.FireInfoMessageEventOnUserErrors = true;
                // Each message text goes to the dialog label while the procedure runs.
                cn.InfoMessage += new SqlInfoMessageEventHandler(conn_InfoMessageEksport);
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Connection = cn;
                cn.Open();
                idTransakcjiImp = Convert.ToInt32(cmd.ExecuteScalar());
                cn.Close();
                // Hidden only after the id is stored, so StartEksport, which returns when the
                // dialog closes, returns this id.
                waitEksport.HideWaitDialog();
            }
            catch (Exception ex)
            {
                idTransakcjiImp = 0;
                waitEksport.HideWaitDialog();
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Runs procedure nazwaProc once for each selected document of transaction idTransakcjiImp.
        /// A single command is reused and only imp_id_dokumentu changes between calls. Progress is
        /// shown against the total from GetIloscDok. An SqlException shows a message and ends the
        /// posting; the finally block closes the connection and the dialog on every path.
        /// </summary>
        private static void executeDekretacja(string nazwaProc, int idMkZrDanych, int idAktywnegoSchematu, int idTransMK, 
            int today, int daneLataObrotowe, int daneDataOkresu, int daneDataBiezaca)
        {
            
            try
            {

                cn = new SqlConnection(NetHelperGlo.connectionString);
                cn.Open();

                int ilosc = 0;
                // The total is counted with the same filters as the select below (transaction,
                // user's marks in browsers 201 to 204), plus the source id, so the progress bar
                // reaches 100 when every selected document is posted. With no documents counted
                // (another source, or an SQL error) nothing is posted.
                int iloscDok = GetIloscDok(idTransakcjiImp, idMkZrDanych, GloidUzytkownika);
                if (iloscDok == 0)
                    return;

                // Only the document id and number are used afterwards; the other two selected
                // columns are read by position but not stored.
                string query = @"select ID_DOKUMENTU, NUMER_DOKUMENTU, RODZAJ_DOKUMENTU, ID_DOKUMENTU_ORYG
                                        from dbo.IMP_NAG_DOK where ID_TRANSAKCJI= @idTransImp and ID_DOKUMENTU_ORYG in
                                        (select ID_ELEMENTU from dbo.ZAZNACZENIE where ID_UZYTKOWNIKA= @idUzytkownika and ID_BROWSERA in (201,202,203,204))";

                SqlCommand cmdSelect = new SqlCommand(query);
                cmdSelect.CommandTimeout = 0;
                cmdSelect.Parameters.Add("idTransImp", System.Data.SqlDbType.Int);
                cmdSelect.Parameters["idTransImp"].Value = idTransakcjiImp;
                cmdSelect.Parameters.Add("idUzytkownika", System.Data.SqlDbType.Int);
                cmdSelect.Parameters["idUzytkownika"].Value = GloidUzytkownika;
                cmdSelect.Connection = cn;

                // The procedure name comes from the caller; all its parameters except
                // imp_id_dokumentu are fixed for the whole run.
                SqlCommand cmd = new SqlCommand(nazwaProc);

                cmd.CommandTimeout = 0;
                cmd.CommandType = CommandType.StoredProcedure;
            
                // Left without a value here; the loop sets it before each call.
                cmd.Parameters.Add("imp_id_dokumentu", System.Data.SqlDbType.Int);

                cmd.Parameters.Add("id_firmy", System.Data.SqlDbType.Int);
                cmd.Parameters["id_firmy"].Value = GloIdFirmy;

                cmd.Parameters.Add("id_mk_zrdanych", System.Data.SqlDbType.Int);
                cmd.Parameters["id_mk_zrdanych"].Value = idMkZrDanych;

                cmd.Parameters.Add("id_schematu", System.Data.SqlDbType.Int);
                cmd.Parameters["id_schematu"].Value = idAktywnegoSchematu;

                cmd.Parameters.Add("id_transakcji", System.Data.SqlDbType.Int);
                cmd.Parameters["id_transakcji"].Value = idTransMK; 

                cmd.Parameters.Add("data_transakcji", System.Data.SqlDbType.Int);
                cmd.Parameters["data_transakcji"].Value = today;

                cmd.Parameters.Add("id_lata_obrot", System.Data.SqlDbType.Int);
                cmd.Parameters["id_lata_obrot"].Value = daneLataObrotowe; 
                
                cmd.Parameters.Add("data_okresu", System.Data.SqlDbType.Int);
                cmd.Parameters["data_okresu"].Value = daneDataOkresu; 

                cmd.Parameters.Add("data_biezaca", System.Data.SqlDbType.Int);
                cmd.Parameters["data_biezaca"].Value = daneDataBiezaca;
                
                cmd.Parameters.Add("pomin_zaksiegowane", System.Data.SqlDbType.Int);
                // Passed as 0 on every call, unlike the export, where the caller chooses
                // pominZaksiegowane.
                cmd.Parameters["pomin_zaksiegowane"].Value = 0;  
             
                cmd.Connection = cn;

                // The rows are read into a list and the reader is closed before any posting call,
                // so that cmd can run on the same connection.
                SqlDataReader dr = cmdSelect.ExecuteReader();
                List<ListaImpDok> listaImpDok = new List<ListaImpDok>();
                while (dr.Read())
                {
                    listaImpDok.Add(new ListaImpDok(Convert.ToInt32(dr[0]), dr[1].ToString()));                    
                }
                dr.Close();

                foreach (ListaImpDok imp_dok in listaImpDok)
                {                    
                    // Only the document id changes between calls; any other value set on cmd stays
                    // the same for all calls.
                    cmd.Parameters["imp_id_dokumentu"].Value = imp_dok.idImpDok;
                    cmd.ExecuteNonQuery();
                    ilosc++;
                    // The decimal division avoids the integer result 0 before the last document.
                    // For example, with iloscDok 3: 1/3*100 = 33.33 gives 33, 2/3 gives 66.67
                    // rounded to 67, and 3/3 gives 100. With iloscDok 8, the first document gives
                    // 12.5, which AwayFromZero rounds to 13.
                    waitDekr.SetProgressBarValue = Convert.ToInt32(decimal.Round(Convert.ToDecimal(ilosc) / Convert.ToDecimal(iloscDok) * 100, 0, MidpointRounding.AwayFromZero));
                    // For example, "2 z 3" after the second of three documents.
                    waitDekr.SetLabelIlosc = ilosc.ToString() + " z " + iloscDok.ToString();
                    waitDekr.SetLabelNrDok = imp_dok.numerDok;
                    
                }

            }
            catch (SqlException ex)
            {
                MessageBox.Show(ex.Message);
            }
            finally
            {
                // The finally block also runs after the early return when iloscDok is 0, so the
                // dialog closes in that case too.
                cn.Close();
                waitDekr.ShouldCloseNow = true;
            }
        }

        /// <summary>
        /// Runs pr_imp_TransferKupZakupSprzedazInter, stores its id in id_daty_imp, then runs
        /// pr_fk_ZapiszXmlMagZakupSprzedazInter on the same connection and copies its XML result
        /// into filePath. A failure in the XML or file step is caught inside: it clears the flag,
        /// shows the message, and the dialog is still hidden. An SQL error in the first step is
        /// handled by the outer catch.
        /// </summary>
        private static void executeZapiszXmlMagZakupSprzedazInter(string filePath, int data_eksportu, int id_uzytkownika, int id_firmy)
        {
            try
            {
                SqlConnection conn = new SqlConnection(NetHelperGlo.connectionString);
                string WyborEksportu = "pr_imp_TransferKupZakupSprzedazInter";
                SqlCommand cmd2 = new SqlCommand(WyborEksportu);
                cmd2.CommandTimeout = 0;

                cmd2.Parameters.Add("dataEksportu", System.Data.SqlDbType.Int);
                cmd2.Parameters["dataEksportu"].Value = data_eksportu;

                cmd2.Parameters.Add("idFirmy", System.Data.SqlDbType.Int);
                cmd2.Parameters["idFirmy"].Value = id_firmy;

                cmd2.Parameters.Add("idUzytkownika", System.Data.SqlDbType.Int);
                cmd2.Parameters["idUzytkownika"].Value = id_uzytkownika;

                cmd2.CommandType = CommandType.StoredProcedure;
                cmd2.Connection = conn;
                conn.Open();
                // The id is stored only in the shared field; the XML procedure gets user and
                // company but not this id.
                id_daty_imp = Convert.ToInt32(cmd2.ExecuteScalar());
  
                waitEksport.SetMsgLabel("Trwa tworzenie pliku...");
                // Built with conn, which is already open from the first procedure.
                SqlCommand cmd = new SqlCommand("[dbo].[pr_fk_ZapiszXmlMagZakupSprzedazInter]", conn);
                cmd.CommandTimeout = 0;
             
                cmd.Parameters.Add("id_uzytkownika", System.Data.SqlDbType.Int);
                cmd.Parameters["id_uzytkownika"].Value = id_uzytkownika;

                cmd.Parameters.Add("id_firmy", System.Data.SqlDbType.Int);
                cmd.Parameters["id_firmy"].Value = id_firmy;
                
                cmd.CommandType = CommandType.StoredProcedure;
                
               
                try
                {
                    // ExecuteXmlReader streams the procedure's result as XML, so the result has to
                    // be a single XML document and not ordinary rows.
                    using (XmlReader r = cmd.ExecuteXmlReader())
                    {
                        // create XmlWriter with settings to automatically close the underlying stream
                        // (so that we don't need to explicitly close things when we are done)
                        XmlWriterSettings ws = new XmlWriterSettings();
                        ws.CloseOutput = true;

                        // CloseOutput makes the writer close the file stream when it is disposed.
                        // File.Create truncates an existing file.
                        using (XmlWriter w = XmlWriter.Create(File.Create(filePath), ws))
                        {
                            // r is still at its start, so WriteNode copies the whole result to the
                            // file; true also writes attributes that come from defaults.
                            w.WriteNode(r, true);
                            w.Close();
                        }
                    }
                }
                catch (Exception e)
                {
                    // This clears the flag the same way an SQL error does, so the caller gets
                    // false for a file error too.
                    czy_operacja_ok = false;
                    MessageBox.Show(e.Message);
                }
                conn.Close();
                // The dialog is hidden even after a file error, since that is caught inside and
                // execution continues here.
                waitEksport.HideWaitDialog();
            }
            catch (SqlException ex)
            {
                czy_operacja_ok = false;
                waitEksport.HideWaitDialog();
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Reads the file in one pass. An INFO_EKSPORTU element inserts a header row in
        /// IMP_KUP_ZAKUP_SPRZEDAZ_INTER_DATA, and that row's identity becomes idDaty. Each element
        /// with attributes inside DANE_EKSPORTU becomes one position tagged with idDaty, and the
        /// positions are bulk-copied in batches. Then AZ_MagikKupZakupSprzedazInterZImpDoKup runs
        /// for idDaty. Any exception shows the message and clears the flag; batches already copied
        /// stay in the table.
        /// </summary>
        private static void executeImportMagZakupSprzedazInterPlik(int id_firmy, int id_mk_zrdanych, int id_uzytkownika,string filePath)
        {
            try
            {
                
                XmlReader xmlReader = XmlReader.Create(filePath);

                List<ListPozycjaKup> listPozKup = new List<ListPozycjaKup>();

                // Column order matters: PopulateDataTable writes by index 1 to 7, and index 0 is
                // the auto-increment column that the bulk copy does not map.
                dataTable = new DataTable("IMP_KUP_ZAKUP_SPRZEDAZ_INTER");
                dataTable.Columns.Add("ID_KUP_ZAKUP_SPRZEDAZ_INTER", typeof(System.Int32)).AutoIncrement = true;
                dataTable.Columns.Add("ID_DATY", typeof(System.Int32));
                dataTable.Columns.Add("ID_POZ_DOK_ROZCH", typeof(System.Int32));
                dataTable.Columns.Add("MAG_ID_DOKUMENTU_FS", typeof(System.Int32));
                dataTable.Columns.Add("MAG_ID_DOKUMENTU_FZ", typeof(System.Int32));
                dataTable.Columns.Add("MAG_ID_DOKUMENTU_WZ", typeof(System.Int32));
                dataTable.Columns.Add("WARTOSC_ROZCH_NETTO_ZAKUP", typeof(decimal));
                dataTable.Columns.Add("STATUS_KOSZTU", typeof(System.Int16));

                 // Positions read before any INFO_EKSPORTU element keep idDaty 0.
                 int idDaty = 0;
                while (xmlReader.Read())
                {
                    if (xmlReader.Name == "INFO_EKSPORTU")
                    {
                        // A new header object for each INFO_EKSPORTU, so values from an earlier
                        // header are not carried over.
                        infoKup = new ListInfoKup();
                        // The subtree reader only covers INFO_EKSPORTU and its children, so the
                        // search for NAZWA, NIP and DATA_EKSPORTU stops at the end of the header.
                        XmlReader xdata_exp = xmlReader.ReadSubtree();
                        while (xdata_exp.Read())
                        {
                            if (xdata_exp.NodeType == XmlNodeType.Element && xdata_exp.Name == "NAZWA")
                                infoKup.NAZWA_FIRMY = xdata_exp.ReadString();
                            if (xdata_exp.NodeType == XmlNodeType.Element && xdata_exp.Name == "NIP")
                                infoKup.NIP = xdata_exp.ReadString();
                            if (xdata_exp.NodeType == XmlNodeType.Element && xdata_exp.Name == "DATA_EKSPORTU")
                                infoKup.DATA_EKSPORTU = Convert.ToInt32(xdata_exp.ReadString());
                        }
                        // The insert and SCOPE_IDENTITY run in one batch, so the scalar returned
                        // is the identity of the row inserted here.
                        string query = "insert into IMP_KUP_ZAKUP_SPRZEDAZ_INTER_DATA\r\n"+
                                                      "(ID_FIRMY,ID_UZYTKOWNIKA,DATA_EKSPORTU,DATA_WYKONANIA,GODZINA_WYKONANIA,INFO)\r\n" +
                                                "values (@id_firmy,@id_uzytkownika,@data_eksportu,@data_wykonania,@godzina_wykonania,@info)\r\n" +
                                        "select SCOPE_IDENTITY()";

                        // This connection stays open after the header insert, and the merge
                        // procedure at the end runs on it. A second INFO_EKSPORTU opens another
                        // connection and inserts another header, and later positions take that new
                        // idDaty.
                        cn = new SqlConnection(NetHelperGlo.connectionString);
                        SqlCommand cmd = new SqlCommand(query, cn);
                        cmd.CommandTimeout = 0;

                        cmd.Parameters.Add("id_firmy", System.Data.SqlDbType.Int);
                        cmd.Parameters["id_firmy"].Value = id_firmy;

                        cmd.Parameters.Add("id_uzytkownika", System.Data.SqlDbType.Int);
                        cmd.Parameters["id_uzytkownika"].Value = id_uzytkownika;

                        cmd.Parameters.Add("data_eksportu", System.Data.SqlDbType.Int);
                        cmd.Parameters["data_eksportu"].Value = infoKup.DATA_EKSPORTU;

                        // The import's Clarion date (days from 1800-12-28) and time (hundredths of a
                        // second from midnight, plus 1).
                        cmd.Parameters.Add("data_wykonania", System.Data.SqlDbType.Int);
                        cmd.Parameters["data_wykonania"].Value = (DateTime.Today - new DateTime(1800, 12, 28)).Days;

                        cmd.Parameters.Add("godzina_wykonania", System.Data.SqlDbType.Int);
                        // For example, at 10:00:00 TimeOfDay.Ticks is 360,000,000,000; divided by
                        // 100,000 that is 3,600,000, plus 1 gives 3,600,001.
                        cmd.Parameters["godzina_wykonania"].Value = (int)(DateTime.Now.TimeOfDay.Ticks / 100000) + 1;

                        cmd.Parameters.Add("info", System.Data.SqlDbType.VarChar);
                        // A missing NAZWA or NIP is null here, and string concatenation treats
                        // null as empty text, e.g. " 1234" with no name.
                        cmd.Parameters["info"].Value = infoKup.NAZWA_FIRMY + " " + infoKup.NIP;

                        cn.Open();

                        idDaty = Convert.ToInt32(cmd.ExecuteScalar());
                       }

                    if (xmlReader.Name == "DANE_EKSPORTU")
                    {
                        XmlReader xdata_exp = xmlReader.ReadSubtree();
                        while (xdata_exp.Read())
                        {
                            // Any element with attributes counts as a position, whatever its name.
                            // Attribute names not in the switch are ignored.
                            if (xdata_exp.NodeType == XmlNodeType.Element && xdata_exp.HasAttributes)
                            {
                                pozKup = new ListPozycjaKup();
                                pozKup.ID_DATY = idDaty;
                                // MoveToNextAttribute steps through the attributes of the element,
                                // and the switch copies each known attribute into the matching
                                // field.
                                while (xdata_exp.MoveToNextAttribute())
                                {
                                    switch (xdata_exp.Name)
                                    {
                                        case "ID_POZ_DOK_ROZCH":
                                            pozKup.ID_POZ_DOK_ROZCH = Convert.ToInt32(xdata_exp.Value);
                                            break;
                                        case "MAG_ID_DOKUMENTU_FS":
                                            pozKup.MAG_ID_DOKUMENTU_FS = Convert.ToInt32(xdata_exp.Value);
                                            break;
                                        case "MAG_ID_DOKUMENTU_FZ":
                                            pozKup.MAG_ID_DOKUMENTU_FZ = Convert.ToInt32(xdata_exp.Value);
                                            break;
                                        case "MAG_ID_DOKUMENTU_WZ":
                                            pozKup.MAG_ID_DOKUMENTU_WZ = Convert.ToInt32(xdata_exp.Value);
                                            break;
                                        case "WARTOSC_ROZCH_NETTO_ZAKUP":
                                            // The file writes decimals with a point, e.g. "12.50",
                                            // whatever the current culture.
                                            pozKup.WARTOSC_ROZCH_NETTO_ZAKUP = Convert.ToDecimal(xdata_exp.Value, CultureInfo.InvariantCulture);
                                            break;
                                        case "STATUS_KOSZTU":
                                            // Convert.ToInt16 accepts values from -32768 to 32767;
                                            // a larger value throws, the catch below handles it,
                                            // and the import fails.
                                            pozKup.STATUS_KOSZTU = Convert.ToInt16(xdata_exp.Value);
                                            break;
                                    }
                                }
                                listPozKup.Add(pozKup);
                            }
                            // Checked on every node, so a batch is sent as soon as the list
                            // reaches 10000 positions. Flush then writes those rows once, at the
                            // 10000th row.
                            if (listPozKup.Count >= 10000)
                            {
                                Flush(listPozKup, dataTable);
                                listPozKup.Clear();
                            }
                        }
                        // The remainder is written when the subtree ends; for example 25000
                        // positions give two batches of 10000 and a final one of 5000.
                        if (listPozKup.Count > 0)
                        {
                            Flush(listPozKup, dataTable);
                            listPozKup.Clear();
                        }
                        
                    }
                }
                // The merge runs only after all batches have been written, so the procedure sees
                // every position tagged with idDaty.
                waitEksport2.SetMsgLabel2("Trwa aktualizacja danych...");
                string WyborEksp = "AZ_MagikKupZakupSprzedazInterZImpDoKup";
                SqlCommand cmd2 = new SqlCommand(WyborEksp);
                cmd2.CommandTimeout = 0;

                cmd2.Parameters.Add("id_daty", System.Data.SqlDbType.Int);
                cmd2.Parameters["id_daty"].Value = idDaty;

                cmd2.Parameters.Add("id_firmy", System.Data.SqlDbType.Int);
                cmd2.Parameters["id_firmy"].Value = id_firmy;

                cmd2.Parameters.Add("id_mk_zrdanych", System.Data.SqlDbType.Int);
                cmd2.Parameters["id_mk_zrdanych"].Value = id_mk_zrdanych;

                cmd2.Parameters.Add("id_uzytkownika", System.Data.SqlDbType.Int);
                cmd2.Parameters["id_uzytkownika"].Value = id_uzytkownika;

                cmd2.CommandType = CommandType.StoredProcedure;
                // Reuses the cn that was opened for the header insert and is still open; the bulk
                // copies used their own connections.
                cmd2.Connection = cn;
                cmd2.ExecuteNonQuery();
                cn.Close();
                xmlReader.Close();
                waitEksport2.SetMsgLabel2("Operacja zakończona sukcesem.");

            }
            catch (Exception ex)
            {
                NetHelperFunction.Informacja(ex.Message);
                czy_operacja_ok = false;
            }

        }




        /// <summary>
        /// Same steps as executeZapiszXmlMagZakupSprzedazInter, but it touches no dialog and shows
        /// no message. Every caught exception ends the method with no report, and czy_operacja_ok
        /// is not changed, so only the file itself shows whether the export worked.
        /// </summary>
        public static void executeZapiszXmlMagZakupSprzedazInterCichy(string filePath, int data_eksportu, int id_uzytkownika, int id_firmy)
        {
            try
            {
                SqlConnection conn = new SqlConnection(NetHelperGlo.connectionString);
                string WyborEksportu = "pr_imp_TransferKupZakupSprzedazInter";
                SqlCommand cmd2 = new SqlCommand(WyborEksportu);
                cmd2.CommandTimeout = 0;

                cmd2.Parameters.Add("dataEksportu", System.Data.SqlDbType.Int);
                cmd2.Parameters["dataEksportu"].Value = data_eksportu;

                cmd2.Parameters.Add("idFirmy", System.Data.SqlDbType.Int);
                cmd2.Parameters["idFirmy"].Value = id_firmy;

                cmd2.Parameters.Add("idUzytkownika", System.Data.SqlDbType.Int);
                cmd2.Parameters["idUzytkownika"].Value = id_uzytkownika;

                cmd2.CommandType = CommandType.StoredProcedure;
                cmd2.Connection = conn;
                conn.Open();
                // Still written to the shared id_daty_imp, as in the version with a dialog.
                id_daty_imp = Convert.ToInt32(cmd2.ExecuteScalar());

                SqlCommand cmd = new SqlCommand("[dbo].[pr_fk_ZapiszXmlMagZakupSprzedazInter]", conn);
                cmd.CommandTimeout = 0;

                cmd.Parameters.Add("id_uzytkownika", System.Data.SqlDbType.Int);
                cmd.Parameters["id_uzytkownika"].Value = id_uzytkownika;

                cmd.Parameters.Add("id_firmy", System.Data.SqlDbType.Int);
                cmd.Parameters["id_firmy"].Value = id_firmy;

                cmd.CommandType = CommandType.StoredProcedure;


                try
                {
                    using (XmlReader r = cmd.ExecuteXmlReader())
                    {
                        // create XmlWriter with settings to automatically close the underlying stream
                        // (so that we don't need to explicitly close things when we are done)
                        XmlWriterSettings ws = new XmlWriterSettings();
                        ws.CloseOutput = true;

                        // File.Create replaces the contents of an existing file at filePath.
                        using (XmlWriter w = XmlWriter.Create(File.Create(filePath), ws))
                        {
                            w.WriteNode(r, true);
                            w.Close();
                        }
                    }
                }
                catch (Exception)
                {
                }
                conn.Close();
            }
            catch (SqlException)
            {
            }
        }

        /// <summary>
        /// Same parsing, batching and merge as executeImportMagZakupSprzedazInterPlik, but with no
        /// dialog labels, no messages and no change to czy_operacja_ok. An exception stops the
        /// import where it happened, and batches already bulk-copied stay in the table.
        /// </summary>
        public static void executeImportMagZakupSprzedazInterPlikCichy(int id_firmy, int id_mk_zrdanych, int id_uzytkownika, string filePath)
        {
            try
            {

                XmlReader xmlReader = XmlReader.Create(filePath);

                 List<ListPozycjaKup> listPozKup = new List<ListPozycjaKup>();

                dataTable = new DataTable("IMP_KUP_ZAKUP_SPRZEDAZ_INTER");
                dataTable.Columns.Add("ID_KUP_ZAKUP_SPRZEDAZ_INTER", typeof(System.Int32)).AutoIncrement = true;
                dataTable.Columns.Add("ID_DATY", typeof(System.Int32));
                dataTable.Columns.Add("ID_POZ_DOK_ROZCH", typeof(System.Int32));
                dataTable.Columns.Add("MAG_ID_DOKUMENTU_FS", typeof(System.Int32));
                dataTable.Columns.Add("MAG_ID_DOKUMENTU_FZ", typeof(System.Int32));
                dataTable.Columns.Add("MAG_ID_DOKUMENTU_WZ", typeof(System.Int32));
                dataTable.Columns.Add("WARTOSC_ROZCH_NETTO_ZAKUP", typeof(decimal));
                dataTable.Columns.Add("STATUS_KOSZTU", typeof(System.Int16));

                // Stays 0 when the file has no INFO_EKSPORTU element before the positions.
                int idDaty = 0;
                while (xmlReader.Read())
                {
                    if (xmlReader.Name == "INFO_EKSPORTU")
                    {
                        infoKup = new ListInfoKup();
                        XmlReader xdata_exp = xmlReader.ReadSubtree();
                        while (xdata_exp.Read())
                        {
                            if (xdata_exp.NodeType == XmlNodeType.Element && xdata_exp.Name == "NAZWA")
                                infoKup.NAZWA_FIRMY = xdata_exp.ReadString();
                            if (xdata_exp.NodeType == XmlNodeType.Element && xdata_exp.Name == "NIP")
                                infoKup.NIP = xdata_exp.ReadString();
                            if (xdata_exp.NodeType == XmlNodeType.Element && xdata_exp.Name == "DATA_EKSPORTU")
                                infoKup.DATA_EKSPORTU = Convert.ToInt32(xdata_exp.ReadString());
                        }
                        string query = "insert into IMP_KUP_ZAKUP_SPRZEDAZ_INTER_DATA\r\n" +
                                                      "(ID_FIRMY,ID_UZYTKOWNIKA,DATA_EKSPORTU,DATA_WYKONANIA,GODZINA_WYKONANIA,INFO)\r\n" +
                                                "values (@id_firmy,@id_uzytkownika,@data_eksportu,@data_wykonania,@godzina_wykonania,@info)\r\n" +
                                        "select SCOPE_IDENTITY()";

                        // Kept open so the merge procedure at the end can run on it.
                        cn = new SqlConnection(NetHelperGlo.connectionString);
                        SqlCommand cmd = new SqlCommand(query, cn);
                        cmd.CommandTimeout = 0;

                        cmd.Parameters.Add("id_firmy", System.Data.SqlDbType.Int);
                        cmd.Parameters["id_firmy"].Value = id_firmy;

                        cmd.Parameters.Add("id_uzytkownika", System.Data.SqlDbType.Int);
                        cmd.Parameters["id_uzytkownika"].Value = id_uzytkownika;

                        cmd.Parameters.Add("data_eksportu", System.Data.SqlDbType.Int);
                        cmd.Parameters["data_eksportu"].Value = infoKup.DATA_EKSPORTU;

                        cmd.Parameters.Add("data_wykonania", System.Data.SqlDbType.Int);
                        cmd.Parameters["data_wykonania"].Value = (DateTime.Today - new DateTime(1800, 12, 28)).Days;

                        cmd.Parameters.Add("godzina_wykonania", System.Data.SqlDbType.Int);
                        cmd.Parameters["godzina_wykonania"].Value = (int)(DateTime.Now.TimeOfDay.Ticks / 100000) + 1;

                        cmd.Parameters.Add("info", System.Data.SqlDbType.VarChar);
                        cmd.Parameters["info"].Value = infoKup.NAZWA_FIRMY + " " + infoKup.NIP;

                        cn.Open();

                        idDaty = Convert.ToInt32(cmd.ExecuteScalar());
                    }

                    if (xmlReader.Name == "DANE_EKSPORTU")
                    {
                        XmlReader xdata_exp = xmlReader.ReadSubtree();
                        while (xdata_exp.Read())
                        {
                            if (xdata_exp.NodeType == XmlNodeType.Element && xdata_exp.HasAttributes)
                            {
                                pozKup = new ListPozycjaKup();
                                pozKup.ID_DATY = idDaty;
                                while (xdata_exp.MoveToNextAttribute())
                                {
                                    switch (xdata_exp.Name)
                                    {
                                        case "ID_POZ_DOK_ROZCH":
                                            pozKup.ID_POZ_DOK_ROZCH = Convert.ToInt32(xdata_exp.Value);
                                            break;
                                        case "MAG_ID_DOKUMENTU_FS":
                                            pozKup.MAG_ID_DOKUMENTU_FS = Convert.ToInt32(xdata_exp.Value);
                                            break;
                                        case "MAG_ID_DOKUMENTU_FZ":
                                            pozKup.MAG_ID_DOKUMENTU_FZ = Convert.ToInt32(xdata_exp.Value);
                                            break;
                                        case "MAG_ID_DOKUMENTU_WZ":
                                            pozKup.MAG_ID_DOKUMENTU_WZ = Convert.ToInt32(xdata_exp.Value);
                                            break;
                                        case "WARTOSC_ROZCH_NETTO_ZAKUP":
                                            // The decimal is parsed with the invariant culture, as
                                            // in the version with a dialog.
                                            pozKup.WARTOSC_ROZCH_NETTO_ZAKUP = Convert.ToDecimal(xdata_exp.Value, CultureInfo.InvariantCulture);
                                            break;
                                        case "STATUS_KOSZTU":
                                            pozKup.STATUS_KOSZTU = Convert.ToInt16(xdata_exp.Value);
                                            break;
                                    }
                                }
                                listPozKup.Add(pozKup);
                            }
                            // Sends a batch once 10000 positions are waiting, so memory use stays
                            // bounded for large files.
                            if (listPozKup.Count >= 10000)
                            {
                                Flush(listPozKup, dataTable);
                                listPozKup.Clear();
                            }
                        }
                        if (listPozKup.Count > 0)
                        {
                            Flush(listPozKup, dataTable);
                            listPozKup.Clear();
                        }
                    }
                }

                string WyborEksp = "AZ_MagikKupZakupSprzedazInterZImpDoKup";
                SqlCommand cmd2 = new SqlCommand(WyborEksp);
                cmd2.CommandTimeout = 0;

                cmd2.Parameters.Add("id_daty", System.Data.SqlDbType.Int);
                cmd2.Parameters["id_daty"].Value = idDaty;

                cmd2.Parameters.Add("id_firmy", System.Data.SqlDbType.Int);
                cmd2.Parameters["id_firmy"].Value = id_firmy;

                cmd2.Parameters.Add("id_mk_zrdanych", System.Data.SqlDbType.Int);
                cmd2.Parameters["id_mk_zrdanych"].Value = id_mk_zrdanych;

                cmd2.Parameters.Add("id_uzytkownika", System.Data.SqlDbType.Int);
                cmd2.Parameters["id_uzytkownika"].Value = id_uzytkownika;

                cmd2.CommandType = CommandType.StoredProcedure;
                cmd2.Connection = cn;
                // Merges the positions tagged with idDaty on the connection opened for the last
                // header.
                cmd2.ExecuteNonQuery();
                cn.Close();
                xmlReader.Close();

            }
            catch (Exception)
            {
            }
       }

        /// <summary>
        /// Moves the buffered positions into dataTable and bulk-copies each time recordCount
        /// reaches 10000, then once more for any rest. The call ends with dataTable empty and
        /// recordCount 0. recordCount is static, so rows left from an earlier call would count
        /// toward the next threshold.
        /// </summary>
        private static void Flush(List<ListPozycjaKup> listPozKup, System.Data.DataTable dataTable)
        {
            foreach (ListPozycjaKup record in listPozKup)
            {                
                PopulateDataTable(record, dataTable);
                // For example, a list of 10000 writes at the 10000th row and skips the final
                // write; a list of 3 is written only by the final check.
                if (recordCount >= 10000)
                    WriteToDatabase(dataTable);

            }
            if (recordCount > 0) WriteToDatabase(dataTable);
            
        }

        /// <summary>
        /// Fills the row by column index in the order the import added the columns; reordering
        /// those columns would put values into the wrong fields.
        /// </summary>
        private static void PopulateDataTable(ListPozycjaKup record, System.Data.DataTable dataTable)
        {
            DataRow row = dataTable.NewRow();
            row[1] = record.ID_DATY;
            row[2] = record.ID_POZ_DOK_ROZCH;
            row[3] = record.MAG_ID_DOKUMENTU_FS;
            row[4] = record.MAG_ID_DOKUMENTU_FZ;
            row[5] = record.MAG_ID_DOKUMENTU_WZ;
            row[6] = record.WARTOSC_ROZCH_NETTO_ZAKUP;
            row[7] = record.STATUS_KOSZTU;
            // The auto-increment value of column 0 is assigned here, but that column is not mapped
            // in the bulk copy, so it is not sent to the server.
            dataTable.Rows.Add(row);
            recordCount++;
        }

        /// <summary>
        /// Copies the buffered rows into IMP_KUP_ZAKUP_SPRZEDAZ_INTER on a new connection of its
        /// own, separate from cn. TableLock takes a bulk-update lock on the table. FireTriggers
        /// runs its insert triggers. UseInternalTransaction commits the copy in its own
        /// transaction, so a failure in a later call leaves earlier batches in place.
        /// </summary>
        private static void WriteToDatabase(System.Data.DataTable dataTable)
        {
            using (SqlConnection destinationConnection = new SqlConnection(NetHelperGlo.connectionString))
            {
                SqlBulkCopy bulkCopy =
                    new SqlBulkCopy(
                    destinationConnection,
                    SqlBulkCopyOptions.TableLock |
                    SqlBulkCopyOptions.FireTriggers |
                    SqlBulkCopyOptions.UseInternalTransaction,
                    null
                    );

                //Add a few column mappings
                bulkCopy.ColumnMappings.Add("ID_DATY", "ID_DATY");
                // Columns are mapped by name; leaving ID_KUP_ZAKUP_SPRZEDAZ_INTER out keeps the
                // local counter values off the server.
                bulkCopy.ColumnMappings.Add("ID_POZ_DOK_ROZCH", "ID_POZ_DOK_ROZCH");
                bulkCopy.ColumnMappings.Add("MAG_ID_DOKUMENTU_FS", "MAG_ID_DOKUMENTU_FS");
                bulkCopy.ColumnMappings.Add("MAG_ID_DOKUMENTU_FZ", "MAG_ID_DOKUMENTU_FZ");
                bulkCopy.ColumnMappings.Add("MAG_ID_DOKUMENTU_WZ", "MAG_ID_DOKUMENTU_WZ");
                bulkCopy.ColumnMappings.Add("WARTOSC_ROZCH_NETTO_ZAKUP", "WARTOSC_ROZCH_NETTO_ZAKUP");
                bulkCopy.ColumnMappings.Add("STATUS_KOSZTU", "STATUS_KOSZTU");
                bulkCopy.DestinationTableName = "IMP_KUP_ZAKUP_SPRZEDAZ_INTER";

                destinationConnection.Open();
                //Send the data to the server                    
                bulkCopy.WriteToServer(dataTable);                   
                destinationConnection.Close();
            }

            // Clear removes the rows but keeps the columns, so the same table takes the next
            // batch; resetting recordCount restarts Flush's count at 0.
            dataTable.Clear();
            recordCount = 0;
        }


        /// <summary>
        /// Returns 0 on an SQL error and asks the dialog to close; with 0 documents
        /// executeDekretacja posts nothing.
        /// </summary>
        private static int GetIloscDok( int idTransImp, int idMkZrDanych, int idUzytkownika)
        {
            try
            {
                // The join with IMP_TRANSAKCJA limits the count to documents of a transaction that
                // belongs to source idMkZrDanych. The marked-documents filter is the same as in
                // executeDekretacja's select.
                string query = @"SELECT COUNT(D.ID_DOKUMENTU) FROM IMP_TRANSAKCJA T, IMP_NAG_DOK D WHERE
                                      T.ID_TRANSAKCJI=D.ID_TRANSAKCJI AND T.ID_TRANSAKCJI = @idTransImp AND T.ID_MK_ZRDANYCH= @idMkZrDanych AND D.ID_DOKUMENTU_ORYG IN
                                     (SELECT ID_ELEMENTU FROM ZAZNACZENIE WHERE ID_UZYTKOWNIKA= @idUzytkownika AND ID_BROWSERA in (201,202,203,204))";

                SqlCommand cmd = new SqlCommand(query);
                cmd.CommandTimeout = 0;
                cmd.Parameters.Add("idTransImp", System.Data.SqlDbType.Int);
                cmd.Parameters["idTransImp"].Value = idTransImp;
                cmd.Parameters.Add("idMkZrDanych", System.Data.SqlDbType.Int);
                cmd.Parameters["idMkZrDanych"].Value = idMkZrDanych;
                cmd.Parameters.Add("idUzytkownika", System.Data.SqlDbType.Int);
                cmd.Parameters["idUzytkownika"].Value = idUzytkownika;
                // Uses the cn that executeDekretacja opened just before this call; it has to be
                // open at this point.
                cmd.Connection = cn;

                return Convert.ToInt32(cmd.ExecuteScalar());
            }
            catch (SqlException ex)
            {
                MessageBox.Show(ex.Message);
                // Asks the dialog to close here; executeDekretacja then returns on the 0 count,
                // and its finally block requests the same close again.
                waitDekr.ShouldCloseNow = true;
                return 0;
            }
        } 

        /// <summary>
        /// Raised while the export procedure runs; it passes on the message text and the state of
        /// the first error to the export dialog.
        /// </summary>
        private static void conn_InfoMessageEksport(object sender, SqlInfoMessageEventArgs e)
        {
            UpdateProgressEksport(e.Message, e.Errors[0].State);
        }

        /// <summary>
        /// Raised while the database import procedures run; it passes the message to
        /// UpdateProgressEksport2 for the two-label dialog.
        /// </summary>
        private static void conn_InfoMessageEksport2(object sender, SqlInfoMessageEventArgs e)
        {
            UpdateProgressEksport2(e.Message, e.Errors[0].State);
        }

        /// <summary>
        /// An empty message is skipped so the label keeps its previous text.
        /// </summary>
        private static void UpdateProgressEksport(string Message, int PercentageComplete)
        {
            if (Message != string.Empty)
            {
                waitEksport.SetMsgLabel(Message);

            }
        }

        /// <summary>
        /// Expects "label1|label2", for example "Source A|Step 2", which puts "Source A" on the
        /// first label and "Step 2" on the second. A message without '|' has no msg[1]; text after
        /// a second '|' is not shown.
        /// </summary>
        private static void UpdateProgressEksport2(string Message, int PercentageComplete)
        {
            if (Message != string.Empty)
            {
                
                string[] msg = Message.Split('|');
                waitEksport2.SetMsgLabel1(msg[0]);
                waitEksport2.SetMsgLabel2(msg[1]);
                
            }
        }
    }





}
