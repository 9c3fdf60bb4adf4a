/*
 * Copies every row of each table in the "TransferDataTables" list from its source database into
 * the target database. Action hands the list to DoDeploy with TransferDataWorker, which streams
 * one table's rows from a source reader into SqlBulkCopy on a second connection.
 */
using System.Collections.Generic;
using Microsoft.Data.SqlClient;
using Microsoft.SqlServer.Management.Smo;
using Sitecore.Azure.Managers.Pipelines.BasePipeline;
using Sitecore.Azure.Managers.Pipelines.DeployDatabase;
using Sitecore.Diagnostics;
using Sitecore.StringExtensions;

namespace Sitecore.Support.Azure.Managers.Pipelines.DeployDatabase
{
  /// <summary>
  /// Performs data transfer.
  /// </summary>
  public class TransferData : DeployDatabasePipelineProcessor
  {
    /// <summary>
    /// The operation name.
    /// </summary>
    public override string OperationName
    {
      get { return "Transfer data"; }
    }

    /// <summary>
    /// Processes the specified arguments.
    /// </summary>
    /// <param name="arguments">The arguments.</param>
    protected override void Action(RolePipelineArgsBase arguments)
    {
      Assert.ArgumentNotNull(arguments, "arguments");

      var args = arguments as DeployDatabasePipelineArgs;

      // A missing entry, or one that is not a List<Table>, yields null here and fails the assert
      // below.
      var transferDataTables = args.CustomData["TransferDataTables"] as List<Table>;
      Assert.IsNotNull(transferDataTables, "transferDataTables is null");

      DoDeploy(TransferDataWorker, 1, 5, transferDataTables, args.TargetDatabase);
    }

    protected virtual bool TransferDataWorker(Table table, Database targetDatabase)
    {
      Assert.ArgumentNotNull(table, "table");
      Assert.ArgumentNotNull(targetDatabase, "targetDatabase");

      // SMO gives Table.Parent as the database and its Parent as the server, so this reuses the
      // server's connection string pointed at the table's database.
      var sourceConnectionBuilder = new SqlConnectionStringBuilder(table.Parent.Parent.ConnectionContext.ConnectionString) { InitialCatalog = table.Parent.Name };
      using (var connectionSource = new SqlConnection(sourceConnectionBuilder.ConnectionString))
      {
        // Doubling closing brackets keeps a name such as a]b valid as [a]]b].
        var sqlQuery = @"select * from [{0}]".FormatWith(table.Name.Replace("]", "]]"));
        using (var command = new SqlCommand(sqlQuery, connectionSource))
        {
          connectionSource.Open();

          using (var dataReader = command.ExecuteReader())
          {
            // The target connection is opened while the source reader is still open, so rows
            // stream across without being buffered in memory.
            var targetConnectionBuilder = new SqlConnectionStringBuilder(targetDatabase.Parent.ConnectionContext.ConnectionString) { InitialCatalog = targetDatabase.Name };
            using (var connectionTarget = new SqlConnection(targetConnectionBuilder.ConnectionString))
            {
              connectionTarget.Open();

              // Perform bulk upload
              var bulkCopy = new SqlBulkCopy(connectionTarget);
              bulkCopy.DestinationTableName = table.Name;
              // Zero removes the bulk copy time limit, so large tables cannot time out.
              bulkCopy.BulkCopyTimeout = 0;
              bulkCopy.WriteToServer(dataReader);
            }
          }
        }
      }

      // Failures surface only as exceptions, so any normal return reports success.
      return true;
    }
  }
}
