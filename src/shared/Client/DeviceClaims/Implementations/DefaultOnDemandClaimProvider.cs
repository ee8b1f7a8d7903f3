/*
 * Answers device-claim queries about local files and running processes. Every file query first
 * resolves its path through ResolvePath: a leading "~/" becomes the user profile directory, and
 * each %NAME% token is expanded from the environment. Process queries read the names of all
 * running processes. Service and registry queries return fixed negative or empty results and are
 * virtual, so subclasses can replace them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Shared.Base.Types;
using Shared.Client.DeviceClaims.Interfaces;

namespace Shared.Client.DeviceClaims.Implementations
{
    public class DefaultOnDemandClaimProvider: IOnDemandClaimProvider
    {
        private static string ResolveEnvironmentVariable(Match match)
        {
            return Environment.ExpandEnvironmentVariables(match.Value);
        }
        
        private string ResolvePath(string path)
        {
            // Substring(1) keeps the slash; for example "~/docs/a.txt" becomes the profile
            // directory followed by "/docs/a.txt".
            if (path.StartsWith("~/",StringComparison.InvariantCulture) && path.Length >= 1)
            {
                path = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + path.Substring(1);
            }
            // Each %...% token of letters, digits, underscores or spaces is expanded on its own,
            // for example "%TEMP%\x.log"; ExpandEnvironmentVariables leaves tokens for undefined
            // variables unchanged.
            var pattern = new Regex("(%[a-zA-Z0-9_ ]+%)");
            return pattern.Replace(path, ResolveEnvironmentVariable);
        }
        
        private FileInfo ResolvedFileInfo(string filePath)
        {
            return new FileInfo(ResolvePath(filePath));
        }
        
        public long FileSize(string filePath)
        {
            var fileInfo = ResolvedFileInfo(filePath);
            if (fileInfo.Exists)
            {
                return fileInfo.Length;
            }
            // -1 marks a missing file, which keeps it distinct from an existing empty file of
            // length 0.
            return -1;
        }

        public bool FileExists(string filePath)
        {
            return ResolvedFileInfo(filePath).Exists;
        }
        
        public DateTime FileCreated(string filePath)
        {
            // For a missing file FileInfo reports a placeholder timestamp instead of throwing, so
            // callers cannot detect absence from this value alone.
            return ResolvedFileInfo(filePath).CreationTimeUtc;
        }
        
        public DateTime FileUpdated(string filePath)
        {
            return ResolvedFileInfo(filePath).LastWriteTimeUtc;
        }
        
        public string FileVersion(string filePath)
        {
            // Unlike the other file queries, this throws for a missing file, because
            // GetVersionInfo raises FileNotFoundException.
            var fileData = FileVersionInfo.GetVersionInfo(ResolvePath(filePath));
            var version = new Version(fileData.FileMajorPart, fileData.FileMinorPart, fileData.FileBuildPart, fileData.FilePrivatePart);
            return version.ToString();
        }
        
        public string FileSHA512(string filePath)
        {
            if (!FileExists(filePath))
            {
                return null;
            }
            using (var sha = SHA512.Create())
            {
                using var fileStream = File.OpenRead(ResolvePath(filePath));
                // Produces 128 lowercase hex characters with the BitConverter dashes removed.
                return BitConverter.ToString(sha.ComputeHash(fileStream)).Replace("-", "").ToLower();
            }               
        }
        
        public virtual bool ProcessRunning(string processName)
        {
            // Membership is decided by ComparableList.Contains over the names that ProcessList
            // gathers.
            return ProcessList().Contains(processName);
        }
        
        public virtual ComparableList ProcessList()
        {
            return new ComparableList(Process.GetProcesses().Select(p =>
            {
                try{
                    // Reading ProcessName can throw, for example when the process exits during
                    // enumeration; such entries become null and are filtered out.
                    return p.ProcessName;
                }catch{
                    return null;
                }
            }).Where(p => p != null).ToList());
        }
        
        public virtual bool ServiceRunning(string serviceName)
        {
            return false;
        }
        
        public virtual ComparableList ServiceList()
        {
            return new ComparableList(new List<string>());
        }
        
        public virtual bool RegExists(string path)
        {
            return false;
        }
        
        public virtual string RegQuery(string path)
        {
            return null;
        }
    }
}
