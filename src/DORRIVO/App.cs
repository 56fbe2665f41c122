using System;
using System.Collections.Generic;
using System.Data.OracleClient;
using System.Windows;
using INTEX.DataBase.Tools;

namespace DORRIVO
{
    /// <summary>
    /// Does the report shell's part: hands the window its connection, service client and login,
    /// then shows it. Command line: DORRIVO.exe [USER [PASSWORD]].
    /// </summary>
    public static class App
    {
        [STAThread]
        public static void Main(string[] args)
        {
            Dictionary<string, object> dicParamater = new Dictionary<string, object>();
            // OracleConnection refuses the OLE DB provider part of the setting.
            dicParamater["OracleDB"] = new OracleConnection(Properties.Settings.Default.ConnectionString.Replace("Provider=MSDAORA;", ""));
            dicParamater["proxy"] = new IntexReptServBLClient();
            dicParamater["User"] = args.Length > 0 ? args[0] : "";
            dicParamater["Pwd"] = args.Length > 1 ? args[1] : "";

            WPFExcelReport.DORRIVO document = new WPFExcelReport.DORRIVO();
            document.SetUp(dicParamater);
            new Application().Run(new Window { Content = document, Title = document.Name });
        }
    }
}
