/*
 * Turns purchase-order spreadsheets into INTEX purchase records through a folder queue.
 * LoadExcelVKVV reads each EK* workbook from the EXCEL folder and writes it as a time-stamped XML
 * file to 01Temp. AutoRun then repeatedly calls GetJob, which moves queued files to 02Incoming,
 * reads one, and adds EKKOPF_EXT header rows built by grouping its EKPOS_EXT lines by order key.
 * AutoConvert merges that job with the EKMAPINTEX.XML mapping tables into SetExt, maps every line
 * and header row into EKPOS and EKKOPF tables, and hands them to DORRIVO2INTEX to execute.
 * TraceMessage collects a running log from the consolidation and conversion steps.
 */
using System;
using System.IO;
using System.Data;
using ExcelX.ExcelLib;
using ReflectionStudio.Core;
using INTEX.DataBase;
using INTEX.DataBase.Tools;
using System.Collections;
using System.Collections.Generic;
using ReflectionStudio.Core.Events;
using Intex.Tools;
using System.Data.OracleClient;
using System.Linq;
using System.Windows;

namespace WPFExcelReport
{
    public class DORRIVOData : BaseFunction
    {
        /// <summary>
        /// Starts null; ConvertToIntex passes it into each new Convert2Intex and then stores the
        /// row that converter exposes, so later calls reuse it.
        /// </summary>
        private DataRow dwIntexStd;
        public Convert2Intex Convert2Intex;
        /// <summary>
        /// Working set for one conversion pass: AutoConvert replaces it with the job data plus the
        /// mapping tables, and both Convert2 methods read their map tables from it.
        /// </summary>
        public DataSet SetExt;
        /// <summary>
        /// Only the Oracle constructor creates this, so ValidateEK needs an instance built that
        /// way.
        /// </summary>
        private INTEXDBC INTEXDBC;

        public string ApplicationPath
        {
            // Directory of the running WinForms executable, not the PathHelper.ApplicationPath the
            // interface files are read from.
            get { return Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath); }
        }

        /// <summary>
        /// Only ever appended to in this class, so it grows across every file handled in one
        /// AutoRun.
        /// </summary>
        public string TraceMessage = "";

        /// <summary>
        /// Moves every file from 01Temp into 02Incoming, but converts only the first incoming file
        /// per call. last becomes true when at most one file was waiting, or when a step throws,
        /// so the caller keeps calling until the queue is down to its final file or empty.
        /// </summary>
        public DataSet GetJob(ref bool last)
        {
            DataSet ds = new DataSet();
            DataSet dsUnion = new DataSet();
            string destfile;
            string[] filelist;
            try
            {
                string sourceDir = @"C:\IntexReport\Data\YCAATEK\01Temp";
                filelist = Directory.GetFiles(sourceDir);
                foreach (string file in filelist)
                {
                    // The target path is made by swapping the folder segment, so a file keeps its
                    // name: 01Temp\EK1_5.XML becomes 02Incoming\EK1_5.XML.
                    destfile = file.Replace("\\01Temp\\", "\\02Incoming\\");
                    File.Move(file, destfile);
                }
                string strPath = @"C:\IntexReport\Data\YCAATEK\02Incoming";
                filelist = Directory.GetFiles(strPath);
                if (filelist.Length > 0)
                {
                    // Which file counts as first follows the order Directory.GetFiles returns; the
                    // rest wait in 02Incoming for later calls.
                    string strFile = filelist[0];
                    ds.ReadXml(strFile);
                    dsUnion.Merge(ds);
                    // The merged set is passed in so CreateEKKOPF_EXT can find EKPOS_EXT; merging
                    // its result back means the returned set holds the file's own tables plus
                    // EKKOPF_EXT.
                    ds = ConsolidateData(dsUnion, strFile);
                    dsUnion.Merge(ds);
                    // The move to 03Done comes only after reading and consolidating; if ReadXml
                    // throws, the file stays in 02Incoming and last is set by the catch.
                    destfile = strFile.Replace("\\02Incoming\\", "\\03Done\\");
                    File.Move(strFile, destfile);
                }
                if (filelist.Length <= 1)
                {
                    last = true;
                }
            }
            catch (Exception Exp)
            {
                last = true;
                Tracer.Error(Exp.StackTrace, Exp);
            }
            return dsUnion;
        }

