using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mime;

using log4net;
using dradaria.agent.framework;
using dradaria.agent.framework.util;

namespace dradaria.agent.ReactiveManagement
{
    public class ReactiveFileSystemController : IReactiveToolController
    {
        private static readonly AgentLog Logger = new AgentLog(LogManager.GetLogger(typeof(ReactiveFileSystemController)));
        private static readonly string DATE_FORMAT = "yyyy-MM-dd HH:mm:ss";

        public string FilePath { get; set; }
        public string PathDepth { get; set; }
        public string XmlResultFileNameFullPath { get; set; }

        /// <summary>
        /// The drives; the drive holding FilePath carries the folder tree of FilePath down to PathDepth.
        /// </summary>
        public object GetResponseData(out string returnMessage)
        {
            returnMessage = null;
            try
            {
                List<object> dataList = new List<object>();
                string pathRoot = string.IsNullOrEmpty(FilePath) ? null : Path.GetPathRoot(Path.GetFullPath(FilePath));
                foreach (DriveInfo drive in DriveInfo.GetDrives())
                {
                    DriveEntry driveEntry = new DriveEntry();
                    driveEntry.name = drive.Name;
                    driveEntry.type = drive.DriveType;
                    driveEntry.expandable = drive.IsReady;
                    if (drive.IsReady)
                    {
                        driveEntry.totalSize = drive.TotalSize;
                        driveEntry.totalFreeSpace = drive.TotalFreeSpace;
                        driveEntry.usedSpace = drive.TotalSize - drive.TotalFreeSpace;
                    }
                    if (pathRoot != null && string.Compare(drive.Name, pathRoot, true) == 0)
                    {
                        if (Directory.Exists(FilePath))
                        {
                            int depth;
                            if (!int.TryParse(PathDepth, out depth))
                            {
                                depth = 1;
                            }
                            driveEntry.entryList = GetEntry(new DirectoryInfo(FilePath), FilePath, depth, 0);
                        }
                        else
                        {
                            returnMessage = string.Format("Folder {0} does not exist.", FilePath);
                        }
                    }
                    dataList.Add(driveEntry);
                }

                ResponseData responseData = new ResponseData();
                responseData.Data = dataList.ToArray();
                return responseData;
            }
            catch (Exception ex)
            {
                returnMessage = ex.Message;
                if (Logger.IsErrorEnabled)
                {
                    Logger.ErrorFormat("GetResponseData=> {0}: {1}", FilePath, ex.Message);
                }
                return null;
            }
        }

        private FileSystemEntry GetEntry(DirectoryInfo folder, string name, int depth, int level)
        {
            FileSystemEntry entry = new FileSystemEntry();
            entry.commonProperty = GetCommonProperty(folder, name);
            try
            {
                entry.expandable = folder.EnumerateFileSystemInfos().Any();
                if (level < depth)
                {
                    entry.fileList = folder.GetFiles().Select(file => new FileEntry
                    {
                        commonProperty = GetCommonProperty(file, file.Name),
                        type = file.Extension.TrimStart('.'),
                        size = file.Length
                    }).ToArray();
                    entry.entryList = folder.GetDirectories().Select(subFolder => GetEntry(subFolder, subFolder.Name, depth, level + 1)).ToArray();
                }
            }
            catch (UnauthorizedAccessException e)
            {
                if (Logger.IsDebugEnabled)
                {
                    Logger.DebugFormat("GetEntry=> {0}: {1}", folder.FullName, e.Message);
                }
            }
            return entry;
        }

        private static EntryCommonProperty GetCommonProperty(FileSystemInfo info, string name)
        {
            EntryCommonProperty property = new EntryCommonProperty();
            property.name = name;
            property.dateModified = info.LastWriteTime.ToString(DATE_FORMAT);
            property.dateCreated = info.CreationTime.ToString(DATE_FORMAT);
            property.dateAccessed = info.LastAccessTime.ToString(DATE_FORMAT);
            property.archive = info.Attributes.HasFlag(FileAttributes.Archive);
            property.compressed = info.Attributes.HasFlag(FileAttributes.Compressed);
            property.encrypted = info.Attributes.HasFlag(FileAttributes.Encrypted);
            property.hidden = info.Attributes.HasFlag(FileAttributes.Hidden);
            property.readOnly = info.Attributes.HasFlag(FileAttributes.ReadOnly);
            property.system = info.Attributes.HasFlag(FileAttributes.System);
            property.temporary = info.Attributes.HasFlag(FileAttributes.Temporary);
            return property;
        }

