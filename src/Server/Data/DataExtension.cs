/*
 * Extension helpers that read row and reader columns, mapping DBNull to a default or null.
 */
namespace Alvotia.EasySocket.Server.Data
{
    using System.Data;

    using Alvotia.EasySocket.Common;

    public static class DataExtension
    {
        public static bool IsDBNull(this object obj)
        {
            return obj is System.DBNull;
        }

        public static T Get<T>(this DataRow row, string col, T def = default(T))
        {
            var val = row[col];
            if (val.IsDBNull())
            {
                return def;
            }

            // A direct cast unboxes, so T must match the stored type exactly: an int column read
            // as long throws InvalidCastException.
            return (T)val;
        }

        public static T Get<T>(this IDataReader row, string col, T def = default(T))
        {
            var val = row[col];
            if (val.IsDBNull())
            {
                return def;
            }

            return (T)val;
        }

        public static string GetString(this IDataReader row, string col)
        {
            var val = row[col];
            if (val.IsDBNull())
            {
                return null;
            }

            // Non-null values are returned as their ToString text.
            return row[col].ToString();
        }
    }
}
