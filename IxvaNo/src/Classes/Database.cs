using System.Data.SqlClient;
using IxvaNo.Properties;

namespace IxvaNo.Classes
{
    internal static class Database
    {
        /// <summary>An opened connection to the server that the ConnectionString setting names.</summary>
        public static SqlConnection GetConnection()
        {
            var connection = new SqlConnection(Settings.Default.ConnectionString);
            connection.Open();
            return connection;
        }
    }
}
