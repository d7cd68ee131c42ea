/*
 * Opens one SQLite database by name, runs parameterised queries returning a DataSet, reports open
 * state, closes.
 */
using System.Data;
using JalvaRa.SQLite;

namespace Obrotro.Sync.Unlink.Interfaces
{
    internal interface ISqlite3Wrapper
    {
        void OpenDatabase(string dbName);

        bool IsDatabaseOpen { get; }

        DataSet ExecuteQuery(string command, params DbParameter[] parameters);

        void Close();
    }
}
