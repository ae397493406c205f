/*
 * Converts an assembly's CodeBase URI into a Windows-style file path or its directory. The
 * entry-assembly properties return an empty string when Assembly.GetEntryAssembly returns null.
 */
using System;
using System.IO;
using System.Reflection;


public class AssemblyUtil
{
  
  public static string EntryAssemblyPath
  {
    get
    {
      var assembly = Assembly.GetEntryAssembly();
      return assembly == null ? string.Empty : GetAssemblyPath(assembly);
    }
  }
  
  public static string EntryAssemblyDirectory
  {
    get
    {
      var assembly = Assembly.GetEntryAssembly();
      return assembly == null ? string.Empty : GetAssemblyDirectory(assembly);
    }
  }
  
  
  public static string GetAssemblyPath(Assembly assembly)
  {
    return assembly.CodeBase.Replace("file:///", "").Replace("/", "\\");
  }
  
  public static string GetAssemblyDirectory(Assembly assembly)
  {
    return Path.GetDirectoryName(GetAssemblyPath(assembly));
  }


}
