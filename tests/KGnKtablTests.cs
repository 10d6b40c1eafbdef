using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.Threading;
using KGnKtablBD;
using KGnKtablWCF;
using Xunit;

public class KGnKtablTests
{
    /// <summary>A KGnKtabl logged in to a new stand-in server, with a table ciudades of three rows.</summary>
    static KGnKtabl Connect(int idleSeconds = 600)
    {
        KGnKtabl kgn = new KGnKtabl();
        // Port 0 lets Start pick a free port and return it, so tests running side by side don't
        // collide. The port goes to the client as a string.
        kgn.Set_Appserver("127.0.0.1", Host.Start(0, idleSeconds).ToString());
        object dataOut;
        string error;
        // The server keeps this user name for the session, which is why ActualizarSalidas and
        // Generic later give back "ana".
        Assert.Equal(0, kgn.ProgramLogin(new object[] { "ana", "secreto" }, out dataOut, out error));
        Assert.Equal("ana", ((object[])dataOut)[0]);
        // INTEGER PRIMARY KEY makes codigo unique, and the ApplyUpdates test relies on that to
        // have a row refused.
        Sql(kgn, "CREATE TABLE ciudades(codigo INTEGER PRIMARY KEY, nombre)");
        Sql(kgn, "INSERT INTO ciudades VALUES (1, 'Bogotá'), (2, 'Cali'), (3, 'Pasto')");
        return kgn;
    }

    static object[] Sql(KGnKtabl kgn, params object[] data)
    {
        object dataOut;
        string error;
        Assert.Equal(0, kgn.EjecutarSQL(data, out dataOut, out error));
        return (object[])dataOut;
    }

