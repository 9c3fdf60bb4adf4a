/*
 * Runs the patch's DeployDatabase processors in both namespace layouts against an in-memory source
 * and a capture-mode target, then checks the SQL batches the target received. Run loads a
 * processor by name from the Sitecore.Support.390508 assembly, builds the args class of the
 * matching layout and calls Process, as the pipeline does. Each test builds its own source and
 * target, so captured batches never carry over between cases.
 */
namespace Tests
{
  using System;
  using System.Linq;
  using System.Text.RegularExpressions;
  using Microsoft.SqlServer.Management.Smo;
  using Stubs;
  using Xunit;
  using Managers = Sitecore.Azure.Managers.Pipelines.DeployDatabase;
  using Older = Sitecore.Azure.Pipelines.DeployDatabase;

  /// <summary>
  /// The patch's DeployDatabase processors, in both layouts, run as the module's pipeline runs them.
  /// </summary>
  public class DeployDatabaseTests
  {
    /// <summary>
    /// Each layout constant is the namespace prefix that Run joins to the processor name. Run
    /// compares the prefix with ManagersLayout to choose the args class.
    /// </summary>
    private const string ManagersLayout = "Sitecore.Support.Azure.Managers.Pipelines.DeployDatabase";

    private const string OlderLayout = "Sitecore.Support.Azure.Pipelines.DeployDatabase";

    [Theory]
    [InlineData(ManagersLayout)]
    [InlineData(OlderLayout)]
    public void DeployStoredProceduresTunesEachProcedureForAzure(string layout)
    {
      var source = SqlServer.CreateSource("web");
      // This body uses the bare "(NOLOCK)" hint, which is expected to reach the target as "WITH
      // (NOLOCK)". GetLinks already uses WITH and is expected unchanged.
      SqlServer.AddStoredProcedure(source, "GetItems", "SELECT * FROM Items (NOLOCK)");
      SqlServer.AddStoredProcedure(source, "GetLinks", "SELECT * FROM Links WITH (NOLOCK)");
      var target = SqlServer.CreateTarget("web");

      Run(layout, "DeployStoredProcedures", source, target);

      var creates = SqlServer.Received(target).Where(batch => batch.Contains("PROCEDURE")).Select(batch => Regex.Replace(batch, @"\s+", " ").Trim());
      Assert.Equal(
        new[] { "CREATE PROCEDURE [dbo].[GetItems] AS SELECT * FROM Items WITH (NOLOCK)", "CREATE PROCEDURE [dbo].[GetLinks] AS SELECT * FROM Links WITH (NOLOCK)" },
        creates);
    }

    [Theory]
    [InlineData(ManagersLayout)]
    [InlineData(OlderLayout)]
    public void DeployStoredProceduresRefusesAnEncryptedProcedure(string layout)
    {
      var source = SqlServer.CreateSource("web");
      SqlServer.AddStoredProcedure(source, "GetSecret", "SELECT 1").IsEncrypted = true;
      var target = SqlServer.CreateTarget("web");

      var error = Assert.Throws<NotSupportedException>(() => Run(layout, "DeployStoredProcedures", source, target));

      Assert.Contains("GetSecret", error.Message);
      // The target must receive no batch at all, so the refusal has to come before anything is
      // sent.
      Assert.Empty(SqlServer.Received(target));
    }

    [Theory]
    [InlineData(ManagersLayout)]
    [InlineData(OlderLayout)]
    public void TransferDataRefusesArgsWithoutTables(string layout)
    {
      // No tables are put into CustomData, and a key that was never set reads as null. Only the
      // message is checked, so any exception type passes.
      var error = Assert.ThrowsAny<Exception>(() => Run(layout, "TransferData", SqlServer.CreateSource("web"), SqlServer.CreateTarget("web")));

      Assert.Equal("transferDataTables is null", error.Message);
    }

    private static void Run(string layout, string processor, Database source, Database target)
    {
      var type = Type.GetType(layout + "." + processor + ", Sitecore.Support.390508", true);
      var instance = (Managers.DeployDatabasePipelineProcessor)Activator.CreateInstance(type);
      instance.Process(layout == ManagersLayout
        ? new Managers.DeployDatabasePipelineArgs { SourceServer = source.Parent, SourceDatabase = source, TargetDatabase = target }
        : new Older.DeployDatabasePipelineArgs { SourceServer = source.Parent, SourceDatabase = source, TargetDatabase = target });
    }
  }
}
