/*
 * Drives DORRIVOData end to end against the in-memory ERP tables. One test converts a job into
 * purchase lines and their header, checks that a job without a header saves nothing, and checks
 * that AutoRun stops. The other tests check the login against HRSTAMM and the workbook-based
 * production setup.
 */
using System;
using System.Data;
using System.Data.OracleClient;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using INTEX.DataBase.Tools;
using ReflectionStudio.Core;
using WPFExcelReport;
using Xunit;

namespace WPFExcelReport.Tests
{
    public class JobTests
    {
        private static DataTable Table(string name, string[] columns, params object[][] rows)
        {
            DataTable tb = new DataTable(name);
            for (int i = 0; i < columns.Length; i++)
            {
                // Column types come from the first row's values, so every call needs at least one
                // row. The header's quantity columns become double columns this way.
                tb.Columns.Add(columns[i], rows[0][i].GetType());
            }
            foreach (object[] row in rows)
            {
                tb.Rows.Add(row);
            }
            return tb;
        }

        [Fact]
        public void SaveJobConvertsTheLinesAndTheirHeaderIntoTheErp()
        {
            // The converter and the query below share this one connection object, and the
            // in-memory tables are kept per connection, so the query sees what AutoConvert saved.
            OracleConnection conn = new OracleConnection();
            IntexReptServBLClient proxy = new IntexReptServBLClient();
            string[] lines = { "EKPAUFKRS", "EKPAUFLFD", "EKPAUFPOS", "EKPLIEFNR", "EKPAUFGRP", "EKPAUFART", "EKPARTGR", "EKPNEUB", "EKPNEUD", "EKKBUCHKRS", "EKPME1", "EKPWE1" };
            string[] header = { "EKKAUFKRS", "EKKAUFLFD", "EKKNEUB", "EKKNEUD", "EKKAUFGRP", "EKKAUFART", "EKKARTGR", "EKKBUCHKRS", "EKKLIEFNR", "EKKME1", "EKKWE1" };
            DataSet jobdata = new DataSet();
            jobdata.Tables.Add(Table("EKPOS_EXT", lines,
                new object[] { "C0", "100227", "001", "L01", "G1", "A1", "YARN", "ITX", "20240305", "B1", "10", "100" },
                new object[] { "C0", "100227", "002", "L01", "G1", "A1", "YARN", "ITX", "20240305", "B1", "2.5", "25" }));
            jobdata.Tables.Add(Table("EKKOPF_EXT", header,
                new object[] { "C0", "100227", "ITX", "20240305", "G1", "A1", "YARN", "B1", "L01", 12.5, 125.0 }));

            new DORRIVOData(conn, proxy).AutoConvert(jobdata);

            INTEXDBC erp = new INTEXDBC(conn, proxy);
            // The job rows carry no client column, yet the lines are expected under client "00".
            // Sorting by EKPAUFPOS fixes the order for the index-based checks.
            DataRow[] saved = erp.QueryEKPOS("00", "C0", "100227", 1).Tables["EKPOS"].Select("", "EKPAUFPOS");
            Assert.Equal(new[] { "001", "002" }, saved.Select(row => row["EKPAUFPOS"]));
            Assert.Equal("2.5", saved[1]["EKPME1"]);
            // EKPME3 is absent from the job, so the conversion is expected to fill it with "0".
            Assert.Equal("0", saved[1]["EKPME3"]);
            // The header is looked up through the saved line's client, series and number.
            DataTable head = erp.QueryEKKOPF(saved[0], 3).Tables["EKKOPF"];
            Assert.Equal(12.5, Convert.ToDouble(head.Rows.Cast<DataRow>().Single()["EKKME1"]));

            // A job whose conversion fails partway (no header table) saves none of its lines.
            DataSet headless = new DataSet();
            headless.Tables.Add(Table("EKPOS_EXT", lines, new object[] { "C0", "100228", "001", "L01", "G1", "A1", "YARN", "ITX", "20240305", "B1", "10", "100" }));
            new DORRIVOData(conn, proxy).AutoConvert(headless);
            Assert.Empty(erp.QueryEKPOS("00", "C0", "100228", 1).Tables["EKPOS"].Rows);

            // GetJob throws here, as the job folders under C:\IntexReport are missing: AutoRun must stop.
            Assert.True(Task.Run(() => new DORRIVOData(conn, proxy).AutoRun()).Wait(10000));
        }

        [Fact]
        public void LogInAcceptsTheUserWithItsPasswordOnly()
        {
            DORRIVOData data = new DORRIVOData(new OracleConnection(), new IntexReptServBLClient());

            // The user ID keeps its padding to eight characters. A wrong password gives a set with
            // no tables at all, not an empty table.
            DataSet user = data.LogIn("00", "INTEX   ", new NetworkCredential("", "intex").SecurePassword);
            Assert.Equal("V", user.Tables[0].Rows[0]["HRSPRKZ"]);
            Assert.Empty(data.LogIn("00", "INTEX   ", new NetworkCredential("", "wrong").SecurePassword).Tables);
        }

        [Fact]
        public void ProductionSetupIsReadFromTheWorkbookAndSaved()
        {
            DORRIVOData data = new DORRIVOData(new OracleConnection(), new IntexReptServBLClient());

            DataTable setup = data.ResetSetDispo().Tables["PRODSETUP"];
            Assert.Equal(new[] { "SETID", "ARTGR", "DAYS" }, setup.Columns.Cast<DataColumn>().Select(column => column.ColumnName));
            Assert.Equal("FABRIC", setup.Rows[1]["ARTGR"]);

            data.SaveSetDispo(setup);
            DataSet saved = new DataSet();
            saved.ReadXml(Path.Combine(PathHelper.ApplicationPath, @"Report\Interface\DATADISPO.XML"));
            // Rows are compared value by value, in order, after reading the saved XML back from
            // Report\Interface under the program folder.
            Assert.Equal(setup.Rows.Cast<DataRow>().Select(row => row.ItemArray), saved.Tables["PRODSETUP"].Rows.Cast<DataRow>().Select(row => row.ItemArray));
        }
    }
}
