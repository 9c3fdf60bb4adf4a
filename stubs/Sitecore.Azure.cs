// Stand-in for the parts of the Sitecore Azure module that the patch calls, in both of its
// namespace layouts: Sitecore's own, not served. The pipeline runs each item once, in order.
namespace Sitecore.Azure.Managers.Pipelines.BasePipeline
{
  using System.Collections;

  /// <summary>
  /// The arguments of a role pipeline.
  /// </summary>
  public class RolePipelineArgsBase
  {
    /// <summary>
    /// Gets the custom data; a key that was never set reads as null.
    /// </summary>
    public Hashtable CustomData { get; } = new Hashtable();
  }
}

namespace Sitecore.Azure.Managers.Pipelines.DeployDatabase
{
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using Microsoft.SqlServer.Management.Smo;
  using Sitecore.Azure.Managers.Pipelines.BasePipeline;

  /// <summary>
  /// The arguments of the DeployDatabase pipeline.
  /// </summary>
  public class DeployDatabasePipelineArgs : RolePipelineArgsBase
  {
    public Server SourceServer { get; set; }

    public Database SourceDatabase { get; set; }

    public Database TargetDatabase { get; set; }
  }

  /// <summary>
  /// A processor of the DeployDatabase pipeline.
  /// </summary>
  public abstract class DeployDatabasePipelineProcessor
  {
    /// <summary>
    /// Gets the operation name.
    /// </summary>
    public abstract string OperationName { get; }

    /// <summary>
    /// Runs the processor; the pipeline calls it.
    /// </summary>
    public void Process(RolePipelineArgsBase args)
    {
      this.Action(args);
    }

    /// <summary>
    /// Executes the operation.
    /// </summary>
    protected abstract void Action(RolePipelineArgsBase arguments);

    /// <summary>
    /// Orders the objects by their dependencies; the stand-in keeps their order.
    /// </summary>
    protected IEnumerable<T> ResolveDependencies<T>(Server server, IEnumerable<T> objects)
    {
      return objects.ToList();
    }

    /// <summary>
    /// Runs the worker on each item against the target database.
    /// </summary>
    protected void DoDeploy<T>(Func<T, Database, bool> worker, int threadCount, int retryCount, IEnumerable<T> items, Database targetDatabase)
    {
      foreach (var item in items)
      {
        worker(item, targetDatabase);
      }
    }
  }
}

namespace Sitecore.Azure.Pipelines.BasePipeline
{
  /// <summary>
  /// The arguments of a role pipeline, older layout.
  /// </summary>
  public class RolePipelineArgsBase : Sitecore.Azure.Managers.Pipelines.BasePipeline.RolePipelineArgsBase
  {
  }
}

namespace Sitecore.Azure.Pipelines.DeployDatabase
{
  using Microsoft.SqlServer.Management.Smo;
  using Sitecore.Azure.Pipelines.BasePipeline;

  /// <summary>
  /// The arguments of the DeployDatabase pipeline, older layout.
  /// </summary>
  public class DeployDatabasePipelineArgs : RolePipelineArgsBase
  {
    public Server SourceServer { get; set; }

    public Database SourceDatabase { get; set; }

    public Database TargetDatabase { get; set; }
  }

  /// <summary>
  /// A processor of the DeployDatabase pipeline, older layout.
  /// </summary>
  public abstract class DeployDatabasePipelineProcessor : Sitecore.Azure.Managers.Pipelines.DeployDatabase.DeployDatabasePipelineProcessor
  {
    /// <summary>
    /// Executes the operation.
    /// </summary>
    protected abstract void Action(RolePipelineArgsBase arguments);

    /// <inheritdoc />
    protected override void Action(Sitecore.Azure.Managers.Pipelines.BasePipeline.RolePipelineArgsBase arguments)
    {
      this.Action((RolePipelineArgsBase)arguments);
    }
  }
}

namespace Sitecore.Azure.Configuration
{
  /// <summary>
  /// The module's settings.
  /// </summary>
  public static class Settings
  {
    /// <summary>
    /// Gets or sets the number of rows in each bulk copy batch.
    /// </summary>
    public static int BulkCopyBatchSize { get; set; } = 1000;
  }
}
