/*
 * Reads, writes or deletes a flat key=value file named after the settings, which sits in the
 * per-user application-data folder. The constructor does all of this and records a failed file
 * operation in Status. Install saves the passed table sorted by key. Uninstall removes the file.
 * Any other action lays the file's values over the passed defaults, so a key in the file beats the
 * same key in the table.
 */
namespace X3
{
    using System;
    using System.Collections;
    using System.IO;
    using System.Linq;

    /// <summary>
    /// Settings kept as key=value lines in the file name.ini in the user's application-data folder.
    /// </summary>
    internal class Settings : Hashtable
    {
        public Settings(string name, Hashtable table, Action action) : base(table)
        {
            Name = name;
            Action = action;
            // DoNotVerify returns the path even when the folder does not exist yet, which is why
            // Install creates it first.
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), name + ".ini");
            try
            {
                if (action == Action.Install)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    File.WriteAllLines(path, Keys.Cast<string>().OrderBy(k => k).Select(k => k + "=" + this[k]));
                }
                else if (action == Action.Uninstall)
                {
                    File.Delete(path);
                }
                else if (Path.Exists(path))
                {
                    // Lines without '=' are skipped; only the first '=' splits, so a value may
                    // itself contain '='; a key seen twice keeps its last value.
                    foreach (string line in File.ReadAllLines(path).Where(l => l.Contains('=')))
                    {
                        this[line.Substring(0, line.IndexOf('=')).Trim()] = line.Substring(line.IndexOf('=') + 1).Trim();
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                // Only IO and access errors are caught; the table then holds what was loaded
                // before the failure.
                Status = Status.Failure;
            }
        }

        public string Name { get; }

        public Action Action { get; }

        public Status Status { get; }
    }
}
