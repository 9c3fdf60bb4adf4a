// Stand-in for the parts of Sitecore.Kernel that the patch calls: Sitecore's own, not served.
namespace Sitecore.Diagnostics
{
  using System;

  /// <summary>
  /// Argument and state checks.
  /// </summary>
  public static class Assert
  {
    /// <summary>
    /// Throws when the argument is null.
    /// </summary>
    public static void ArgumentNotNull(object argument, string argumentName)
    {
      if (argument == null)
      {
        throw new ArgumentNullException(argumentName);
      }
    }

    /// <summary>
    /// Throws when the argument is null or empty.
    /// </summary>
    public static void ArgumentNotNullOrEmpty(string argument, string argumentName)
    {
      if (string.IsNullOrEmpty(argument))
      {
        throw new ArgumentException("Null or empty argument", argumentName);
      }
    }

    /// <summary>
    /// Throws with the message when the value is null.
    /// </summary>
    public static void IsNotNull(object value, string message)
    {
      if (value == null)
      {
        throw new InvalidOperationException(message);
      }
    }
  }
}

namespace Sitecore.StringExtensions
{
  /// <summary>
  /// String extensions.
  /// </summary>
  public static class StringExtensions
  {
    /// <summary>
    /// Formats the string with the arguments.
    /// </summary>
    public static string FormatWith(this string format, params object[] args)
    {
      return string.Format(format, args);
    }
  }
}
