// Stand-in for SQL Server, which can't run here, built on SMO's own offline modes: a source
// server in design mode holds its objects in memory, and a target server in capture mode
// keeps each batch it is sent. Neither opens a connection.
namespace Stubs
{
  using System.Linq;
  using Microsoft.SqlServer.Management.Common;
  using Microsoft.SqlServer.Management.Sdk.Sfc;
  using Microsoft.SqlServer.Management.Smo;

  /// <summary>
  /// Source and target databases with no SQL Server behind them.
  /// </summary>
  public static class SqlServer
  {
    /// <summary>
    /// Creates a database on a design-mode source server.
    /// </summary>
    public static Database CreateSource(string name)
    {
      var connection = new ServerConnection { ServerVersion = new ServerVersion(13, 0, 0), TrueName = "source" };
      var server = new Server(connection);
      ((IAlienRoot)server).DesignModeInitialize();
      var database = new Database(server, name);
      database.Create();
      return database;
    }

    /// <summary>
    /// Creates a stored procedure in a source database, with ANSI_NULLS and QUOTED_IDENTIFIER on
    /// as SQL Server sets them by default.
    /// </summary>
    public static StoredProcedure AddStoredProcedure(Database database, string name, string body)
    {
      var procedure = new StoredProcedure(database, name) { TextMode = false, TextBody = body, AnsiNullsStatus = true, QuotedIdentifierStatus = true };
      procedure.Create();
      return procedure;
    }

    /// <summary>
    /// Creates a database on a capture-mode target server.
    /// </summary>
    public static Database CreateTarget(string name)
    {
      var connection = new ServerConnection
      {
        SqlExecutionModes = SqlExecutionModes.CaptureSql,
        ServerVersion = new ServerVersion(13, 0, 0),
        TrueName = "target",
        DatabaseEngineType = DatabaseEngineType.Standalone
      };
      return new Database(new Server(connection), name);
    }

    /// <summary>
    /// Gets each batch that the target database's server was sent.
    /// </summary>
    public static string[] Received(Database target)
    {
      return target.Parent.ConnectionContext.CapturedSql.Text.Cast<string>().ToArray();
    }
  }
}
