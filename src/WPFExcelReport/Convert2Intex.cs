using System.Data;
using System.Data.OracleClient;
using INTEX.DataBase.Tools;

namespace Intex.Tools
{
    /// <summary>
    /// Fills the ERP rows field by field from the interface maps (EKMAPINTEX.XML).
    /// </summary>
    public class Convert2Intex
    {
        public DataRow dwIntexStd;

        public Convert2Intex(DataSet SetExt, DataRow dwIntexStd, OracleConnection OracleDB, IntexReptServBLClient proxy)
        {
            this.dwIntexStd = dwIntexStd;
        }

        /// <summary>
        /// Sets the map's FIELD of the target row to the source row's SOURCE column, or to the
        /// map's VALUE when SOURCE is empty; the field is added as a string column when missing.
        /// </summary>
        public void GetCovnertValue(ref DataRow dwTarget, DataRow dwMap, DataRow dwSource)
        {
            string field = dwMap["FIELD"].ToString().Trim();
            string source = dwMap["SOURCE"].ToString().Trim();
            if (!dwTarget.Table.Columns.Contains(field))
            {
                dwTarget.Table.Columns.Add(field, typeof(string));
            }
            dwTarget[field] = source == "" ? dwMap["VALUE"] : dwSource[source];
        }
    }
}
