using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using MySqlConnector;
using WebPortal.Types;

namespace WebPortal.Services
{
    public class ApiDbConfiguration
    {
        public string cn { get; set; }
    }

    /// <summary>
    /// Connections to the portal database ("portal"), the xLab database ("xlab") and each portal
    /// client's database (the "client_prefix" connection string with the client id appended).
    /// </summary>
    public class ApiDatabase
    {
        readonly Dictionary<string, ApiDbConfiguration> m_configs;

        public ApiDatabase(Dictionary<string, ApiDbConfiguration> configs)
        {
            m_configs = configs;
        }

        public MySqlConnection Portal => new MySqlConnection(m_configs["portal"].cn);

        public MySqlConnection xLab => new MySqlConnection(m_configs["xlab"].cn);

        public MySqlConnection Client(string clientId) => new MySqlConnection(m_configs["client_prefix"].cn + clientId);

        /// <summary>Runs the body in a transaction on the client's database; null on commit, else the exception.</summary>
        public async Task<Exception> ClientTransaction(string clientId, Func<MySqlConnection, MySqlTransaction, CancellationToken, Task> body)
        {
            try
            {
                using var db = Client(clientId);
                await db.OpenAsync();
                using var txn = await db.BeginTransactionAsync();
                await body(db, txn, CancellationToken.None);
                await txn.CommitAsync();
                return null;
            }
            catch (Exception ex)
            {
                return ex;
            }
        }
    }

    public static class ApiHelperExtensions
    {
        /// <summary>The automatic placeholder for a record number still to be claimed.</summary>
        public const string AutoRn = "AUTO";

        public static ApiResponse<T> UnableToFetchData<T>()
        {
            return new ApiResponse<T>(default) { Error = new ApiError("Unable to fetch data") };
        }

        /// <summary>The total row count of the query and the page of rows the model's Skip and Take ask for (Take below 1: all).</summary>
        public static async Task<(int, IEnumerable<T>)> QueryAsync_WithRowCount<T>(this MySqlConnection db, StringBuilder sql, DynamicParameters param, SyncfusionGridReqModel model = null)
        {
            int count = await db.ExecuteScalarAsync<int>($"SELECT COUNT(*) FROM ({sql}) counted", param);
            if (model != null && model.Take > 0)
            {
                param.Add("@skip", model.Skip);
                param.Add("@take", model.Take);
                sql.AppendLine("LIMIT @skip, @take");
            }
            return (count, await db.QueryAsync<T>(sql.ToString(), param));
        }

        public static bool IsEmptyOrAutoRn(this string value)
        {
            return string.IsNullOrWhiteSpace(value) || value.Trim().Equals(AutoRn, StringComparison.OrdinalIgnoreCase);
        }
    }

    public class LorvolixHttpClient
    {
    }
}
