using System.Collections.Specialized;
using System.Linq;
using System.Text;
using Microsoft.SqlServer.Management.Smo;
using Sitecore.Azure.Managers.Pipelines.BasePipeline;
using Sitecore.Azure.Managers.Pipelines.DeployDatabase;
using Sitecore.Diagnostics;
using Sitecore.StringExtensions;

namespace Sitecore.Support.Azure.Managers.Pipelines.DeployDatabase
{
  /// <summary>
  /// Performs stored procedures deployment.
  /// </summary>
  internal class DeployStoredProcedures : DeployDatabasePipelineProcessor
  {
    private static readonly object LockObject = new object();

    /// <summary>
    /// The operation name.
    /// </summary>
    public override string OperationName
    {
      get { return "Deploying stored procedures"; }
    }

    /// <summary>
    /// Processes the specified arguments.
    /// </summary>
    /// <param name="arguments">The arguments.</param>
    protected override void Action(RolePipelineArgsBase arguments)
    {
      Assert.ArgumentNotNull(arguments, "arguments");

      var args = arguments as DeployDatabasePipelineArgs;

      // Procedures reach DoDeploy in exactly the order ResolveDependencies returns them.
      var sourceStoredProcedures = this.ResolveDependencies(args.SourceServer, args.SourceDatabase.StoredProcedures.Cast<StoredProcedure>());

      DoDeploy(DeployStoredProcedure, 1, 5, sourceStoredProcedures, args.TargetDatabase);
    }

    /// <summary>
    /// Adjusts the Transact SQL statement to work better in Azure environment.
    /// </summary>
    /// <param name="sqlStatement">The Transact SQL statement to adjust.</param>
    /// <returns>The updated Transact SQL statement.</returns>
    protected virtual string AzureTune(string sqlStatement)
    {
      Assert.ArgumentNotNullOrEmpty(sqlStatement, "sqlStatement");

      var result = sqlStatement;

      // Add GO statement when Create procedure goes after USE [db] statement.
      var createIndex = result.IndexOf("Create procedure", System.StringComparison.InvariantCultureIgnoreCase);
      // Only the first match, in any letter case, gets a GO inserted before it; later CREATE
      // PROCEDURE text is left untouched.
      if (createIndex != -1)
      {
        result = result.Insert(createIndex, "\nGO\n");
      }

      var index = 0;

      // Search restarts one past the last hit. A rewritten hit moves seven characters right and is
      // then skipped because the text before it ends in WITH. For example, "FROM T (NOLOCK)"
      // becomes "FROM T   WITH (NOLOCK) ".
      while ((index = result.IndexOf("(NOLOCK)", index + 1)) >= 0)
      {
        // if statement already contains "With" then  skip it; otherwise - add. 
        if (!result.Substring(0, index).TrimEnd().EndsWith("WITH", System.StringComparison.InvariantCultureIgnoreCase))
        {
          result = "{0}  WITH (NOLOCK) {1}".FormatWith(result.Substring(0, index), result.Substring(index + "(NOLOCK)".Length));
        }
      }

      return result;
    }

    /// <summary>
    /// Deploys the stored procedure.
    /// </summary>
    /// <param name="sourceProcedure">The source procedure.</param>
    /// <param name="targetDatabase">The target database.</param>
    /// <returns>True if deploy was successful; otherwise false.</returns>
    protected virtual bool DeployStoredProcedure(StoredProcedure sourceProcedure, Database targetDatabase)
    {
      Assert.ArgumentNotNull(sourceProcedure, "sourceProcedure");
      Assert.ArgumentNotNull(targetDatabase, "targetDatabase");

      // An encrypted procedure fails the whole call with an exception rather than returning false.
      if (sourceProcedure.IsEncrypted)
      {
        throw new System.NotSupportedException("Encrypted stored procedures cannot be transfered. Please decrypt procedure {0} before transfer.".FormatWith(sourceProcedure.Name));
      }

      var options = new ScriptingOptions();

      StringCollection statements;

      // The lock is static, so Script calls are serialized across all instances of this processor
      // and all threads using them.
      lock (LockObject)
      {
        statements = sourceProcedure.Script(options);
      }

      var sqlStatement = new StringBuilder();
      foreach (var s in statements)
      {
        // add the statement to the buffer - from Azure perspective no need to execute them separtely (e.g. USE doesn't work)
        sqlStatement.AppendLine(AzureTune(s));
      }

      targetDatabase.ExecuteNonQuery(sqlStatement.ToString());

      // Failures surface only as exceptions; this never returns false.
      return true;
    }

    /// <summary>
    /// Grants the permissions to onew stored procedure based on permissions of another one.
    /// </summary>
    /// <param name="sourceProcedure">The source procedure.</param>
    /// <param name="targetProcedure">The target procedure.</param>
    protected virtual void GrantPermissions(StoredProcedure sourceProcedure, StoredProcedure targetProcedure)
    {
      Assert.ArgumentNotNull(sourceProcedure, "sourceProcedure");
      Assert.ArgumentNotNull(targetProcedure, "targetProcedure");

      foreach (ObjectPermissionInfo permission in sourceProcedure.EnumObjectPermissions())
      {
        targetProcedure.Grant(permission.PermissionType, permission.Grantee);
      }
    }
  }
}
