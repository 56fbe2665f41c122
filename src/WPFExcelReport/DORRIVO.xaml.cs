/*
 * A WPF document that turns job batches into orders, one batch at a time, and uploads them on a
 * background worker. SetUp must run first because it builds m_Data, INTEXDBC and SetMap, and
 * Window_Loaded must run before SaveJob because it creates bgWorker. SaveJob reloads the job
 * through m_Data, queues a copy and starts the worker. AutoRun then dequeues each batch into
 * AutoConvert, which calls Convert2Intex and then Upload2Intex and updates the UI through
 * Dispatcher.Invoke. The batch queue (locked), IsRunning and the success/failreason fields are
 * shared between the UI and worker threads, and the buttons add manual Excel import, delete, query
 * and print.
 */
namespace WPFExcelReport
{
    /// <summary>
    /// Interaction logic for DORRIVO.xaml
    /// </summary>
    using System;
    using System.Activities.Presentation.Model;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Data;
    using System.Data.OleDb;
    using System.Data.OracleClient;
    using System.Linq;
    using System.Diagnostics;
    using System.IO;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Data;
    using System.Windows.Media;
    using System.Collections;
    using System.Windows.Forms;
    using ReflectionStudio.Components.UserControls;
    using ReflectionStudio.Core;
    using ReflectionStudio.Core.Events;
    using ReflectionStudio.Core.Helpers;
    using System.Windows.Threading;


    using System.Security;
    using System.Windows.Controls.Primitives;
    using INTEX.DataBase;
    using INTEX.DataBase.Tools;

    public partial class DORRIVO : DocumentBase
    {
        /// <summary>
        /// Only the queue is created here so that SaveJob and AutoRun always have an object to
        /// lock; the data helpers wait for SetUp.
        /// </summary>
        public DORRIVO()
        {
            InitializeComponent();
            this.Name = "自动采购";
            JobQueue = new Queue<DataSet>();
        }

        /// <summary>
        /// Each access looks the resource up again by key; TryFindResource returns null when no
        /// resource has that key.
        /// </summary>
        public SETINTEXDB SetData { get { return (SETINTEXDB)this.TryFindResource("SetData"); } }
        /// <summary>
        /// Builds yyyyMMdd by left-padding month and day with "00" and keeping the last two
        /// characters, e.g. month 3 gives "003" and then "03". It relies on m_Data, so it only
        /// works after SetUp.
        /// </summary>
        private String Today { get { return System.DateTime.Now.Year + m_Data.Right("00" + System.DateTime.Now.Month.ToString(), 2) + m_Data.Right("00" + System.DateTime.Now.Day.ToString(), 2); } }

        public SETINTEXDB Set4ITX { get { return (SETINTEXDB)this.TryFindResource("Set4ITX"); } }
        public SETINTEXDB SetVITX { get { return (SETINTEXDB)this.TryFindResource("SetVITX"); } }
        private System.Windows.Data.CollectionViewSource vwVAFARBEN_EXT
        {
            get { return ((System.Windows.Data.CollectionViewSource)(this.TryFindResource("vwVAFARBEN_EXT"))); }
        }

        /// <summary>
        /// Gives the DataRow behind the view's current item, or null while the view is not built or
        /// nothing is current; the cast assumes the items are DataRowView.
        /// </summary>
        private System.Data.DataRow dwVAFARBEN_EXT
        {
            get
            {
                if ((this.vwVAFARBEN_EXT.View == null))
                {
                    return null;
                }

                if (this.vwVAFARBEN_EXT.View.CurrentItem == null)
                {
                    return null;
                }

                return ((System.Data.DataRowView)(this.vwVAFARBEN_EXT.View.CurrentItem)).Row;
            }
        }

        private System.Windows.Data.CollectionViewSource vwABPOS_MAT
        {
            get { return ((System.Windows.Data.CollectionViewSource)(this.TryFindResource("vwABPOS_MAT"))); }
        }

        /// <summary>
        /// Same pattern as dwVAFARBEN_EXT but reads the current row of vwABPOS_MAT.
        /// </summary>
        private System.Data.DataRow dwABPOS_EXT
        {
            get
            {
                if ((this.vwABPOS_MAT.View == null))
                {
                    return null;
                }

                if (this.vwABPOS_MAT.View.CurrentItem == null)
                {
                    return null;
                }

                return ((System.Data.DataRowView)(this.vwABPOS_MAT.View.CurrentItem)).Row;
            }
        }