        /// <summary>
        /// Leaves SetExt and INTEXDBC null until something assigns them.
        /// </summary>
        public DORRIVOData()
        {
        }

        public DORRIVOData(OracleConnection _OracleDB,
           IntexReptServBLClient _proxy, string userID = "        ")
            : base(_OracleDB, _proxy, userID)
        {
            // Empty until AutoConvert replaces it with a job.
            SetExt = new DataSet();
            INTEXDBC = new INTEX.DataBase.Tools.INTEXDBC(_OracleDB, _proxy);
        }

        public DORRIVOData(Dictionary<string, object> DicGlobalPara)
            : base(DicGlobalPara)
        {

        }

        /// <summary>
        /// Runs jobs until GetJob reports the last file. data starts empty on each pass, so each
        /// AutoConvert pass receives the lines and headers of the newest file only.
        /// </summary>
        public void AutoRun()
        {
            //程序自动执行
            DataSet data = new DataSet();
            bool last = false;
            do
            {
                last = false;
                // A fresh set each pass keeps one file's tables from being merged into the next
                // pass.
                data = new DataSet();
                DataSet data1 = GetJob(ref last);
                data.Merge(data1);
                // AutoConvert catches its own exceptions, so a failed file does not stop the loop;
                // only GetJob's last flag does.
                AutoConvert(data);
            }

            while (!last);
        }

        /// <summary>
        /// Created by AutoConvert on each pass, or lazily by ValidateEK when still null.
        /// </summary>
        private DORRIVO2INTEX m_wintex;

        private SETINTEXDB INTEXDB = new SETINTEXDB();

        /// <summary>
        /// Default INTEX settings held as fixed strings; several are space-padded to fixed widths,
        /// so trimming or shortening them changes the value.
        /// </summary>
        public string ITXMANDANT = "00";
        public string ITXDBVERSION = "50.24";
        public string ITXUSER = "INTEXMAP";
        public string ITXDATE = "20120723";
        public string ITXLOOMTYPE = "T610  ";

        public string ITXFART = "                    ";
        public string ITXGART = "                    ";
        public string ITXBART = "                    ";
        public string ITXFVAR = "  ";
        public string ITXGVAR = "  ";
        public string ITXBVAR = "1 ";
        public string ITXFCOLOR = "          ";
        public string ITXGCOLOR = "          ";
        public string ITXBCOLOR = "          ";
        public string ITXFFINISH = "          ";
        public string ITXCADID = "1";
        public string ITXWBLO = "TX";
        public string ITXWBLB = "01";

        public string CADCHAR = " ";
        public string ITXCHAR = " ";
        /// <summary>
        /// Not read anywhere in this class.
        /// </summary>
        public Dictionary<string, object> CADTable = new Dictionary<string, object>();

        public DataSet ResetSetInterface()
        {
            DataSet retSet = new DataSet();
            DataSet SetInterface = new DataSet();
            string strfile = Path.Combine(PathHelper.ApplicationPath, @"Report\Interface\EKMAPINTEX.XML");
            // The mapping tables EKPOS_MAP and EKKOPF_MAP that the Convert2 methods look up are
            // read from SetExt after this file is merged in.
            SetInterface.ReadXml(strfile);

            retSet.Merge(SetInterface);

            return retSet;
        }
        /// <summary>
        /// 自动转化数据
        /// </summary>
        /// <param name="jobdata">指示数据</param>
        public void AutoConvert(DataSet jobdata)
        {
            try
            {
                DataSet setIntex = new DataSet();
                // SetExt is the caller's object itself, so merging the interface tables also adds
                // them to jobdata.
                SetExt = jobdata;
                SetExt.Merge(ResetSetInterface());
                //将指示数据中的数据转化为INTEX的数据格式
                bool success = true;
                string failreason = "";
                // success turns false only when ConvertToIntex throws; a header row that maps to
                // nothing is logged in TraceMessage but still counts as success.
                setIntex = ConvertToIntex(ref success, ref failreason);
                if (!success) { return; }

                m_wintex = new DORRIVO2INTEX(OracleDB, proxy);
                // ReSet loads the converted EKPOS and EKKOPF tables before Execute runs, so the
                // order of these two calls matters.
                m_wintex.ReSet(setIntex, null);
                m_wintex.Execute(null);
                //数据保存到Intex
                EventDispatcher.Instance.RaiseStatus("保存到Intex:", StatusEventType.Information);

            }
            catch (Exception Exp)
            {
                Tracer.Error(Exp.StackTrace, Exp);
            }
        }

