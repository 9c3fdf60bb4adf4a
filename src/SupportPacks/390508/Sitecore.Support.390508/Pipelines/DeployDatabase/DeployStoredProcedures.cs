namespace Sitecore.Support.Azure.Pipelines.DeployDatabase
{
  using System;
  using System.Collections.Specialized;
  using System.Linq;
  using System.Text;
  using Microsoft.SqlServer.Management.Smo;
  using Sitecore.Azure.Pipelines.DeployDatabase;
  using Sitecore.Diagnostics;
  using Sitecore.StringExtensions;

  /// <summary>
  /// The deploy stored procedures.
  /// </summary>
  internal class DeployStoredProcedures : DeployDatabasePipelineProcessor
  {
    #region Fields

    /// <summary>
    /// The lock object.
    /// </summary>
    private static readonly object LockObject = new object();

    #endregion

    #region Public properties

    /// <inheritdoc />
    public override string OperationName
    {
      get
      {
        return "Deploying stored procedures";
      }
    }

    #endregion

    #region Protected methods

    /// <summary>
    /// Executes the operation.
    /// </summary>
    /// <param name="arguments">
    /// The arguments.
    /// </param>
    protected override void Action(Sitecore.Azure.Pipelines.BasePipeline.RolePipelineArgsBase arguments)
    {
      Assert.ArgumentNotNull(arguments, "arguments");

      var args = arguments as DeployDatabasePipelineArgs;

      var procedures = this.ResolveDependencies<StoredProcedure>(args.SourceServer, args.SourceDatabase.StoredProcedures.Cast<StoredProcedure>());

      this.DoDeploy(this.DeployStoredProcedure, 1, 5, procedures, args.TargetDatabase);
    }

    /// <summary>
    /// Adds missing statements: GO and WITH (NOLOCK)
    /// </summary>
    /// <param name="sqlStatement">SQL query</param>
    /// <returns>Fixed SQL query</returns>
    protected virtual string AzureTune(string sqlStatement)
    {
      Assert.ArgumentNotNullOrEmpty(sqlStatement, "sqlStatement");
      string sqlFix = sqlStatement;
      // CREATE PROCEDURE must open its own batch, so a GO separator goes in front of the first
      // match on this line. Later matches on the same line get none.
      int startIndex = sqlFix.IndexOf("Create procedure", StringComparison.InvariantCultureIgnoreCase);
      if (startIndex != -1)
      {
        sqlFix = sqlFix.Insert(startIndex, "\nGO\n");
      }

      // The "(NOLOCK)" search is case-sensitive, but the WITH check is not. Scanning starts at
      // position 1, so a token at position 0 is never looked at.
      int index = 0;
      while ((index = sqlFix.IndexOf("(NOLOCK)", index + 1)) >= 0)
      {
        // this is the actual fix for WITH clause
        if (!sqlFix.Substring(0, index).TrimEnd().EndsWith("WITH", StringComparison.InvariantCultureIgnoreCase))
        {
          // For example, "FROM Items (NOLOCK)" becomes "FROM Items   WITH (NOLOCK) ". The next
          // search finds the same token again, now preceded by WITH, so it is left alone and the
          // loop moves on.
          sqlFix = "{0}  WITH (NOLOCK) {1}".FormatWith(sqlFix.Substring(0, index), sqlFix.Substring(index + "(NOLOCK)".Length));
        }
      }
      
      return sqlFix;
    }

    /// <summary>
    /// Deploys a single stored procedure.
    /// </summary>
    /// <param name="sourceProcedure">
    /// The source procedure.
    /// </param>
    /// <param name="targetDatabase">
    /// The target database.
    /// </param>
    /// <returns>
    /// The <see cref="bool"/>.
    /// </returns>
    protected virtual bool DeployStoredProcedure(StoredProcedure sourceProcedure, Database targetDatabase)
    {
      Assert.ArgumentNotNull(sourceProcedure, "sourceProcedure");
      Assert.ArgumentNotNull(targetDatabase, "targetDatabase");

      // An encrypted body cannot be scripted, so the whole step stops here instead of returning
      // false.
      if (sourceProcedure.IsEncrypted)
      {
        throw new NotSupportedException("Encrypted stored procedures cannot be transfered. Please decrypt procedure {0} before transfer.".FormatWith(sourceProcedure.Name));
      }

      var scriptingOptions = new ScriptingOptions();

      StringCollection scriptLines;
      // The lock is static, so scripting is serialized across every instance of this processor.
      lock (LockObject)
      {
        scriptLines = sourceProcedure.Script(scriptingOptions);
      }

      var script = new StringBuilder();
      // Each scripted line is tuned on its own, so a token split across two lines is not matched.
      foreach (string line in scriptLines)
      {
        script.AppendLine(this.AzureTune(line));
      }
      targetDatabase.ExecuteNonQuery(script.ToString());
      // Always true; any failure surfaces as an exception.
      return true;
    }

    /// <summary>
    /// The grant permissions.
    /// </summary>
    /// <param name="sourceProcedure">
    /// The source procedure.
    /// </param>
    /// <param name="targetProcedure">
    /// The target procedure.
    /// </param>
    protected virtual void GrantPermissions(StoredProcedure sourceProcedure, StoredProcedure targetProcedure)
    {
      Assert.ArgumentNotNull(sourceProcedure, "sourceProcedure");
      Assert.ArgumentNotNull(targetProcedure, "targetProcedure");

      foreach (ObjectPermissionInfo permission in sourceProcedure.EnumObjectPermissions())
      {
        targetProcedure.Grant(permission.PermissionType, permission.Grantee);
      }
    }

    #endregion
  }
}
