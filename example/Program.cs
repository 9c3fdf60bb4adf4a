// Plays the Sitecore Azure module's part: runs the patch's DeployStoredProcedures, in both of its
// versions, on stored procedures given as files, and prints what reaches the target database.
namespace Example
{
  using System;
  using System.IO;
  using Stubs;
  using Managers = Sitecore.Azure.Managers.Pipelines.DeployDatabase;
  using Older = Sitecore.Azure.Pipelines.DeployDatabase;

  /// <summary>
  /// The example's entry point.
  /// </summary>
  public static class Program
  {
    /// <summary>
    /// The two names differ only in namespace layout. Main runs each in turn, and the ".Managers."
    /// segment in the name decides which args class that processor gets.
    /// </summary>
    private static readonly string[] ProcessorTypes =
    {
      "Sitecore.Support.Azure.Managers.Pipelines.DeployDatabase.DeployStoredProcedures, Sitecore.Support.390508",
      "Sitecore.Support.Azure.Pipelines.DeployDatabase.DeployStoredProcedures, Sitecore.Support.390508"
    };

    /// <summary>
    /// Each argument is a path to a .sql file. With no files it prints usage and returns 1;
    /// otherwise it returns 0 after both runs.
    /// </summary>
    public static int Main(string[] files)
    {
      if (files.Length == 0)
      {
        Console.Error.WriteLine("usage: dotnet run --project example -- NAME.sql [NAME.sql ...]");
        Console.Error.WriteLine("Each file is one stored procedure of the source database: NAME is its name, the file's text its body.");
        return 1;
      }

      foreach (var typeName in ProcessorTypes)
      {
        // A new source and target are built for each processor type, so each run prints only the
        // batches that its own processor sent.
        var source = SqlServer.CreateSource("web");
        foreach (var file in files)
        {
          // The file name without its extension becomes the procedure name, so "GetItems.sql"
          // creates GetItems.
          SqlServer.AddStoredProcedure(source, Path.GetFileNameWithoutExtension(file), File.ReadAllText(file));
        }

        var target = SqlServer.CreateTarget("web");
        // This cast works for both layouts because the older processor base derives from the
        // Managers one. Type.GetType is given true, so a missing type or assembly throws instead
        // of returning null.
        var processor = (Managers.DeployDatabasePipelineProcessor)Activator.CreateInstance(Type.GetType(typeName, true));
        processor.Process(typeName.Contains(".Managers.")
          ? new Managers.DeployDatabasePipelineArgs { SourceServer = source.Parent, SourceDatabase = source, TargetDatabase = target }
          : new Older.DeployDatabasePipelineArgs { SourceServer = source.Parent, SourceDatabase = source, TargetDatabase = target });

        Console.WriteLine("== {0}: {1}", typeName, processor.OperationName);
        // Each captured batch is trimmed and followed by GO, so the output reads as a script.
        foreach (var batch in SqlServer.Received(target))
        {
          Console.WriteLine(batch.Trim());
          Console.WriteLine("GO");
        }
      }

      return 0;
    }
  }
}
