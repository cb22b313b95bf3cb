using System;
using System.IO;
using System.Text.RegularExpressions;

namespace Torritix.Client.Framework.AutoUpdate
{
    /// <summary>
    ///     Class representing helpers for file and directory management.
    /// </summary>
    public static class Helpers
    {
        private const int _MaxDirectoryNameLength = 200;
        private const string _InvalidPathPattern = "[/:*?\"<>|]";

        /// <summary>
        ///     Method to delete a directory together with its files and subdirectories.
        /// </summary>
        /// <param name="directoryPath">The directory path.</param>
        /// <exception cref="System.IO.IOException">The directory could not be deleted.</exception>
        /// <exception cref="System.NotSupportedException">Invalid directory path exception.</exception>
        /// <exception cref="System.Exception">Exception occurred while trying to delete the directory.</exception>
        public static void TryCleanUpDirectory(string directoryPath)
        {
            // Every failure is logged and then rethrown, so despite the name this method does not
            // swallow errors.
            try
            {
                DirectoryInfo directoryInfo = new DirectoryInfo(directoryPath);
                if (!directoryInfo.Exists)
                {
                    Log.Trace(string.Format("{0} is not found!", directoryInfo));
                    return;
                }
                Log.Info("Deleting directory at path: " + directoryInfo.FullName);
                // Deletes recursively, including all files and subdirectories.
                directoryInfo.Delete(true);
            }
            catch (IOException)
            {
                Log.Error("The directory could not be deleted.");
                throw;
            }
            catch (NotSupportedException)
            {
                Log.Error("Invalid directory path exception.");
                throw;
            }
            catch (Exception exception)
            {
                Log.Error("Exception occured while trying to delete the directory.");
                Log.Error(exception.ToString());
                throw;
            }
        }
        /// <summary>
        /// Returns normally when the setting is valid and throws otherwise; relative paths are
        /// checked as resolved against AgentDataDirectory.
        /// </summary>
        public static void IsValidSetting(this string newSetting, string agentDataDirectory)
        {
            if (string.IsNullOrWhiteSpace(agentDataDirectory))
            {
                string message = "Cannot set new path because AgentDataDirectory is null.";
                Log.Trace(message);
                throw new ArgumentNullException(nameof(newSetting), message);
            }

            if (string.IsNullOrWhiteSpace(newSetting))
            {
                string message = "Cannot set new path because it is null or empty or white space.";
                Log.Trace(message);
                throw new ArgumentNullException(nameof(newSetting), message);
            }

            if (newSetting.IndexOfAny(Path.GetInvalidPathChars()) != -1)
            {
                string message = "Cannot set new path because it contains invalid characters.";
                Log.Trace(message);
                throw new ArgumentException(message, nameof(newSetting));
            }

            // Length cannot be greater than 200 characters because it is used to create registry key.
            // Directory name is restricted to 255 chars, hence windows registry cannot be created with full path.

            if (newSetting.Length > _MaxDirectoryNameLength)
            {
                string message = string.Format("Cannot set new path because it is greater than allowed {0} characters.", _MaxDirectoryNameLength);
                Log.Trace(message);
                throw new ArgumentOutOfRangeException(nameof(newSetting), message);
            }

            // This regex rejects switch-like and reserved characters (e.g. "/q") after the path root,
            // which GetInvalidPathChars does not catch.
            string pathRoot = Path.GetPathRoot(newSetting);
            // For "C:\data/x" the root "C:\" is stripped and "/" in the remainder is rejected;
            // without stripping, the colon in the drive root would always match.
            if (Regex.IsMatch(newSetting.Substring(pathRoot.Length), _InvalidPathPattern))
            {
                string message = "Cannot set new path because the path without root contains invalid path characters.";
                Log.Trace(message);
                throw new ArgumentException(message, nameof(newSetting));
            }

            // A relative path is resolved against AgentDataDirectory. The full path must be that
            // folder or lie beneath it, so neither "C:\AgentOther" nor "..\Other" passes.
            string agentFolder = Path.GetFullPath(agentDataDirectory).TrimEnd(Path.DirectorySeparatorChar);
            string fullPath = Path.GetFullPath(Path.Combine(agentDataDirectory, newSetting)).TrimEnd(Path.DirectorySeparatorChar);
            if (fullPath != agentFolder && !fullPath.StartsWith(agentFolder + Path.DirectorySeparatorChar))
            {
                string message = "Cannot set new path because it does not start with AgentDataDirectory.";
                Log.Trace(message);
                throw new ArgumentException(message, nameof(newSetting));
            }
        }
    }
}
