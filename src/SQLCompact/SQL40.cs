/*
 * Registers the SQL Server Compact 4.0 ADO.NET provider in the process's system.data configuration
 * table and adjusts storage paths for a 32-bit process on a 64-bit OS. Initialize replaces a row
 * whose invariant name is the 3.5 name with one that keeps that invariant name but points to the
 * 4.0 factory class, so lookups by the 3.5 name resolve to 4.0; it has to run before such a
 * lookup. EnsureStoragePath rewrites system32 segments to SysWOW64 and creates missing directories
 * on the rewritten path.
 */
using System;
using System.Configuration;
using System.Data;
using System.IO;
using System.Linq;

namespace SQLCompact
{
    internal static class SQL40
    {
        public static void Initialize()
        {
            try
            {
                const string dbFactory = @"Microsoft SQL Server Compact Data Provider 4.0";
                const string dbFactoryOld = @"System.Data.SqlServerCe.3.5";
                const string dbFactoryDescription = @".NET Framework Data Provider for Microsoft SQL Server Compact";
                const string dbFactoryClassName =
                    @"System.Data.SqlServerCe.SqlCeProviderFactory, System.Data.SqlServerCe, Version=4.0.0.0, Culture=neutral, PublicKeyToken=89845dcd8080cc91";

                // Nothing is registered when the section is missing or is not a DataSet with a
                // table, yet the success line below is still written.
                if (ConfigurationManager.GetSection(@"system.data") is DataSet dataSet && dataSet.Tables.Count > 0)
                {
                    var dataTable = dataSet.Tables[0];
                    foreach (DataRow dataRow in dataTable.Rows)
                    {
                        if (dataRow[@"InvariantName"] as string == dbFactoryOld)
                        {
                            dataTable.Rows.Remove(dataRow);
                            // Leaving the loop right after Remove stops the foreach from
                            // continuing over a modified row collection, which would throw; only
                            // the first match is removed.
                            break;
                        }
                    }

                    // Values follow the table's column order: name, description, invariant name,
                    // assembly-qualified factory type.
                    dataTable.Rows.Add(new object[]
                    {
                        dbFactory,
                        dbFactoryDescription,
                        dbFactoryOld,
                        dbFactoryClassName
                    });
                }
                Brarovo.Front.Api.PluginContext.Log.Info(dbFactory + @" connected");

            }
            catch (ConstraintException)
            {
                // Only a ConstraintException, such as a duplicate invariant name on Add, is
                // caught; other exceptions reach the caller.
                Brarovo.Front.Api.PluginContext.Log.Info(@"Microsoft SQL Server Compact Data Provider 4.0 not connected");
            }
        }

        /// <summary>
        /// Returns storagePath unchanged unless the process is 32-bit on a 64-bit OS and the path
        /// has a system32 segment in any case, or an exactly cased SysWOW64 one. Example:
        /// C:\Windows\System32\App becomes C:\Windows\SysWOW64\App, with each missing level created
        /// along the way.
        /// </summary>
        public static string EnsureStoragePath(string storagePath)
        {
            // if system32 & x86 change to SysWow64
            if (Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess)
            {
                var testPaths = storagePath.Split(Path.DirectorySeparatorChar)
                    .Select(s => s.ToLower() == @"system32" ? @"SysWOW64" : s).ToArray();

                if (testPaths.Contains(@"SysWOW64"))
                {
                    // verify path needed if not exists create
                    {
                        var fullpath = string.Empty;
                        var first = true;
                        foreach (var str in testPaths)
                        {
                            // A separator is inserted at index 2 of the first segment, turning
                            // "C:" into "C:\" so later Combine calls build a rooted path; a first
                            // segment shorter than two characters, such as the empty one before a
                            // leading separator, makes Insert throw.
                            fullpath = Path.Combine(fullpath, first ? str.Insert(2, Path.DirectorySeparatorChar.ToString()) : str);
                            if (first)
                                first = false;

                            if (!Directory.Exists(fullpath))
                            {
                                Brarovo.Front.Api.PluginContext.Log.InfoFormat(@"Creating '{0}'", fullpath);
                                Directory.CreateDirectory(fullpath);
                            }
                        }
                    }
                    
                    return String.Join(Path.DirectorySeparatorChar.ToString(), testPaths);
                }
            }
            return storagePath;
        }
    }
}
