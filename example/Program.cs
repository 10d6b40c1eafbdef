// Does the COM client's part: creates KGnKtablBD.KGnKtabl by its name, points it at the
// application server, logs in and calls it. Usage: HOST PORT USER PASSWORD
using System;
using System.Linq;
using KGnKtablBD;
using Midas;

class Program
{
    static int Main(string[] args)
    {
        // Type.GetType gives null when the KGnKtablBD assembly can't be found, and CreateInstance
        // then throws, so that assembly must be loadable at run time.
        object created = Activator.CreateInstance(Type.GetType("KGnKtablBD.KGnKtabl, KGnKtablBD"));
        IKGnKtabl client = (IKGnKtabl)created;
        // The same object is cast to both interfaces, so the AS_ calls below run on the object
        // that was pointed at the server and logged in above.
        IAppServer provider = (IAppServer)created;
        client.Set_Appserver(args[0], args[1]);
        object dataOut;
        string error;
        // A nonzero answer is a refused login whose reason is in error. args must hold at least
        // four values, or the indexing throws before any call is made.
        if (client.ProgramLogin(new object[] { args[2], args[3] }, out dataOut, out error) != 0)
        {
            Console.WriteLine("Login refused: " + error);
            return 1;
        }
        Console.WriteLine("Logged in: " + Show(dataOut));
        client.EjecutarSQL(new object[] { "CREATE TABLE IF NOT EXISTS ciudades(codigo, nombre)" }, out dataOut, out error);
        client.EjecutarSQL(new object[] { "INSERT INTO ciudades VALUES (@p1, @p2), (@p3, @p4)", 11001, "Bogotá", 5001, "Medellín" }, out dataOut, out error);
        Console.WriteLine("Inserted: " + Show(dataOut) + error);
        Console.WriteLine("Providers: " + Show(provider.AS_GetProviderNames()));
        int count;
        object parameters = DBNull.Value, ownerData = null;
        // Count -1 asks for every record, and an empty CommandText asks for the provider's own
        // table. Params and OwnerData are passed by ref and may come back changed.
        object records = provider.AS_GetRecords("ciudades", -1, out count, 0, "", ref parameters, ref ownerData);
        Console.WriteLine(count + " records: " + Show(records));
        Console.WriteLine("Server date: " + client.BuscarFechaServidor());
        ((IDisposable)created).Dispose();
        return 0;
    }

    /// <summary>
    /// Writes nested arrays recursively in braces, so { "a", { 1, 2 } } prints as { a, { 1, 2 } }.
    /// Any other value goes through Convert.ToString, so null prints as an empty string.
    /// </summary>
    static string Show(object value)
    {
        object[] values = value as object[];
        return values == null ? Convert.ToString(value) : "{ " + string.Join(", ", values.Select(Show)) + " }";
    }
}
