// Stand-in for Microsoft.Practices.EnterpriseLibrary.Data (no registry serves it): the members that the
// eDIS gateway calls, over MySqlConnector. ExecuteDataSet calls a MariaDB procedure with the values in
// order and returns one DataTable per result set.
using System;
using System.Data;
using System.Linq;
using MySqlConnector;

namespace Microsoft.Practices.EnterpriseLibrary.Data
{
    public static class DatabaseFactory
    {
        public static Database CreateDatabase(string connectionString, bool isConnectionString)
        {
            return new Database(connectionString);
        }
    }

    public class Database
    {
        private readonly string connectionString;

        public Database(string connectionString)
        {
            this.connectionString = connectionString;
        }

        public DataSet ExecuteDataSet(string storedProcedureName, params object[] parameterValues)
        {
            using (var connection = new MySqlConnection(connectionString))
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "CALL `" + storedProcedureName + "`(" + string.Join(", ", parameterValues.Select((v, i) => "@p" + i)) + ")";
                for (int i = 0; i < parameterValues.Length; i++)
                {
                    command.Parameters.AddWithValue("@p" + i, parameterValues[i] ?? DBNull.Value);
                }
                var dataSet = new DataSet();
                new MySqlDataAdapter(command).Fill(dataSet);
                return dataSet;
            }
        }
    }
}
