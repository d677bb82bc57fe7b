using System.Data.Entity;
using System.Data.SQLite;

namespace pelroVo.SQL
{
    /// <summary>
    /// The program's database: owns an open connection on the SQLite file, whose tables are made
    /// (or brought up to date) at once. Callers only use Database.Connection.
    /// </summary>
    public class DatabaseContext : DbContext
    {
        public DatabaseContext(string pDatabase_File)
            : base(Open_Connection(pDatabase_File), true)
        {
        }

        static SQLiteConnection Open_Connection(string pDatabase_File)
        {
            SQLiteConnection xConn = new SQLiteConnection("Data Source=" + pDatabase_File);
            xConn.Open();
            Utils.CreateTables(xConn);
            return xConn;
        }
    } // DatabaseContext
}