        public DataSet ValidateEK(DataRow dwInput, ref bool IsValid)
        {
            DataSet ds = new DataSet();
            DataSet dsUnion = new DataSet();
            // This writes the company code into the caller's row before the query, so the row is
            // changed even when validation fails.
            dwInput["EKPMANDANT"] = "00";
            string strKRS = dwInput["EKPAUFKRS"].ToString();
            string strLFD = dwInput["EKPAUFLFD"].ToString();
            // The result is merged into dsUnion so both missing-table and zero-row outcomes can be
            // checked on one set.
            ds = INTEXDBC.QueryEKKOPF(dwInput, 3);
            dsUnion.Merge(ds);
            if (m_wintex == null)
            {
                m_wintex = new DORRIVO2INTEX(OracleDB, proxy);
            }
            if (!dsUnion.Tables.Contains("EKKOPF"))
            {
                // An order with no header in INTEX is deleted by order key with "000" as the last
                // key part; IsValid is left as the caller passed it.
                m_wintex.Delete("00", strKRS, strLFD, "000");
                MessageBox.Show("采购单" + strKRS + strLFD + " 无效，强制删除,请立即联系程序员");
                return dsUnion;

            }
            if (dsUnion.Tables["EKKOPF"].Rows.Count == 0)
            {
                m_wintex.Delete("00", strKRS, strLFD, "000");
                MessageBox.Show("采购单" + strKRS + strLFD + " 无效，强制删除,请立即联系程序员");
                return dsUnion;
            }
            // IsValid is only ever set to true here; callers must start it at false.
            IsValid = true;
            return dsUnion;

        }

        public DataSet ResetSetDispo(string setID = "")
        {
            DataSet retSet = new DataSet();
            DataSet Dispo = new DataSet();
            try
            {
                string strFilName = Path.Combine(PathHelper.ApplicationPath, @"Report\Interface\PRODSETUP.xls");
                if (!File.Exists(strFilName))
                {
                    return retSet;

                }
                // An agent that already exists is reused as it is.
                if (exAgent == null)
                {
                    exAgent = new ExcelAgent(strFilName);
                }
                // The sheet definition is read with 100 as the row or column limit of
                // LoadDataTableDef, written to PRODSETUP.XML, then read back through LoadSetDispo
                // so the result matches what a later LoadSetDispo returns.
                Dispo = exAgent.LoadDataTableDef(strFilName, "", 100);
                //保存为XML和DataSet，以方便处理
                strFilName = Path.Combine(PathHelper.ApplicationPath, @"Report\Interface\PRODSETUP.XML");
                if (File.Exists(strFilName))
                {
                    File.Delete(strFilName);
                }
                Dispo.WriteXml(strFilName);
                Dispo = LoadSetDispo(setID);
                retSet.Merge(Dispo);
            }
            catch (Exception Exp)
            {
                Tracer.Error(Exp.StackTrace, Exp);
            }
            return retSet;
        }
        public DataSet LoadSetDispo(string setID = "")
        {
            DataSet retSet = new DataSet();
            DataSet Dispo = new DataSet();
            try
            {
                string strFilName = Path.Combine(PathHelper.ApplicationPath, @"Report\Interface\PRODSETUP.XML");
                // With no saved XML the caller gets an empty set rather than an exception.
                if (!File.Exists(strFilName))
                {
                    return retSet;
                }
                Dispo.ReadXml(strFilName);
                retSet.Merge(Dispo);
            }
            catch (Exception Exp)
            {
                Tracer.Error(Exp.StackTrace, Exp);
            }
            return retSet;
        }

