// Stand-in for the Excel automation library, which drives Microsoft Excel. This one starts no
// Excel: it reads .xls and .xlsx workbooks through ExcelDataReader.
using System;
using System.Data;
using System.IO;
using System.Linq;
using ExcelDataReader;

namespace ExcelX.ExcelLib
{
    public class ExcelAgent : IDisposable
    {
        public ExcelAgent(string file)
        {
        }

        /// <summary>
        /// One table per worksheet (all of them when sheet is ""), named after the sheet. The first
        /// row gives the column names, each later non-empty row a DataRow of strings; at most
        /// columns columns are read. The file is closed again before this returns.
        /// </summary>
        public DataSet LoadDataTableDef(string file, string sheet, int columns)
        {
            DataSet set = new DataSet();
            using (FileStream stream = File.Open(file, FileMode.Open, FileAccess.Read))
            using (IExcelDataReader reader = ExcelReaderFactory.CreateReader(stream))
            {
                do
                {
                    if (sheet != "" && reader.Name != sheet)
                    {
                        continue;
                    }
                    DataTable tb = new DataTable(reader.Name);
                    int count = Math.Min(reader.FieldCount, columns);
                    while (reader.Read())
                    {
                        string[] cells = Enumerable.Range(0, count).Select(i => reader.GetValue(i)?.ToString()).ToArray();
                        if (tb.Columns.Count == 0)
                        {
                            foreach (string name in cells)
                            {
                                tb.Columns.Add(name, typeof(string));
                            }
                        }
                        else if (cells.Any(c => c != null))
                        {
                            tb.Rows.Add(cells);
                        }
                    }
                    set.Tables.Add(tb);
                }
                while (reader.NextResult());
            }
            return set;
        }

        public void Close()
        {
        }

        public void KillExcelProcess()
        {
        }

        public void Dispose()
        {
        }
    }
}
