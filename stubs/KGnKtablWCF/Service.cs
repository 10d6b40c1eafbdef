using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using KGnKtablBD.ServiceReference;
using Microsoft.Data.Sqlite;

namespace KGnKtablWCF
{
    /// <summary>
    /// The stand-in's operations, one object a session. Providers are the database's tables; every
    /// answer comes from the call, the session's user and company, and the shared database.
    /// </summary>
    public class Service : IKGnKtablWCF
    {
        readonly SqliteConnection db;
        string user;
        object company;

        public Service(SqliteConnection db)
        {
            this.db = db;
        }

        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            pDataOUT = null;
            if (pDataIN == null || pDataIN.Length < 2 || string.IsNullOrEmpty(Convert.ToString(pDataIN[0])) || string.IsNullOrEmpty(Convert.ToString(pDataIN[1])))
            {
                pStError = "Debe indicar el usuario y la contraseña";
                return 1;
            }
            user = Convert.ToString(pDataIN[0]);
            pDataOUT = new object[] { user, DateTime.Now };
            pStError = "";
            return 0;
        }

        /// <summary>
        /// The contract names no known type for this answer, so an array can't reach the client:
        /// the table names go as one comma-separated string.
        /// </summary>
        public object AS_GetProviderNames()
        {
            return string.Join(",", Execute("SELECT name FROM sqlite_master WHERE type = 'table' ORDER BY name", null, 0).Select(row => ((object[])row)[0]));
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            return Columns(ProviderName);
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            object[] rows = Execute(CommandText == "" ? "SELECT * FROM " + Name(ProviderName) : CommandText, Params, 0);
            if (Count >= 0 && rows.Length > Count)
                Array.Resize(ref rows, Count);
            RecsOut = rows.Length;
            return rows;
        }

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            List<object> errors = new List<object>();
            foreach (object[] row in (object[])Delta)
            {
                try
                {
                    Execute("INSERT INTO " + Name(ProviderName) + " VALUES (" + Placeholders(row.Length) + ")", row, 0);
                }
                catch (SqliteException e)
                {
                    errors.Add(e.Message);
                }
            }
            ErrorCount = errors.Count;
            return errors.Count == 0 ? null : errors.ToArray();
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            object[] rows = (object[])AS_DataRequest(ProviderName, new[] { ((object[])Row)[0] });
            return rows.Length == 0 ? null : rows[0];
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            return Execute("SELECT * FROM " + Name(ProviderName) + " WHERE " + Name((string)Columns(ProviderName)[0]) + " IN (" + Placeholders(Data.Length) + ")", Data, 0);
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            Execute(CommandText, Params as object[], 0);
        }

        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            LoggedIn();
            pDataOUT = new object[] { user, company }.Concat(pDataIN).ToArray();
            return pDataIN.Length;
        }

        public DateTime BuscarFechaServidor()
        {
            LoggedIn();
            return DateTime.Now;
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            Execute("INSERT INTO salidas VALUES (@p0, @p1, @p2)", new object[] { user, pStCodProg, DateTime.Now }, 0);
        }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            pDataOUT = pArrPrograma.Select(code => Execute("SELECT ruta FROM programas WHERE codigo = @p0", new[] { code }, 0)
                .Select(row => ((object[])row)[0]).FirstOrDefault() ?? "").ToArray();
        }

        public int GenerarRMT(object[] pDataIN)
        {
            LoggedIn();
            return pDataIN.Length;
        }

        public void AsignaEmpresa(object[] pDataIN)
        {
            LoggedIn();
            company = pDataIN[0];
        }

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            try
            {
                pDataOUT = Execute((string)pDataIN[0], pDataIN, 1);
                pStError = "";
                return 0;
            }
            catch (SqliteException e)
            {
                pDataOUT = null;
                pStError = e.Message;
                return 1;
            }
        }

        void LoggedIn()
        {
            if (user == null)
                throw new FaultException("La sesión no ha iniciado: ingrese primero");
        }

        /// <summary>
        /// Runs sql with values[i] (i from first on) bound as @p{i}: the rows, each an object[],
        /// when it returns columns, else { rows affected }.
        /// </summary>
        object[] Execute(string sql, object[] values, int first)
        {
            LoggedIn();
            using (SqliteCommand command = db.CreateCommand())
            {
                command.CommandText = sql;
                for (int i = first; values != null && i < values.Length; i++)
                    command.Parameters.AddWithValue("@p" + i, values[i] ?? DBNull.Value);
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    if (reader.FieldCount == 0)
                        return new object[] { reader.RecordsAffected };
                    List<object> rows = new List<object>();
                    while (reader.Read())
                    {
                        object[] row = new object[reader.FieldCount];
                        reader.GetValues(row);
                        rows.Add(row.Select(value => value is DBNull ? null : value).ToArray());
                    }
                    return rows.ToArray();
                }
            }
        }

        object[] Columns(string provider)
        {
            LoggedIn();
            using (SqliteCommand command = db.CreateCommand())
            {
                command.CommandText = "SELECT * FROM " + Name(provider) + " LIMIT 0";
                using (SqliteDataReader reader = command.ExecuteReader())
                    return Enumerable.Range(0, reader.FieldCount).Select(i => (object)reader.GetName(i)).ToArray();
            }
        }

        static string Name(string identifier)
        {
            return "\"" + identifier.Replace("\"", "\"\"") + "\"";
        }

        static string Placeholders(int count)
        {
            return string.Join(", ", Enumerable.Range(0, count).Select(i => "@p" + i));
        }
    }
}