        public void SaveSetDispo(DataTable tbDispo)
        {
            DataSet Dispo = new DataSet();
            try
            {
                Dispo.Merge(tbDispo);
                //保存为XML和DataSet，以方便处理
                string strFilName = Path.Combine(PathHelper.ApplicationPath, @"Report\Interface\DATADISPO.XML");
                if (File.Exists(strFilName))
                {
                    File.Delete(strFilName);
                }
                Dispo.WriteXml(strFilName);
            }
            catch (Exception Exp)
            {
                Tracer.Error(Exp.StackTrace, Exp);
            }
        }
        private DataSet CreateEKKOPF_EXT(DataSet src, string file)
        {
            DataSet ConsSet = new DataSet();//数据集联合用于输出
            try
            {
                DataTable tb = new DataTable();
 
                tb.Columns.Add("EKKAUFKRS", typeof(string));
                tb.Columns.Add("EKKAUFLFD", typeof(string));

                tb.Columns.Add("EKKNEUB", typeof(string));
                tb.Columns.Add("EKKNEUD", typeof(string));
                tb.Columns.Add("EKKAUFGRP", typeof(string));
                tb.Columns.Add("EKKAUFART", typeof(string));
                tb.Columns.Add("EKKARTGR", typeof(string));
                tb.Columns.Add("EKKBUCHKRS", typeof(string));
                tb.Columns.Add("EKKLIEFNR", typeof(string));
                // The two quantity columns are double, unlike the string columns in EKPOS_EXT that
                // feed them.
                tb.Columns.Add("EKKME1", typeof(double));
                tb.Columns.Add("EKKWE1", typeof(double));

                //采购相关数据
                var JobData = from EKP in src.Tables["EKPOS_EXT"].AsEnumerable()
                              group EKP by new
                              {
                                  // One header per distinct order key: lines with KRS A1, LFD 001
                                  // and KRS A1, LFD 002 give two headers, three lines with the
                                  // same key give one.
                                  KRS = EKP["EKPAUFKRS"],
                                  LFD = EKP["EKPAUFLFD"]
                              } into g
                              select new
                              {
                                  // Text fields take the largest string in the group, so lines
                                  // that differ in, say, supplier number yield a single header
                                  // with only the highest value.
                                  EKP = g.Key,
                                  EKKNEUB = g.Max(EKP => EKP.Field<string>("EKPNEUB")),
                                  EKKNEUD = g.Max(EKP => EKP.Field<string>("EKPNEUD")),
                                  EKKAUFGRP = g.Max(EKP => EKP.Field<string>("EKPAUFGRP")),
                                  EKKAUFART = g.Max(EKP => EKP.Field<string>("EKPAUFART")),
                                  EKKARTGR = g.Max(EKP => EKP.Field<string>("EKPARTGR")),
                                  EKKLIEFNR = g.Max(EKP => EKP.Field<string>("EKPLIEFNR")),
                                  EKKBUCHKRS = g.Max(EKP => EKP.Field<string>("EKKBUCHKRS")),
                                  EKKME1 = g.Sum(EKP => Convert.ToDouble(EKP.Field<string>("EKPME1"))),
                                  EKKWE1 = g.Sum(EKP => Convert.ToDouble(EKP.Field<string>("EKPWE1")))

                              };

                foreach (var EKKOPF in JobData)
                {
                    DataRow dw = tb.NewRow();
                    dw["EKKAUFKRS"] = EKKOPF.EKP.KRS;
                    dw["EKKAUFLFD"] = EKKOPF.EKP.LFD;
                    dw["EKKNEUB"] = EKKOPF.EKKNEUB;
                    dw["EKKNEUD"] = EKKOPF.EKKNEUD;
                    dw["EKKAUFGRP"] = EKKOPF.EKKAUFGRP;
                    dw["EKKAUFART"] = EKKOPF.EKKAUFART;
                    dw["EKKARTGR"] = EKKOPF.EKKARTGR;
                    dw["EKKLIEFNR"] = EKKOPF.EKKLIEFNR;
                    dw["EKKBUCHKRS"] = EKKOPF.EKKBUCHKRS;
                    dw["EKKME1"] = EKKOPF.EKKME1;
                    dw["EKKWE1"] = EKKOPF.EKKWE1;
                    tb.Rows.Add(dw);
                }
                tb.TableName = "EKKOPF_EXT";
                ConsSet.Merge(tb);
                // When no groups exist, reading the first row throws; ConsSet already holds the
                // empty EKKOPF_EXT table merged just above, and the catch logs the exception.
                TraceMessage += tb.Rows[0]["EKKAUFKRS"].ToString()+ tb.Rows[0]["EKKAUFLFD"].ToString()+"创建"   + Environment.NewLine;
            }
            catch (Exception Exp)
            {
                Tracer.Error(Exp.StackTrace, Exp);
                TraceMessage += Exp.StackTrace + Environment.NewLine + Exp.Message;

            }
            return ConsSet;

        }
        private DataSet ConsolidateData(DataSet src, string file)
        {
            DataSet retSet = new DataSet();
            DataSet ConsSet = new DataSet();//数据集联合用于输出
            try
            {
                // Only the EKKOPF_EXT table comes back; the source tables are not copied into the
                // result.
                ConsSet = CreateEKKOPF_EXT(src, file);
                retSet.Merge(ConsSet);
            }
            catch (Exception Exp)
            {

                Tracer.Error(Exp.StackTrace, Exp);
            }
           
            return retSet;
        }
        public DataSet LoadExcelVKVV()
        {
            //读取EXcel文件并输出
            DataSet retSet = new DataSet();
            DataSet fileSet = new DataSet();
            try
            {
                ///设置文件的路径
                string[] files = Directory.GetFiles(@"C:\IntexReport\Data\YCAATEK\EXCEL");
                foreach (string file in files)
                {
                    // Files are matched on the name after the last backslash; the backup copies
                    // start with "P_", so they are not picked up again.
                    string shortFile = file.Substring(file.LastIndexOf("\\") + 1);
                    if (shortFile.StartsWith("EK"))
                    {
                        EventDispatcher.Instance.RaiseStatus("装载:" + shortFile + "开始", StatusEventType.Information);

                        if (exAgent == null)
                        {
                            exAgent = new ExcelAgent(file);
                        }
                        if (File.Exists(file))
                        {
                            //读取Excle文件并保存到本地
                            fileSet = exAgent.LoadDataTableDef(file, "", 50);
                            retSet.Merge(fileSet);
                            // The queue file name gets the current file time before the extension:
                            // EK01.xls becomes EK01_<filetime>.XML, so repeated loads of the same
                            // name do not collide.
                            string XMLFile = @"C:\IntexReport\Data\YCAATEK\01Temp\" + shortFile.Replace(".xls", "_" + DateTime.Now.ToFileTime().ToString() + ".XML");
                            if (File.Exists(XMLFile))
                            {
                                File.Delete(XMLFile);
                            }
                            if (fileSet != null)
                            {
                                fileSet.WriteXml(XMLFile);
                            }
                            //复制到备份目录
                            File.Copy(file, @"C:\IntexReport\Data\YCAATEK\EXCEL" + "\\P_" + shortFile, true);
                            //关闭exAgent
                            exAgent.Close();
                            File.Delete(file);

                            EventDispatcher.Instance.RaiseStatus("装载:" + shortFile + "完成", StatusEventType.Information);
                        }
                    }
                }
            }
            catch (Exception Exp)
            {
                Tracer.Error(Exp.StackTrace, Exp);
            }
            finally
            {
                if (exAgent != null)
                {
                    // Runs whether or not a file failed, so the Excel process is killed and the
                    // agent cleared, and the next call starts with a new agent.
                    exAgent.KillExcelProcess();
                    exAgent.Dispose();
                    GC.Collect();
                    exAgent.Close();
                    exAgent = null;
                }
            }
            return retSet;
        }