    /// <summary>
    /// Gives kgn a table visitas whose inserts keep the server busy for a second or two, and makes
    /// its present channel give up waiting for an answer after half a second.
    /// </summary>
    static void SlowVisits(KGnKtabl kgn)
    {
        Sql(kgn, "CREATE TABLE relleno(n)");
        // Fills relleno with 15000 rows through a recursive query. The trigger's cross join then
        // counts 15000 × 15000 = 225 million pairs for each inserted row, and that keeps each
        // insert busy.
        Sql(kgn, "INSERT INTO relleno WITH RECURSIVE c(n) AS (SELECT 1 UNION ALL SELECT n + 1 FROM c WHERE n < 15000) SELECT n FROM c");
        Sql(kgn, "CREATE TABLE visitas(ciudad)");
        // The line after this reaches the channel through KGnKtabl's private field com and
        // shortens its timeout. The call then gives up while the server's thread is still running
        // the insert.
        Sql(kgn, "CREATE TRIGGER lenta AFTER INSERT ON visitas BEGIN SELECT count(*) FROM relleno a, relleno b; END");
        ((IContextChannel)typeof(KGnKtabl).GetField("com", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(kgn)).OperationTimeout = TimeSpan.FromMilliseconds(500);
    }

    [Fact]
    public void LoginAnswersDataOrTheRefusal()
    {
        // Connect already asserts a good login. The second server shows that an empty password is
        // refused with 1 and a message that names the password.
        Connect().Dispose();
        KGnKtabl kgn = new KGnKtabl();
        kgn.Set_Appserver("127.0.0.1", Host.Start(0, 600).ToString());
        object dataOut;
        string error;
        Assert.Equal(1, kgn.ProgramLogin(new object[] { "ana", "" }, out dataOut, out error));
        Assert.Contains("contraseña", error);
    }

    [Fact]
    public void ProviderNamesAndParams()
    {
        KGnKtabl kgn = Connect();
        object ownerData = null;
        // Provider names arrive as one comma-separated string, so Contains checks for a substring.
        Assert.Contains("ciudades", (string)kgn.AS_GetProviderNames());
        Assert.Equal(new object[] { "codigo", "nombre" }, kgn.AS_GetParams("ciudades", ref ownerData));
    }

    [Fact]
    public void GetRecordsSendsParamsAndGivesEmptyStringBack()
    {
        KGnKtabl kgn = Connect();
        int recsOut;
        object parameters = DBNull.Value, ownerData = null;
        // With a null CommandText the server reads the whole table, and Count 2 cuts its three
        // rows to two. Params goes in as DBNull.Value and comes back as "".
        object[] rows = (object[])kgn.AS_GetRecords("ciudades", 2, out recsOut, 0, null, ref parameters, ref ownerData);
        Assert.Equal(2, recsOut);
        Assert.Equal(new object[] { 1L, "Bogotá" }, rows[0]);
        Assert.Equal("", parameters);

        // The single value 3 is bound as @p0, as the one Pasto row in the result shows.
        parameters = 3;
        rows = (object[])kgn.AS_GetRecords("ciudades", -1, out recsOut, 0, "SELECT nombre FROM ciudades WHERE codigo = @p0", ref parameters, ref ownerData);
        Assert.Equal(new object[] { new object[] { "Pasto" } }, rows);
        Assert.Equal(1, recsOut);
        Assert.Equal("", parameters);
    }

    [Fact]
    public void RowAndDataRequests()
    {
        KGnKtabl kgn = Connect();
        object ownerData = null;
        // RowRequest matches on the first column's value and gives the row itself, not a list of
        // rows. DataRequest gives no rows for DBNull.Value and two rows for codes 1 and 3.
        Assert.Equal(new object[] { 2L, "Cali" }, kgn.AS_RowRequest("ciudades", new object[] { 2 }, 0, ref ownerData));
        Assert.Empty((object[])kgn.AS_DataRequest("ciudades", DBNull.Value));
        Assert.Equal(2, ((object[])kgn.AS_DataRequest("ciudades", new object[] { 1, 3 })).Length);
    }

    [Fact]
    public void ApplyUpdatesInsertsAndCountsRefusedRows()
    {
        KGnKtabl kgn = Connect();
        int errorCount;
        object ownerData = null;
        // A delta is an array of rows, and each row is inserted whole. When no row is refused, the
        // answer is DBNull.Value and errorCount is 0.
        Assert.Equal(DBNull.Value, kgn.AS_ApplyUpdates("ciudades", new object[] { new object[] { 4, "Neiva" } }, -1, out errorCount, ref ownerData));
        Assert.Equal(0, errorCount);
        // Code 1 already exists, so that row is refused with SQLite's UNIQUE message while code 5
        // still goes in: 3 seeded rows + Neiva + Tunja = 5.
        object refused = kgn.AS_ApplyUpdates("ciudades", new object[] { new object[] { 5, "Tunja" }, new object[] { 1, "Otra" } }, -1, out errorCount, ref ownerData);
        Assert.Equal(1, errorCount);
        Assert.Contains("UNIQUE", (string)((object[])refused)[0]);
        Assert.Equal(new object[] { new object[] { 5L } }, Sql(kgn, "SELECT count(*) FROM ciudades"));

        // A delta that timed out may have been applied: it is reported, not sent again.
        SlowVisits(kgn);
        Assert.Throws<COMException>(() => kgn.AS_ApplyUpdates("visitas", new object[] { new object[] { "Cali" } }, -1, out errorCount, ref ownerData));
        // The server runs one request at a time under its lock on the database, so this count
        // waits until the slow insert has ended.
        Assert.Equal(new object[] { new object[] { 1L } }, Sql(kgn, "SELECT count(*) FROM visitas"));
    }

    [Fact]
    public void ExecuteChangesTheData()
    {
        KGnKtabl kgn = Connect();
        object parameters = new object[] { 1 }, ownerData = null;
        // The one value in Params is bound as @p0. One of the three seeded rows is deleted,
        // leaving two.
        kgn.AS_Execute("ciudades", "DELETE FROM ciudades WHERE codigo = @p0", ref parameters, ref ownerData);
        Assert.Equal(2, Sql(kgn, "SELECT * FROM ciudades").Length);
    }

    [Fact]
    public void GenericShowsTheCompanyAndTheValues()
    {
        KGnKtabl kgn = Connect();
        kgn.AsignaEmpresa(new object[] { "EMP01" });
        object dataOut;
        // DBNull.Value as pDataIN arrives as one empty string: the count is 1, and dataOut holds
        // the user and the company from AsignaEmpresa, then "".
        Assert.Equal(1, kgn.Generic(DBNull.Value, out dataOut));
        Assert.Equal(new object[] { "ana", "EMP01", "" }, dataOut);
        Assert.Equal(2, kgn.Generic(new object[] { "a", 7 }, out dataOut));
        Assert.Equal(new object[] { "ana", "EMP01", "a", 7 }, dataOut);
    }

    [Fact]
    public void ServerDateIsTheServersClock()
    {
        // The server and the test read the same machine's clock, so a minute either way is plenty.
        Assert.InRange(Connect().BuscarFechaServidor(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
    }

    [Fact]
    public void ActualizarSalidasLeavesItsRow()
    {
        KGnKtabl kgn = Connect();
        kgn.ActualizarSalidas("NOM001");
        // Only usuario and programa are compared, since fecha is the server's time of the call.
        Assert.Equal(new object[] { new object[] { "ana", "NOM001" } }, Sql(kgn, "SELECT usuario, programa FROM salidas"));
    }

    [Fact]
    public void ProgramPathsAnswerEachCode()
    {
        KGnKtabl kgn = Connect();
        Sql(kgn, "INSERT INTO programas VALUES (@p1, @p2)", "NOM001", @"C:\nomina\nom.exe");
        object dataOut;
        // A code with no row in programas answers "", so the output keeps one entry per code, in
        // order.
        kgn.BuscarPathProgramaArreglo(new object[] { "NOM001", "XXX" }, "", "", "", out dataOut);
        Assert.Equal(new object[] { @"C:\nomina\nom.exe", "" }, dataOut);
    }

    [Fact]
    public void GenerarRMTCountsItsValues()
    {
        Assert.Equal(3, Connect().GenerarRMT(new object[] { 1, 2, 3 }));
    }

    [Fact]
    public void EjecutarSQLBindsValuesOrGivesTheError()
    {
        KGnKtabl kgn = Connect();
        Assert.Equal(new object[] { new object[] { "Cali" } }, Sql(kgn, "SELECT nombre FROM ciudades WHERE codigo = @p1", 2));
        object dataOut;
        string error;
        // A SQL error comes back as return value 1 with SQLite's message, not as an exception.
        Assert.Equal(1, kgn.EjecutarSQL(new object[] { "SELECT * FROM nada" }, out dataOut, out error));
        Assert.Contains("no such table", error);

        // A statement that timed out may have run: it is reported, not run again.
        SlowVisits(kgn);
        Assert.Throws<COMException>(() => kgn.EjecutarSQL(new object[] { "INSERT INTO visitas VALUES (@p1)", "Cali" }, out dataOut, out error));
        Assert.Equal(new object[] { new object[] { 1L } }, Sql(kgn, "SELECT count(*) FROM visitas"));
    }

    [Fact]
    public void RetryingCallsReconnectAfterAnIdleDropButExecuteDoesNot()
    {
        // The server closes a session after 1 idle second, so each 2-second sleep drops the
        // connection before the next call. The listing and the EjecutarSQL call still succeed, but
        // AS_Execute throws.
        KGnKtabl kgn = Connect(1);
        Thread.Sleep(2000);
        Assert.Contains("ciudades", (string)kgn.AS_GetProviderNames());
        Thread.Sleep(2000);
        Assert.Equal(3, Sql(kgn, "SELECT * FROM ciudades").Length);
        Thread.Sleep(2000);
        object parameters = null, ownerData = null;
        Assert.Throws<COMException>(() => kgn.AS_Execute("ciudades", "DELETE FROM ciudades", ref parameters, ref ownerData));
    }

    [Fact]
    public void FaultReachesTheCallerWithItsText()
    {
        object ownerData = null;
        // SQLite throws inside the server for the missing table, and that message reaches the
        // caller in the COMException's text.
        Assert.Contains("no such table: nada", Assert.Throws<COMException>(() => Connect().AS_GetParams("nada", ref ownerData)).Message);
    }

    [Fact]
    public void DisposeClosesTheChannel()
    {
        KGnKtabl kgn = Connect();
        kgn.Dispose();
        // After Dispose, a call fails with COMException.
        Assert.Throws<COMException>(() => kgn.GenerarRMT(new object[] { 1 }));
    }
}
