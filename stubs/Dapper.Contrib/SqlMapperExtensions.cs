// Stand-in for Dapper.Contrib (not served): builds and runs the INSERT and UPDATE of an entity from
// its public properties. [Table] names the table (else the type name), [Key] the generated key,
// [Write(false)] leaves a property out of the SQL.
using System;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace Dapper.Contrib.Extensions
{
    [AttributeUsage(AttributeTargets.Class)]
    public class TableAttribute : Attribute
    {
        public TableAttribute(string tableName) { Name = tableName; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class KeyAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Property)]
    public class WriteAttribute : Attribute
    {
        public WriteAttribute(bool write) { Write = write; }
        public bool Write { get; }
    }

    public static class SqlMapperExtensions
    {
        static string Table(Type type) => type.GetCustomAttribute<TableAttribute>()?.Name ?? type.Name;

        static PropertyInfo Key(Type type) => type.GetProperties().Single(p => p.IsDefined(typeof(KeyAttribute)));

        static PropertyInfo[] Columns(Type type) => type.GetProperties()
            .Where(p => p.CanRead && !p.IsDefined(typeof(KeyAttribute)) && p.GetCustomAttribute<WriteAttribute>()?.Write != false)
            .ToArray();

        /// <summary>Inserts the entity, sets its key property to the new id and returns that id.</summary>
        public static async Task<int> InsertAsync<T>(this IDbConnection connection, T entityToInsert, IDbTransaction trans = null, int? commandTimeout = null)
        {
            Type type = entityToInsert.GetType();
            var columns = Columns(type);
            string sql = $"INSERT INTO `{Table(type)}` ({string.Join(", ", columns.Select(c => $"`{c.Name}`"))}) " +
                         $"VALUES ({string.Join(", ", columns.Select(c => "@" + c.Name))}); SELECT LAST_INSERT_ID();";
            int id = Convert.ToInt32(await connection.ExecuteScalarAsync<long>(sql, entityToInsert, trans, commandTimeout));
            PropertyInfo key = Key(type);
            key.SetValue(entityToInsert, Convert.ChangeType(id, Nullable.GetUnderlyingType(key.PropertyType) ?? key.PropertyType));
            return id;
        }

        /// <summary>Updates the entity's row by its key; true when a row was found.</summary>
        public static async Task<bool> UpdateAsync<T>(this IDbConnection connection, T entityToUpdate, IDbTransaction trans = null, int? commandTimeout = null)
        {
            Type type = entityToUpdate.GetType();
            PropertyInfo key = Key(type);
            string sql = $"UPDATE `{Table(type)}` SET {string.Join(", ", Columns(type).Select(c => $"`{c.Name}` = @{c.Name}"))} " +
                         $"WHERE `{key.Name}` = @{key.Name}";
            return await connection.ExecuteAsync(sql, entityToUpdate, trans, commandTimeout) > 0;
        }
    }
}
