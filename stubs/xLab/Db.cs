// Part of the xLab LIS stand-in: connection and row helpers shared by the models.
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Linq;
using System.Reflection;
using Dapper;
using Dapper.Contrib.Extensions;
using MySqlConnector;
using xLab.Enums;

namespace xLab.Common
{
    internal static class Db
    {
        /// <summary>The xLab database named by the program's connection string "xLab".</summary>
        internal static MySqlConnection Open()
        {
            return new MySqlConnection(ConfigurationManager.ConnectionStrings["xLab"].ConnectionString);
        }

        static PropertyInfo StatusOf(System.Type type) => type.GetProperty("Status") ?? type.GetProperty("status");

        /// <summary>Reads rows; each one read from the database is UNCHANGED.</summary>
        internal static List<T> Read<T>(IDbConnection db, string sql, object param = null)
        {
            var rows = db.Query<T>(sql, param).ToList();
            var status = StatusOf(typeof(T));
            if (status != null)
                rows.ForEach(r => status.SetValue(r, eStatus.UNCHANGED));
            return rows;
        }

        /// <summary>
        /// Writes a record as its status says: NEW inserts (setting its key), VALID updates,
        /// DELETED deletes, UNCHANGED does nothing. Returns the status it had; a saved record is
        /// UNCHANGED afterwards.
        /// </summary>
        /// <summary>Inserts a new record and adds it to the model's Persistent list, or updates it.</summary>
        internal static void InsertOrUpdate<T>(IDbConnection db, T dto, bool isNew, List<T> persistent)
        {
            if (isNew)
            {
                db.InsertAsync(dto).GetAwaiter().GetResult();
                persistent.Add(dto);
            }
            else
                db.UpdateAsync(dto).GetAwaiter().GetResult();
        }

        internal static eStatus Save(IDbConnection db, object dto)
        {
            var property = StatusOf(dto.GetType());
            var status = (eStatus)property.GetValue(dto);
            switch (status)
            {
                case eStatus.NEW:
                    db.InsertAsync(dto).GetAwaiter().GetResult();
                    break;
                case eStatus.VALID:
                    db.UpdateAsync(dto).GetAwaiter().GetResult();
                    break;
                case eStatus.DELETED:
                    var type = dto.GetType();
                    var key = type.GetProperties().Single(p => p.IsDefined(typeof(KeyAttribute))).Name;
                    db.Execute($"DELETE FROM `{type.GetCustomAttribute<TableAttribute>().Name}` WHERE `{key}` = @{key}", dto);
                    return status;
                default:
                    return status;
            }
            property.SetValue(dto, eStatus.UNCHANGED);
            return status;
        }
    }
}