        /// <summary>
        /// FIFO of batches waiting for conversion; it is also the lock object for every enqueue and
        /// dequeue between the UI and worker threads.
        /// </summary>
        private Queue<DataSet> JobQueue;
        private DataSet SetMap;
        /// <summary>
        /// Set in bgWorker_DoWork and cleared in RunWorkerCompleted or when AutoRun catches an
        /// exception; SaveJob reads it to decide whether to start the worker.
        /// </summary>
        private bool IsRunning;
        public OracleConnection OracleDB;
        public System.Data.SqlClient.SqlConnection SqlServerDB;
        public IntexReptServBLClient proxy;
        private Dictionary<string, object> dicParamater = null;
        INTEXDBC INTEXDBC; 
        public DataSet SetExt;
        /// <summary>
        /// Created on first use, with the same arguments, by Convert2Intex, Upload2Intex or
        /// butDelete_Click.
        /// </summary>
        private DORRIVO2INTEX m_wintex;
        private DORRIVOData m_Data;
        private System.ComponentModel.BackgroundWorker bgWorker;
        /// <summary>
        /// Per-batch outcome: AutoConvert resets both fields and Convert2Intex writes them through
        /// ref.
        /// </summary>
        private bool success = true;
        private string failreason = "";
        private string root = Path.Combine(PathHelper.ApplicationPath, @"Report\Interface\");
        public OracleCommand orlReadCommand = new OracleCommand();
        /// <summary>
        /// Loop condition of AutoRun; the worker keeps draining the queue while it is true.
        /// </summary>
        private bool isrun = true;
        private string UserID = "";

        #region 事件实现
        #region 窗体初始化事件
        /// <summary>
        /// The worker is created here, not in the constructor, so a SaveJob before the window has
        /// loaded would find bgWorker null. Failures are only logged.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                bgWorker = new System.ComponentModel.BackgroundWorker();
                bgWorker.DoWork += new System.ComponentModel.DoWorkEventHandler(bgWorker_DoWork);
                bgWorker.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(bgWorker_RunWorkerCompleted);
            }
            catch (Exception msg)
            {
                Tracer.Error(msg.StackTrace, msg);
            }
        }
        /// <summary>
        /// Runs on the UI thread once AutoRun returns. Restarting when the queue is not empty
        /// covers a batch queued after AutoRun's last empty check but before the worker finished.
        /// </summary>
        private void bgWorker_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            this.IsRunning = false;
            if (JobQueue.Count > 0) { bgWorker.RunWorkerAsync(); }
        }

        /// <summary>
        /// Runs on a thread-pool thread and drains the queue through AutoRun.
        /// </summary>
        private void bgWorker_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            if (!this.IsRunning) { IsRunning = true; }
            AutoRun();
        }

        #endregion

        #region 初始设置

        /// <summary>
        /// Expects the keys "OracleDB", "proxy", "User" and "Pwd". A missing key or a wrong type
        /// throws, and the catch only logs it, so the fields assigned after that point stay null.
        /// The whole setup runs inside a LongOperation with the given status text.
        /// </summary>
        public override void SetUp(Dictionary<string, object> dicParamater)
        {
            try
            {
                using (new LongOperation(this, "读取符合条件的记录"))
                {

                    base.SetUp(dicParamater);
                    this.dicParamater = dicParamater;
                    OracleDB = (OracleConnection)dicParamater["OracleDB"];

                    proxy = (IntexReptServBLClient)dicParamater["proxy"];
                    m_Data = new DORRIVOData(OracleDB,proxy,"        ");
                    INTEXDBC = new INTEXDBC(OracleDB, proxy);

                    txtUserID.Text = (String)dicParamater["User"];
                    txtPassword.Password = (String)dicParamater["Pwd"];
                    SetMap = new DataSet();
                    // SetMap keeps the interface mapping tables; they are merged into every batch
                    // in Convert2Intex and into m_Data.SetExt before an Excel import.
                    DataSet set = m_Data.ResetSetInterface();
                    SetMap.Merge(set);

                    SetExt = new DataSet();
                }
            }
            catch (Exception msg)
            {
                Tracer.Error(msg.StackTrace, msg);
            }
        }
        #endregion

        #region 工具栏

        /// <summary>
        /// The user ID is upper-cased, padded with eight spaces and cut to eight characters, so
        /// "ab" becomes "AB" followed by six spaces. The banner turns yellow during the call and
        /// turns green only when a table comes back; that case reads the first row of the first
        /// table.
        /// </summary>
        private void btnLogIn_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            String MANDANT = txtMANDANT.Text.ToUpper();//客户
            String UserID = m_Data.Left(txtUserID.Text.ToUpper() + "        ", 8);//用户名
            System.Security.SecureString Pwd = txtPassword.SecurePassword;//密码
            txtLogIn.Background = new SolidColorBrush(System.Windows.Media.Colors.Yellow);
            DataSet result = m_Data.LogIn(MANDANT, UserID, Pwd);
            if (result.Tables.Count > 0)
            {
                DataRow m_NewSYST = result.Tables[0].Rows[0];
                this.txtSPRACHKZ.Text = m_NewSYST["HRSPRKZ"].ToString();

                // Stores the login identity in m_Data, which uses it for later conversions;
                // WorkingDate uses the same yyyyMMdd format as Today.
                m_Data.UserID = UserID;
                this.UserID = UserID;
                m_Data.WorkingDate = (System.DateTime.Now.Year).ToString() + m_Data.Right("00" + System.DateTime.Now.Month.ToString(), 2) + m_Data.Right("00" + System.DateTime.Now.Day.ToString(), 2);
                m_Data.MANDANT = MANDANT;
                m_Data.SPRACHKZ = txtSPRACHKZ.Text.Trim();
                txtLogIn.Text = System.DateTime.Now.ToLocalTime().ToString() + ": " + UserID + "已登录";
                txtLogIn.Background = new SolidColorBrush(System.Windows.Media.Colors.Green);
            }
        }
        private void btnSaveWork_Click(object sender, System.Windows.RoutedEventArgs e)
        {

            SaveJob();
        }

        /// <summary>
        /// Reloads the job into SetExt and enqueues a merged copy, so a later reload cannot change
        /// a batch that is already waiting. The worker is started only when it is idle; a running
        /// worker picks up the new batch from the queue on its own, or starts again for it when it
        /// completes.
        /// </summary>
        public void SaveJob()
        {

            DataSet jobdata = new DataSet();
            LoadJob();
            jobdata.Merge(this.SetExt);

            lock (JobQueue) { JobQueue.Enqueue(jobdata); }
            if (IsRunning)
            {
                return;
            }
            else
            {
                // The IsBusy check keeps RunWorkerAsync from being called on a worker that is
                // still busy, which would throw InvalidOperationException.
                if (!bgWorker.IsBusy)
                {
                    bgWorker.RunWorkerAsync();
                }
            }
          
        }
        #endregion
        #region 上传数据集

        private void dlgVAFARBEN_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            try
            {
                ItemsControl itemsControl = sender as ItemsControl;
                CollectionView view = CollectionViewSource.GetDefaultView(itemsControl.ItemsSource) as CollectionView;
                if (e.AddedItems.Count > 0)
                {
                    var temp = e.AddedItems[0];
                }
            }
            catch (Exception msg)
            {
                Tracer.Error(msg.StackTrace, msg);
            }
        }

        private void dlgABPOS_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            try
            {
                ItemsControl itemsControl = sender as ItemsControl;

                CollectionView view = CollectionViewSource.GetDefaultView(itemsControl.ItemsSource) as CollectionView;
                if (e.AddedItems.Count > 0)
                {
                    var temp = e.AddedItems[0];
                }
            }
            catch (Exception msg)
            {
                Tracer.Error(msg.StackTrace, msg);
            }
        }

        #endregion
        #region 转换并接口
        /// <summary>
        /// The batch becomes m_Data.SetExt by reference, so merging SetMap also adds the mapping
        /// tables to the caller's jobdata. On failure the method returns with jobdata still holding
        /// the source rows. An exception sets success to false but leaves failreason as it was.
        /// </summary>
        public void Convert2Intex(ref bool success, ref string failreason, ref DataSet jobdata)
        {
            DataSet outresult = new DataSet();
            try
            {

                m_Data.SetExt = jobdata;
                m_Data.SetExt.Merge(this.SetMap);


                outresult = m_Data.ConvertToIntex(ref success, ref failreason);
                if (!success) { return; }

                // Clear empties the rows of every table but keeps the schema, so the converted
                // result does not mix with the source rows; the caller sees this because it is the
                // same object.
                jobdata.Clear();

                jobdata.Merge(outresult);

                #region "处理INTEX"

                // Creates the uploader ahead of Upload2Intex, which AutoConvert calls next.
                if (m_wintex == null) { m_wintex = new DORRIVO2INTEX(OracleDB, proxy, "        "); }

                #endregion
            }
            catch (Exception msg)
            {
                success = false;
                Tracer.Error(msg.StackTrace, msg);
            }
        }

        #endregion
        #region 保存到服务器
        /// <summary>
        /// ReSet loads the batch into the uploader and Execute's result is returned; any exception
        /// turns the result into false.
        /// </summary>
        public Boolean Upload2Intex(ref DataSet jobdata)
        {
            Boolean result = true;
            try
            {
                if (m_wintex == null) { m_wintex = new DORRIVO2INTEX(OracleDB, proxy, "        "); }
                m_wintex.ReSet(jobdata);
                result = m_wintex.Execute();
            }
            catch (Exception msg)
            {
                result = false;
                Tracer.Error(msg.StackTrace, msg);
            }
            return result;
        }
        #endregion
        #region 读取数据集
        /// <summary>
        /// SetExt is replaced before the query, so after a failure it is empty or partial and
        /// SaveJob still queues it. The local success flag is not checked.
        /// </summary>
        public void LoadJob()
        {
            try
            {
                SetExt = new DataSet();
                bool success = true;
                DataSet setcurrent = m_Data.GetJob(ref success);
                SetExt.Merge(setcurrent);
            }
            catch (Exception msg)
            {
                Tracer.Error(msg.StackTrace, msg);
            }
          
        }
        #endregion
        #region 自动轮站程序
        /// <summary>
        /// Runs on the background worker thread. It drains the queue one batch at a time and stops
        /// once the queue is empty. After that, RunWorkerCompleted clears IsRunning so the next
        /// save starts the worker again; a batch saved meanwhile starts it at once.
        /// </summary>
        public void AutoRun()
        {
            try
            {
                DataSet jobdata = new DataSet();
                while (isrun)
                {
                    lock (JobQueue)
                    {
                        if (JobQueue.Count <= 0) { break; }
                        jobdata = JobQueue.Dequeue();
                    }
                    AutoConvert(jobdata);
                }
            }
            catch (Exception msg)
            {
                IsRunning = false;
                Tracer.Error(msg.StackTrace, msg);
            }
          
        }

        /// <summary>
        /// Returns an empty DataSet when the file does not exist or ReadXml throws.
        /// </summary>
        public DataSet ReadFile(String filePath)
        {
            DataSet exceltable = new DataSet();
            try
            {
                if (File.Exists(filePath))
                {
                    exceltable.ReadXml(filePath);
                }
            }
            catch (Exception msg)
            {
                Tracer.Error(msg.StackTrace, msg);
            }
            return exceltable;
          
        }

        /// <summary>
        /// Runs on the worker thread. Dispatcher.Invoke blocks until the UI thread has run each
        /// block, so the text updates happen in order with the conversion. The list is cleared and
        /// then shows how many EKPOS_EXT rows the batch has.
        /// </summary>
        public void AutoConvert(DataSet jobdata)
        {
            try
            {
                success = true;
                failreason = "";
                EventDispatcher.Instance.RaiseStatus("开始转换:", StatusEventType.Information);

                base.Dispatcher.Invoke(new Action(() =>
                {
                    this.listABPOS.Text = "";
                    if (jobdata.Tables.Contains("EKPOS_EXT") && jobdata.Tables["EKPOS_EXT"].Rows.Count > 0)
                    {
                        this.listABPOS.Text += "共转换:" + jobdata.Tables["EKPOS_EXT"].Rows.Count + "采购单;" + Environment.NewLine;
                    }
                }));

                Convert2Intex(ref success, ref failreason, ref jobdata);

                // SetVITX is a shared resource, so rows from earlier batches stay in it and the
                // list below prints every EKKOPF row it holds, not only those from this batch.
                SetVITX.Merge(jobdata);

                base.Dispatcher.Invoke(new Action(() =>
                    {
                        if (SetVITX.Tables.Contains("EKKOPF") && SetVITX.Tables["EKKOPF"].Rows.Count > 0)
                        {

                            foreach (DataRow row in SetVITX.Tables["EKKOPF"].Rows)
                            {
                                this.listABPOS.Text += row["EKKAUFKRS"].ToString() + "-" + row["EKKAUFLFD"].ToString() + ";" + Environment.NewLine;
                            }

                        }
                    }));

                // The upload runs only when conversion reported success, and the status only when
                // the upload did. A failed batch is dropped after its conversion.
                if (success && Upload2Intex(ref jobdata))
                {
                    EventDispatcher.Instance.RaiseStatus("保存到Intex:", StatusEventType.Progress);
                }

            }
            catch (Exception msg)
            {
                Tracer.Error(msg.StackTrace, msg);
            }

        }
        #endregion


        /// <summary>
        ///  Excel上传
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>

        private void butExcelLoad_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Starts m_Data.SetExt fresh with the mapping tables so that LoadExcelVKVV can use
            // them. The old EKPOS_EXT rows are cleared so that each import replaces the previous
            // one, and AcceptChanges marks the merged rows as unchanged.
            m_Data.SetExt = new DataSet();
            m_Data.SetExt.Merge(SetMap);
            DataSet setcurrent = m_Data.LoadExcelVKVV();
            if(SetData.Tables.Contains("EKPOS_EXT"))
            {
                SetData.Tables["EKPOS_EXT"].Clear();
            }

            SetData.Merge(setcurrent);
            SetData.AcceptChanges();
              
        }

        /// <summary>
        /// Only the exact text "N" blocks the delete; any other value, including an empty box, goes
        /// ahead. The client code is fixed at "00". The key is padded so that "5" becomes "005" for
        /// the position and "1234" becomes "001234" for the number. The flag is then reset to "N",
        /// so every delete needs a new confirmation.
        /// </summary>
        private void butDelete_Click(object sender, EventArgs e)
        {
            try
            {
                if (txtDelete.Text.Trim() == "N")
                {
                    System.Windows.MessageBox.Show("如果你确认删除，请将标志改为Y");
                    return;
                }
                if (m_wintex == null) { m_wintex = new DORRIVO2INTEX(OracleDB, proxy, "        "); }

                listGS08N.Text = "";

                //先删除前面所有的INTEX
                String xmand = "00";
                String xEKKAUFKRS = m_Data.Right("  " + txtEKPAUFKRS.Text.Trim(),2);
                String xEKKAUFLFD = m_Data.Right("000000" + txtEKPAUFLFD.Text.Trim(),6);
                String xEKPAUFPOS = m_Data.Right("000" + txtEKPAUFPOS.Text.Trim(),3);
                m_wintex.Delete(xmand, xEKKAUFKRS, xEKKAUFLFD,xEKPAUFPOS);
                

                txtDelete.Text = "N";
                listGS08N.Text = xEKKAUFKRS + xEKKAUFLFD+ "已经成功删除！";
            }
            catch (Exception msg)
            {
                Tracer.Error(msg.StackTrace, msg);
            }
        }

        /// <summary>
        /// Pads the order key the same way as the delete and lists each returned EKPOS row as
        /// KRS-LFD-POS followed by EKPME1.
        /// </summary>
        private void btnQuery_Click(object sender, EventArgs e)
        {
            try
            {
                String xEKKAUFKRS = m_Data.Right("  " + txtEKPAUFKRS.Text.Trim(), 2);
                String xEKKAUFLFD = m_Data.Right("000000" + txtEKPAUFLFD.Text.Trim(), 6);
                DataSet eKPOS = INTEXDBC.QueryEKPOS("00", xEKKAUFKRS, xEKKAUFLFD, 1);
                listABPOS.Text = "";
                foreach (DataRow row in eKPOS.Tables["EKPOS"].Rows)
                {
                    listABPOS.Text += row["EKPAUFKRS"].ToString() + "-" + row["EKPAUFLFD"].ToString() + "-" + row["EKPAUFPOS"].ToString() + " " + row["EKPME1"].ToString() + Environment.NewLine;
                }
            }
            catch (Exception msg)
            {
                Tracer.Error(msg.StackTrace, msg);
            }
        }

        /// <summary>
        /// Prints the dlgABPOS_EXT control as it is on screen, with the window name as the job
        /// description.
        /// </summary>
        private void btnPrint_Click(object sender, EventArgs e)
        {
            System.Windows.Controls.PrintDialog dialog = new System.Windows.Controls.PrintDialog();
            if (dialog.ShowDialog() == true)
            {
                dialog.PrintVisual(dlgABPOS_EXT, this.Name);
            }
        }

        #endregion
    }
}
