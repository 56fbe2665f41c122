// Stand-in for the ERP's database library: its DataSet of ERP tables, and the report service
// client that is handed along with the connection.
using System.Data;

namespace INTEX.DataBase
{
    public class SETINTEXDB : DataSet
    {
    }
}

namespace INTEX.DataBase.Tools
{
    public class IntexReptServBLClient
    {
    }
}