        public DataSet ConvertToIntex(ref bool success, ref string failreason)
        {
            DataSet retSet = new DataSet();
            DataSet rds = new DataSet();
            try
            {
                // A new converter is built for every call, from the current SetExt and the
                // standard row kept from the previous run.
                Convert2Intex = new Convert2Intex(SetExt, dwIntexStd, this.OracleDB, proxy);
                this.dwIntexStd = Convert2Intex.dwIntexStd;
                // Lines are converted before headers; because each result is merged into retSet,
                // all EKPOS rows end up in one EKPOS table and all headers in one EKKOPF table.
                foreach (DataRow dwData in SetExt.Tables["EKPOS_EXT"].Rows)
                {
                    rds = Convert2EKPOS(dwData);
                    retSet.Merge(rds);
                }

                foreach (DataRow dwData in SetExt.Tables["EKKOPF_EXT"].Rows)
                {
                    rds = Convert2EKKOPF(dwData);
                    retSet.Merge(rds);
                    // For an empty header result, it logs the key of the row being converted.
                    if (rds.Tables[0].Rows.Count == 0)
                        TraceMessage += dwData["EKKAUFKRS"].ToString() + dwData["EKKAUFLFD"].ToString();
                }
            }
            catch (Exception Exp)
            {
                // Any exception ends conversion for the whole file; rows merged before it stay in
                // retSet, but AutoConvert discards them because success is false.
                success = false;
                Tracer.Error(Exp.StackTrace, Exp);
                TraceMessage += Exp.StackTrace + Environment.NewLine + Exp.Message;

            }
            return retSet;
        }