        /// <summary>
        /// Upload: fetches the file the server offers at uri and writes it as target under path.
        /// </summary>
        public Result SendFile(string uri, string path, string target, string conflictMode, bool execute)
        {
            return PlaceItem(target, uri, path, target, conflictMode, execute, destination =>
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
                using (WebResponse response = request.GetResponse())
                using (Stream input = response.GetResponseStream())
                using (FileStream output = File.Create(destination))
                {
                    input.CopyTo(output);
                }
            });
        }

        /// <summary>
        /// Download: sends each target file under path to uri.
        /// </summary>
        public List<Result> Retrieve(string uri, string path, List<string> targets, bool execute, out string msg)
        {
            List<Result> results = new List<Result>();
            foreach (string target in targets)
            {
                string file = Path.Combine(path, target);
                Result result = NewResult(target);
                try
                {
                    if (!File.Exists(file))
                    {
                        result.StatusDetail = string.Format("File {0} does not exist.", file);
                    }
                    else
                    {
                        if (execute)
                        {
                            PostFile(uri, file);
                        }
                        result.Status = ResponseStatus.Completed.ToString();
                        result.StatusDetail = string.Format(execute ? "Sent {0}." : "Ready to send {0}.", file);
                    }
                }
                catch (Exception e)
                {
                    result.StatusDetail = e.Message;
                }
                results.Add(result);
            }
            msg = string.Format("{0} of {1} files {2}.", results.Count(r => r.Status == ResponseStatus.Completed.ToString()), targets.Count, execute ? "sent" : "ready");
            return results;
        }

        /// <summary>
        /// LogRetrieval: sends the agent's log files (under Logs beside the agent, or path there) to uri.
        /// </summary>
        public List<Result> RetrieveLogs(string uri, string path, List<string> targets, bool execute, out string msg)
        {
            string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs", path);
            string[] files = Directory.Exists(folder) ? Directory.GetFiles(folder) : new string[0];
            if (files.Length == 0)
            {
                msg = string.Format("No log files in {0}.", folder);
            }
            else if (execute)
            {
                foreach (string file in files)
                {
                    PostFile(uri, file);
                }
                msg = string.Format("Sent {0} log files from {1}.", files.Length, folder);
            }
            else
            {
                msg = string.Format("Ready to send {0} log files from {1}.", files.Length, folder);
            }

            string statusDetail = msg;
            return targets.Select(target =>
            {
                Result result = NewResult(target);
                result.Status = (files.Length == 0 ? ResponseStatus.Failed : ResponseStatus.Completed).ToString();
                result.StatusDetail = statusDetail;
                return result;
            }).ToList();
        }

