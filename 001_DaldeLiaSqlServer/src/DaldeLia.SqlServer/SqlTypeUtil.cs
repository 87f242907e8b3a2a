/*
 * Extension methods that wrap strings as SqlTypes values for SQL Server; a null string throws in
 * ToSqlChars and ToSqlXml.
 */
using System.IO;
using System.Data.SqlClient;
using System.Xml;
using System.Data.SqlTypes;

namespace DaldeLia.SqlServer {
    public static class SqlTypeUtil {
        public static SqlChars ToSqlChars(this string str) {
            return new SqlChars(str.ToCharArray());
        }

        public static SqlString ToSqlString(this string str) {
            return new SqlString(str);
        }

        public static SqlXml ToSqlXml(this string str) {
            using (StringReader sr = new StringReader(str)) {
                using (XmlTextReader xr = new XmlTextReader(sr)) {
                    // A null resolver stops the reader from fetching external DTDs or entities
                    // while parsing.
                    xr.XmlResolver = null;
                    return new SqlXml(xr);
                }
            }
        }
    }
}
