// Stand-in for the ERP's database library, whose Oracle database can't be had here. The ERP
// tables live in memory, one SETINTEXDB per OracleConnection, starting from INTEXDB.XML (the
// user table HRSTAMM); nothing is written back to the file.
using System;
using System.Data;
using System.Data.OracleClient;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;

namespace INTEX.DataBase.Tools
{
    public class INTEXDBC
    {
        private static readonly ConditionalWeakTable<OracleConnection, SETINTEXDB> Databases = new ConditionalWeakTable<OracleConnection, SETINTEXDB>();
        private static readonly string[] EKKOPFKey = { "EKKMANDANT", "EKKAUFKRS", "EKKAUFLFD" };
        private static readonly string[] EKPOSKey = { "EKPMANDANT", "EKPAUFKRS", "EKPAUFLFD", "EKPAUFPOS" };
        private readonly SETINTEXDB db;

        public INTEXDBC(OracleConnection OracleDB, IntexReptServBLClient proxy)
        {
            db = Databases.GetValue(OracleDB, c =>
            {
                SETINTEXDB set = new SETINTEXDB();
                set.ReadXml(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "INTEXDB.XML"));
                return set;
            });
        }

        public void SaveEKKOPF(DataRow dwData, string dbVersion)
        {
            Save("EKKOPF", EKKOPFKey, dwData);
        }

        public void SaveEKPOS(DataRow dwData, string dbVersion)
        {
            Save("EKPOS", EKPOSKey, dwData);
        }

        public DataSet QueryEKPOS(string client, string krs, string lfd, int option)
        {
            return Query("EKPOS", EKPOSKey, client, krs, lfd);
        }

        public DataSet QueryEKKOPF(DataRow dwInput, int option)
        {
            return Query("EKKOPF", EKKOPFKey, dwInput["EKPMANDANT"].ToString(), dwInput["EKPAUFKRS"].ToString(), dwInput["EKPAUFLFD"].ToString());
        }

        public DataSet QueryHRSTAMM(string client, string userID)
        {
            return Query("HRSTAMM", new[] { "HRMANDANT", "HRBENID" }, client, userID);
        }

        public void DeleteEKPOS(string client, string krs, string lfd, string pos)
        {
            Remove(Find("EKPOS", EKPOSKey, client, krs, lfd, pos));
        }

        public void DeleteEKKOPF(string client, string krs, string lfd)
        {
            Remove(Find("EKKOPF", EKKOPFKey, client, krs, lfd));
        }

        /// <summary>
        /// Material requirements that point at the purchase line lose that link. The table starts
        /// empty here, as nothing in this module writes it.
        /// </summary>
        public void UpdateICC_ABAUFM(string type, string client, string krs, string lfd, string pos)
        {
            string[] link = { "ABAAUFTYP", "ABAMANDANT", "ABAAUFKRS", "ABAAUFLFD", "ABAAUFPOS" };
            foreach (DataRow row in Find("ICC_ABAUFM", link, type, client, krs, lfd, pos))
            {
                foreach (string column in link.Skip(2))
                {
                    row[column] = "";
                }
            }
        }

        private void Save(string table, string[] key, DataRow dwData)
        {
            Remove(Find(table, key, key.Select(column => dwData[column].ToString()).ToArray()));
            db.Merge(new[] { dwData }, false, MissingSchemaAction.Add);
        }

        private DataSet Query(string table, string[] key, params string[] values)
        {
            DataSet result = new DataSet();
            DataTable tb = db.Tables.Contains(table) ? db.Tables[table].Clone() : new DataTable(table);
            foreach (DataRow row in Find(table, key, values))
            {
                tb.ImportRow(row);
            }
            result.Tables.Add(tb);
            return result;
        }

        /// <summary>
        /// The rows whose first key columns hold the values given.
        /// </summary>
        private DataRow[] Find(string table, string[] key, params string[] values)
        {
            if (!db.Tables.Contains(table))
            {
                return new DataRow[0];
            }
            return db.Tables[table].AsEnumerable().Where(row => values.Select((value, i) => row[key[i]].ToString() == value).All(same => same)).ToArray();
        }

        private static void Remove(DataRow[] rows)
        {
            foreach (DataRow row in rows)
            {
                row.Table.Rows.Remove(row);
            }
        }
    }
}
