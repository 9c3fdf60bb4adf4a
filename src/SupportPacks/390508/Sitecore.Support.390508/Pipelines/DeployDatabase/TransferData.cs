/*
 * Copies every row of each table in the pipeline's "TransferDataTables" list from the source
 * database into the same-named table of the target database. Action hands the list and target to
 * DoDeploy, which runs TransferDataWorker with each table and the target database. The worker
 * streams the source rows through a data reader straight into SqlBulkCopy, so the rows are not
 * held in memory as a whole.
 */
namespace Sitecore.Support.Azure.Pipelines.DeployDatabase
{
  using System.Collections.Generic;
  using Microsoft.Data.SqlClient;
  using Microsoft.SqlServer.Management.Smo;
  using Sitecore.Azure.Configuration;
  using Sitecore.Azure.Pipelines.DeployDatabase;
  using Sitecore.Diagnostics;
  using Sitecore.StringExtensions;

  /// <summary>
  /// The transfer data.
  /// </summary>
  public class TransferData : DeployDatabasePipelineProcessor
  {
    #region Public properties

    /// <inheritdoc />
    public override string OperationName
    {
      get
      {
        return "Transfer data";
      }
    }

    #endregion

    #region Protected methods

    /// <inheritdoc />
    protected override void Action(Sitecore.Azure.Pipelines.BasePipeline.RolePipelineArgsBase arguments)
    {
      Assert.ArgumentNotNull(arguments, "arguments");

      var args = arguments as DeployDatabasePipelineArgs;

      // CustomData must already hold a List<Table> under this key; if the key is missing or holds
      // another type, the as-cast gives null and the assert fails.
      var transferDataTables = args.CustomData["TransferDataTables"] as List<Table>;
      Assert.IsNotNull(transferDataTables, "transferDataTables is null");
      this.DoDeploy(this.TransferDataWorker, 1, 5, transferDataTables, args.TargetDatabase);
    }

    /// <summary>
    /// Transfers data from table to target
    /// </summary>
    /// <param name="table">The source table</param>
    /// <param name="targetDatabase">The target database</param>
    /// <returns>Status of operation</returns>
    protected virtual bool TransferDataWorker(Table table, Database targetDatabase)
    {
      Assert.ArgumentNotNull(table, "table");
      Assert.ArgumentNotNull(targetDatabase, "targetDatabase");

      // The source connection reuses the connection string of the table's server and switches the
      // catalog to the table's own database.
      var sourceConnectionBuilder = new SqlConnectionStringBuilder(table.Parent.Parent.ConnectionContext.ConnectionString);
      sourceConnectionBuilder.InitialCatalog = table.Parent.Name;

      using (var sqlConnection = new SqlConnection(sourceConnectionBuilder.ConnectionString))
      {
        // Doubling each closing bracket keeps the name valid inside brackets, so a table named a]b
        // is read as [a]]b].
        var cmd = new SqlCommand("select * from [{0}]".FormatWith(table.Name.Replace("]", "]]")), sqlConnection);
        sqlConnection.Open();
        using (var reader = cmd.ExecuteReader())
        {
          var targetConnectionBuilder = new SqlConnectionStringBuilder(targetDatabase.Parent.ConnectionContext.ConnectionString);
          targetConnectionBuilder.InitialCatalog = targetDatabase.Name;
          // UseInternalTransaction commits each batch of BulkCopyBatchSize rows in its own
          // transaction. A BulkCopyTimeout of 0 removes the time limit. Columns map by position
          // unless mappings are given, so the target table's columns must match the source.
          using (var transfer = new SqlBulkCopy(targetConnectionBuilder.ConnectionString, SqlBulkCopyOptions.UseInternalTransaction)
                           {
                             BatchSize = Sitecore.Azure.Configuration.Settings.BulkCopyBatchSize, DestinationTableName = table.Name, BulkCopyTimeout = 0
                           })
          {
            transfer.WriteToServer(reader);
          }
        }
      }

      return true;
    }

    #endregion
  }
}