        /// <summary>
        /// 表接口
        /// </summary>
        /// <param name="dwData">数据表行</param>
        public DataSet Convert2EKPOS(DataRow dwData)
        {
            DataSet retSet = new DataSet();
            DataTable dtMap = SetExt.Tables["EKPOS_MAP"];//这个值在intex区
            DataTable dtEKPOS = new DataTable();
            dtEKPOS.TableName = "EKPOS";
            // The target row starts on a table with no columns; GetCovnertValue takes it by ref
            // and fills it for each map row.
            DataRow dwEKPOS = dtEKPOS.NewRow();
            var dataMap =
                 from dwMap in dtMap.AsEnumerable()
                 where  dwMap["FILE"].ToString().Trim() == "EKPOS"
                 select dwMap;
             foreach (DataRow ddw in dataMap)
             {
                     Convert2Intex.GetCovnertValue(ref dwEKPOS, ddw, dwData);
                    
              }

                //完成生成采购行
                dtEKPOS.Rows.Add(dwEKPOS);
                retSet.Merge(dtEKPOS);

            return retSet;
        }
        /// <summary>
        /// 表接口
        /// </summary>
        /// <param name="dwData">数据表行</param>
        public DataSet Convert2EKKOPF(DataRow dwData)
        {
            DataSet retSet = new DataSet();
            DataTable dtMap = SetExt.Tables["EKKOPF_MAP"];//这个值在intex区
            DataTable dtEKKOPF = new DataTable();
            dtEKKOPF.TableName = "EKKOPF";
            DataRow dwEKKOPF = dtEKKOPF.NewRow();
            var dataMap =
                 from dwMap in dtMap.AsEnumerable()
                 where dwMap["FILE"].ToString().Trim() == "EKKOPF"
                 select dwMap;
            foreach (DataRow ddw in dataMap)
            {

                Convert2Intex.GetCovnertValue(ref dwEKKOPF, ddw, dwData);
                
            }

            dtEKKOPF.Rows.Add(dwEKKOPF);
            retSet.Merge(dtEKKOPF);

            return retSet;
        }
    }
}
