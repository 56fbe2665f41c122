/*
 * Base for report query objects: holds the Oracle connection, service client and login fields that
 * subclasses share, plus fixed-width string helpers and a password check. Both fields-setting
 * constructors leave MANDANT, SPRACHKZ, WorkingDate and exAgent unset, and the dictionary one also
 * leaves UserID null.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OracleClient;
using System.Net;
using System.Security;
using ExcelX.ExcelLib;
using INTEX.DataBase.Tools;
using ReflectionStudio.Core.Events;

namespace WPFExcelReport
{
    /// <summary>
    /// 报表查询对象的基类: connection, login and the string helpers
    /// </summary>
    public class BaseFunction
    {
        public OracleConnection OracleDB;
        public IntexReptServBLClient proxy;
        public string UserID;
        public string MANDANT;
        public string SPRACHKZ;
        public string WorkingDate;
        public ExcelAgent exAgent;

        public BaseFunction()
        {
        }

        /// <summary>
        /// The default user ID is eight blanks, the width the user IDs in the tests are padded to.
        /// </summary>
        public BaseFunction(OracleConnection _OracleDB, IntexReptServBLClient _proxy, string userID = "        ")
        {
            OracleDB = _OracleDB;
            proxy = _proxy;
            UserID = userID;
        }

        public BaseFunction(Dictionary<string, object> DicGlobalPara)
        {
            OracleDB = (OracleConnection)DicGlobalPara["OracleDB"];
            proxy = (IntexReptServBLClient)DicGlobalPara["proxy"];
        }

        public String Right(String str, int num)
        {
            //截取字符串右边的内容
            try
            {
                int len = str.Length;
                // Right("ABCDE", 2) gives "DE"; when num exceeds the length, is negative or str is
                // null, the exception is swallowed and str comes back as it was.
                str = str.Substring(len - num, num);
            }
            catch (Exception)
            {
            }
            return str;
        }

        public String Left(String str, int num)
        {
            //截取字符左边的内容
            try
            {
                int len = str.Length;
                // Eighty blanks are appended so that Left("AB", 4) gives "AB  ". If num exceeds
                // the padded length, the padded string itself is returned.
                str += "                                                                                ";
                str = str.Substring(0, num);
            }
            catch (Exception)
            {
            }
            return str;
        }

        /// <summary>
        /// The user's HRSTAMM row when the user exists and the password matches; otherwise a set
        /// with no table.
        /// </summary>
        public DataSet LogIn(string MANDANT, string UserID, SecureString Pwd)
        {
            DataSet result = new DataSet();
            try
            {
                // An unknown user gives an empty HRSTAMM table, so the row count check below turns
                // it into the empty result.
                DataSet user = new INTEXDBC(OracleDB, proxy).QueryHRSTAMM(MANDANT, UserID);
                DataTable tb = user.Tables["HRSTAMM"];
                // The stored password is trimmed of padding and compared in plain text with the
                // SecureString unwrapped through NetworkCredential.
                if (tb.Rows.Count > 0 && tb.Rows[0]["HRPASSWORT"].ToString().Trim() == new NetworkCredential("", Pwd).Password)
                {
                    result = user;
                }
            }
            catch (Exception ex)
            {
                // Any failure is only traced, so a caller sees it as a refused login.
                Tracer.Error(ex.StackTrace, ex);
            }
            return result;
        }
    }
}