        private static void PostFile(string uri, string file)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
            request.Method = "POST";
            request.ContentType = "application/octet-stream";
            request.Headers["Content-Disposition"] = new ContentDisposition("attachment") { FileName = Path.GetFileName(file) }.ToString();
            using (FileStream input = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                request.ContentLength = input.Length;
                using (Stream output = request.GetRequestStream())
                {
                    input.CopyTo(output);
                }
            }
            using (request.GetResponse())
            {
            }
            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("PostFile=> sent {0} to {1}.", file, uri);
            }
        }

        /// <summary>
        /// Deletes a file or a folder with its content.
        /// </summary>
        public bool Delete(string path, bool execute, out string msg)
        {
            bool isFile = File.Exists(path);
            if (!isFile && !Directory.Exists(path))
            {
                msg = string.Format("{0} does not exist.", path);
                return false;
            }
            if (execute)
            {
                if (isFile)
                {
                    File.Delete(path);
                }
                else
                {
                    Directory.Delete(path, true);
                }
            }
            msg = string.Format(execute ? "Deleted {0}." : "Ready to delete {0}.", path);
            return true;
        }

        /// <summary>
        /// Copies the item targetId under sourcePath (a file or a folder) into the folder path.
        /// </summary>
        public Result Copy(string sourcePath, string path, string targetId, string conflictMode, bool execute)
        {
            string source = Path.Combine(sourcePath, targetId);
            if (!File.Exists(source) && !Directory.Exists(source))
            {
                Result result = NewResult(targetId);
                result.StatusDetail = string.Format("{0} does not exist.", source);
                return result;
            }
            return PlaceItem(targetId, source, path, Path.GetFileName(source), conflictMode, execute, destination => CopyItem(source, destination));
        }

        private static void CopyItem(string source, string destination)
        {
            if (File.Exists(source))
            {
                File.Copy(source, destination);
                return;
            }
            string[] files = Directory.GetFiles(source);
            string[] folders = Directory.GetDirectories(source);
            Directory.CreateDirectory(destination);
            foreach (string file in files)
            {
                File.Copy(file, Path.Combine(destination, Path.GetFileName(file)));
            }
            foreach (string folder in folders)
            {
                CopyItem(folder, Path.Combine(destination, Path.GetFileName(folder)));
            }
        }

        public bool Rename(string source, string dest, out string msg)
        {
            if (!File.Exists(source) && !Directory.Exists(source))
            {
                msg = string.Format("{0} does not exist.", source);
                return false;
            }
            if (File.Exists(dest) || Directory.Exists(dest))
            {
                msg = string.Format("{0} already exists.", dest);
                return false;
            }
            if (File.Exists(source))
            {
                File.Move(source, dest);
            }
            else
            {
                Directory.Move(source, dest);
            }
            msg = string.Format("Renamed {0} to {1}.", source, dest);
            return true;
        }

        /// <summary>
        /// Writes source as name in folder (write does it) when folder exists, after settling a conflict with an
        /// existing item by conflictMode: rename (the first free "name (n)"), skip, or error (also the default).
        /// The result's parameters: source, dest, and on a conflict detail (the mode) and newFileName (rename).
        /// </summary>
        private static Result PlaceItem(string target, string source, string folder, string name, string conflictMode, bool execute, Action<string> write)
        {
            Result result = NewResult(target);
            string destination = Path.Combine(folder, name);
            ResponseParameter? conflict = null;
            if (File.Exists(destination) || Directory.Exists(destination))
            {
                conflict = ResponseParameter.error;
                if (string.Compare(conflictMode, ResponseParameter.rename.ToString(), true) == 0)
                {
                    conflict = ResponseParameter.rename;
                    string baseName = Path.GetFileNameWithoutExtension(name), extension = Path.GetExtension(name);
                    for (int n = 1; File.Exists(destination) || Directory.Exists(destination); n++)
                    {
                        destination = Path.Combine(folder, string.Format("{0} ({1}){2}", baseName, n, extension));
                    }
                }
                else if (string.Compare(conflictMode, ResponseParameter.skip.ToString(), true) == 0)
                {
                    conflict = ResponseParameter.skip;
                }
            }

            List<Parameter> parameters = new List<Parameter>();
            parameters.Add(new Parameter { ParamName = ResponseParameter.source.ToString(), ParamValue = source });
            parameters.Add(new Parameter { ParamName = ResponseParameter.dest.ToString(), ParamValue = destination });
            if (conflict != null)
            {
                parameters.Add(new Parameter { ParamName = ResponseParameter.detail.ToString(), ParamValue = conflict.ToString() });
            }
            if (conflict == ResponseParameter.rename)
            {
                parameters.Add(new Parameter { ParamName = ResponseParameter.newFileName.ToString(), ParamValue = Path.GetFileName(destination) });
            }
            result.Parameters = parameters.ToArray();

            if (!Directory.Exists(folder))
            {
                result.StatusDetail = string.Format("Folder {0} does not exist.", folder);
            }
            else if (conflict == ResponseParameter.error)
            {
                result.StatusDetail = string.Format("{0} already exists.", destination);
            }
            else if (conflict == ResponseParameter.skip)
            {
                result.Status = ResponseStatus.Completed.ToString();
                result.StatusDetail = string.Format("{0} already exists; skipped.", destination);
            }
            else
            {
                if (execute)
                {
                    write(destination);
                }
                result.Status = ResponseStatus.Completed.ToString();
                result.StatusDetail = string.Format(execute ? "Wrote {0}." : "Ready to write {0}.", destination);
            }
            return result;
        }

        private static Result NewResult(string target)
        {
            Result result = new Result();
            result.Target = target;
            result.Status = ResponseStatus.Failed.ToString();
            return result;
        }
    }
}
