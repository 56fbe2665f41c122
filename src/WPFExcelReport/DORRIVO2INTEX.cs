/*
 * Writes purchase-order headers (EKKOPF) and lines (EKPOS) from a supplied DataSet into INTEX, and
 * deletes whole orders or single lines once their status has been checked. ReSet loads SetData
 * and, if an INTEXMAP table has a row, overrides the ITX defaults. Execute then saves every header
 * row before any line row. Execute and Delete both create the shared INTEXDBC helper on first use
 * and reuse it afterwards. Delete reads the order's lines, deletes those that pass the checks, and
 * removes the header only if every line was deleted.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.OracleClient;
using System.IO;
using System.Linq;
using System.Windows;
using INTEX.DataBase.Tools;
using ReflectionStudio.Core.Events;
using System.Collections.Generic;
using System.Xml.Linq;


namespace WPFExcelReport
{
    /// <summary>
    /// 定义报表查询对象BaseFunction的扩展类
    /// </summary>
    public class DORRIVO2INTEX : BaseFunction
    {

        private OracleCommand or1;
        public OracleConnection OracleDB;
        /// <summary>
        /// Stays null until Execute or Delete first needs it, so every database call goes through
        /// the same instance.
        /// </summary>
        private INTEX.DataBase.Tools.INTEXDBC INTEXDBC;

        /// <summary>
        /// 获取应用程序路径
        /// </summary>
        public String ApplicationPath
        {
            // Uses the WinForms executable path, so it gives the folder of the running program,
            // not the working directory.
            get { return Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath); }
        }

        /// <summary>
        /// Replaced by ReSet; Execute reads only its EKKOPF and EKPOS tables.
        /// </summary>
        public DataSet SetData = new DataSet();
        public DataSet SetDispo = new DataSet();
        /// <summary>
        /// Both are set once when the object is built and are not refreshed later.
        /// </summary>
        public DateTime tomorrow = DateTime.Now.AddDays(1); //明天
        public DateTime yesterday = DateTime.Now.AddDays(-1); //昨天

        /// <summary>
        /// Defaults that stay in force until ReSet finds an INTEXMAP row; the save calls use only
        /// ITXDBVERSION.
        /// </summary>
        public String ITXMANDANT = "00";
        public String ITXDBVERSION = "50.24";
        public String ITXUSER = "ITXVVVK ";
        public String ITXDATE = "20120723";
        public String ITXVKKRS = "C0";
        public String ITXVKLFD = "100227";
        public String today = "";

        /// <summary>
        /// 构造函数(类似初始化)
        /// </summary>
        /// <param name="_OracleDB"></param>
        /// <param name="_proxy"></param>
        /// <param name="userID"></param>
        public DORRIVO2INTEX(OracleConnection _OracleDB, IntexReptServBLClient _proxy, string userID = "        ")
            : base(_OracleDB, _proxy, userID)
        {
            this.OracleDB = _OracleDB;
            this.proxy = _proxy;
        }

        /// <summary>
        /// 运行主程序(生成EKKOPF和EKPOS)
        /// </summary>
        /// <returns>True/False</returns>
        public bool Execute(XDocument xdoc = null)
        {

            if (this.INTEXDBC == null)
            {
                this.INTEXDBC = new INTEX.DataBase.Tools.INTEXDBC(this.OracleDB, this.proxy);
            }

            //取系统ITXDATE
            DateTime todayDate = DateTime.Now;
            // Builds a yyyyMMdd string by padding month and day with zeros and keeping two digits,
            // so 5 March gives "...0305".
            today = todayDate.Year.ToString() + this.Right("00" + todayDate.Month.ToString(), 2) +
                     this.Right("00" + todayDate.Day.ToString(), 2);
            // Overwrites any ITXDATE that ReSet took from INTEXMAP.
            this.ITXDATE = today;

            //创只生成模版ITEkkopf表数据
            if (SetData.Tables.Contains("EKKOPF"))
            {

                // Headers are saved before lines; each row is passed with the current
                // ITXDBVERSION.
                foreach (DataRow AEKKOPF in SetData.Tables["EKKOPF"].Rows)
                {
                    EventDispatcher.Instance.RaiseStatus("开始创建EKKOPF:" + AEKKOPF["EKKAUFKRS"].ToString() + "_" + AEKKOPF["EKKAUFLFD"].ToString(), StatusEventType.ProcessStatus);
                    this.INTEXDBC.SaveEKKOPF(AEKKOPF, ITXDBVERSION);
                }

            }
            //创只生成模版ITETempekpos表数据
            if (SetData.Tables.Contains("EKPOS"))
            {

                foreach (DataRow AEKPOS in SetData.Tables["EKPOS"].Rows)
                {
                    EventDispatcher.Instance.RaiseStatus("开始创建EKPOS:" + AEKPOS["EKPAUFKRS"].ToString() + "_" + AEKPOS["EKPAUFLFD"].ToString() + "_" + AEKPOS["EKPAUFPOS"].ToString(), StatusEventType.ProcessStatus);
                    this.INTEXDBC.SaveEKPOS(AEKPOS, ITXDBVERSION);
                }
            }
            return true;
        }

        /// <summary>
        /// setDispo may be null. UserID is always set to a fixed eight-character value. A null
        /// setData makes the Tables access throw; the error is only logged, and SetData has already
        /// been set to null.
        /// </summary>
        public void ReSet(DataSet setData, DataSet setDispo = null)
        {
            try
            {
                SetData = setData;
                SetDispo = setDispo;
                UserID = "INTEX   ";
                // When INTEXMAP is missing or has no rows, the ITX fields keep their earlier
                // values; only the first row is read.
                if (!SetData.Tables.Contains("INTEXMAP")) return;
                if (SetData.Tables["INTEXMAP"].Rows.Count == 0) return;

                DataRow AINTEXMAP = SetData.Tables["INTEXMAP"].Rows[0];
                ITXMANDANT = AINTEXMAP["ITXMANDANT"].ToString();
                ITXVKKRS = AINTEXMAP["ITXVKKRS"].ToString();
                ITXVKLFD = AINTEXMAP["ITXVKLFD"].ToString();
                ITXUSER = AINTEXMAP["ITXUSER"].ToString();
                ITXDATE = AINTEXMAP["ITXDATE"].ToString();
                ITXDBVERSION = AINTEXMAP["ITXDBVERSION"].ToString();
            }
            catch (Exception ex)
            {
                Tracer.Error(ex.StackTrace, ex);
            }
        }

        /// <summary>
        /// A pos of "000" means the whole order; any other value selects the line whose EKPAUFPOS
        /// equals it.
        /// </summary>
        public void Delete(string client, string krs, string lfd, string pos = "000")
        {
            try
            {
                if (this.INTEXDBC == null)
                {
                    this.INTEXDBC = new INTEX.DataBase.Tools.INTEXDBC(this.OracleDB, this.proxy);
                }

                DataSet eKPOS = this.INTEXDBC.QueryEKPOS(client, krs, lfd, 1);
                // If the query returns no EKPOS table, nothing is deleted.
                if (!eKPOS.Tables.Contains("EKPOS"))
                {
                    return;
                }
                // Counts every line of the order, whatever pos is; the header delete below
                // compares against this.
                int ekposCount = eKPOS.Tables["EKPOS"].Rows.Count;
                int deleteCount = 0;
                IEnumerable<DataRow> EKPOSrows = from row in eKPOS.Tables["EKPOS"].AsEnumerable()
                                                select row;

                // In whole-order mode, a single line that is confirmed, approved or has received
                // quantity stops the delete before anything is removed.
                if (pos == "000")
                {
                    //先检查是否可以删
                    foreach (DataRow eKPOSrow in EKPOSrows)
                    {
                        // Convert.ToDecimal throws on an empty or non-numeric value; the outer
                        // catch logs it and deletes nothing.
                        decimal EKPME3 = Convert.ToDecimal(eKPOSrow["EKPME3"].ToString()); //采购数量
                        string EKPBEKZ = eKPOSrow["EKPBEKZ"].ToString(); //确认标记
                        string EKPKNTRNRL = eKPOSrow["EKPKNTRNRL"].ToString(); //审核标记

                        if (EKPBEKZ.Trim() != "")
                        {
                            MessageBox.Show("采购单数量已经确认，不能删除!");
                            return;
                        }
                        if (EKPKNTRNRL.Trim() != "")
                        {
                            MessageBox.Show("采购单已经审核，不能删除!");
                            return;
                        }
                        if (EKPME3 > 0)
                        {
                            MessageBox.Show("该采购单已经入库，不能删除!");
                            return;
                        }
                    }
                }
                // In single-line mode, a received line asks the user to confirm; answering No
                // stops the delete.
                if (pos != "000")
                {
                    //先检查是否可以删行
                    EKPOSrows = from row in eKPOS.Tables["EKPOS"].AsEnumerable()
                                where row["EKPAUFPOS"].ToString() == pos
                                select row;

                    foreach (DataRow eKPOSrow in EKPOSrows)
                    {
                        decimal EKPME3 = Convert.ToDecimal(eKPOSrow["EKPME3"].ToString()); //采购数量
                        if (EKPME3 > 0)
                            if (MessageBox.Show("需要继续单行删除，请确认", "该采购单已经入库，不能删除!", MessageBoxButton.YesNo) ==MessageBoxResult.No )
                                return; 
                    }
                }


                // Lines with received quantity are still skipped here, with a message, even if the
                // user answered Yes above.
                foreach (DataRow eKPOSrow in eKPOS.Tables["EKPOS"].Rows)
                {
                    string EKPAUFPOS = eKPOSrow["EKPAUFPOS"].ToString(); //订单项号
                    if (pos != "000" && EKPAUFPOS != pos)
                        continue;
                    decimal EKPME3 = Convert.ToDecimal(eKPOSrow["EKPME3"].ToString()); //采购数量
                    if (EKPME3 > 0)
                    {
                        MessageBox.Show("该采购单已经入库，不能删除!");
                        continue;
                    }
                    this.INTEXDBC.DeleteEKPOS(client, krs, lfd, EKPAUFPOS);
                    deleteCount++;
                    // Runs after each deleted line, passing "EK" with the line's keys.
                    this.INTEXDBC.UpdateICC_ABAUFM("EK",client, krs, lfd, EKPAUFPOS);
                }

                if (deleteCount == ekposCount)
                {
                    this.INTEXDBC.DeleteEKKOPF(client, krs, lfd);
                }
            }
            catch (Exception ex)
            {
                // Failures are only logged, and lines deleted before the error stay deleted.
                Tracer.Error(ex.StackTrace, ex);
            }
        }
    }
}
