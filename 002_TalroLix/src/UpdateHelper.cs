/*
 * Updates the application's files from a JSON manifest holding a version and a list of file names
 * and sizes. Check downloads the manifest, and if its version is newer, ProccesFile walks the file
 * list by updateResults.index. It skips paths outside the application or temp folder and files
 * whose size already matches, and downloads the rest asynchronously into the temp folder.
 * DownloadFileCompleted swaps each download into place behind a .bak backup, advances the index
 * and calls ProccesFile again. The walk thus continues on download callbacks until UpdateFinished
 * sets the flags callers read.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Threading;

namespace TalroLix
{
    static class Update
    {
        /// <summary>
        /// Shared with callers, who read its flags and progress; Check does not reset index or
        /// counters, so they carry over between calls.
        /// </summary>
        public static UpdateResults updateResults = new UpdateResults();
        private static UpdateInfo updateInfo;
        
        public static void Check(string url, string file, Version currentVersion)
        {            
            // A failed download, or an empty or unparseable manifest, yields null, which ends the
            // update with no files changed.
            updateInfo = LoadUpdateInfo(url, file);
            if (updateInfo == null)
            {
                UpdateFinished();
                return;
            }

            string[] items = updateInfo.version.Split('.');
            Version remoteversion = new Version(Convert.ToInt16(items[0]), Convert.ToInt16(items[1]), Convert.ToInt16(items[2]));

            if (remoteversion > currentVersion)
            {
                Log.Show("Update is needed: current version " + currentVersion.ToString() + " remote version " + remoteversion.ToString());
                updateResults.updateNeeded = true;
                ProccesFile();
            }
            else
            {
                Log.Show("Update is not needed: version is latest");
                updateResults.updateNeeded = false;
                UpdateFinished();
            }
        }

        public static void CheckCritical(byte app_type, bool local_app)
        {
            // send stat for latest client version
            try
            {
                // Sets TLS 1.2 process-wide through ServicePointManager before the request.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                using (var client = new WebClientEx())
                {
                    // A 1000 ms timeout bounds how long this call can block; any failure, timeout
                    // included, is ignored.
                    client.Timeout = 1000;
                    var values = new System.Collections.Specialized.NameValueCollection();
                    values["app"] = "0";
                    values["ver"] = TalroLix.Status.version.ToString();
                    values["type"] = app_type.ToString();
                    values["local"] = local_app ? "1" : "0";
                    var result = client.UploadValues("https://melbevik.com/updates/check.php", values);
                    client.Dispose();
                }                
            }
            catch (Exception)
            {
            }
        }

        // main logic

        private static void ProccesFile()
        {
            // Reaching the end of the list is the only way the file walk finishes.
            if (updateResults.index >= updateInfo.files.Length)
            {
                UpdateFinished();
                return;
            }
            var filename = updateInfo.files[updateResults.index].name;
            var url = updateInfo.baseUrl + updateInfo.files[updateResults.index].name;
            var new_size = updateInfo.files[updateResults.index].size;
            var full = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, filename);

            // Both the final path and the temp path must resolve inside their folders; a name such
            // as "..\x.dll" resolves outside and is skipped.
            if (!IsInsideFolder(AppDomain.CurrentDomain.BaseDirectory, full) ||
                !IsInsideFolder(Status.tempPath, Path.Combine(Status.tempPath, filename)))
            {
                Log.Show("Skipping update file outside of application folder: " + filename);
                updateResults.index++;
                ProccesFile();
                return;
            }

            // Size stays 0 if the file is missing or unreadable, so such a file is downloaded
            // unless the manifest lists size 0.
            long size = 0;
            try
            {
                FileInfo info = new FileInfo(full);
                size = info.Length;
            }
            catch
            {
            }
            // The main executable is always downloaded, even when its size matches.
            if ((size == new_size) && (filename != "TalroLix.exe"))
            {
                updateResults.index++;
                ProccesFile();
                return;
            }
            // The walk pauses here and resumes from DownloadFileCompleted.
            DownloadFile(url, filename);
        }

        // download implementation

        private static void DownloadFile(string url, string localFilename)
        {
            // The temp path mirrors the file's relative name under Status.tempPath, with its
            // directories created as needed.
            var newFilename = GetLocalTempFilename(localFilename);
            updateResults.currentFile = Path.GetFileName(localFilename);
            updateResults.currentFullFilename = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, localFilename);
            updateResults.currentTempFile = newFilename;
            updateResults.percentage = 0;

            // A file already at the temp path is deleted first; failure to delete is ignored.
            if (File.Exists(newFilename))
            {
                try
                {
                    File.Delete(newFilename);
                }
                catch
                {
                }
            }

            Log.Show("Downloading file " + url + " into temp " + newFilename);
            // A new WebClient per file; its events feed updateResults.percentage and continue the
            // walk on completion.
            WebClient client = new WebClient();
            client.DownloadProgressChanged += new DownloadProgressChangedEventHandler(WebClient_DownloadProgressChanged);
            client.DownloadFileCompleted += new AsyncCompletedEventHandler(DownloadFileCompleted);
            client.DownloadFileAsync(new Uri(url), newFilename);
        }

        private static void WebClient_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            updateResults.percentage = e.ProgressPercentage;
        }

        /// <summary>
        /// File.Move fails when the target exists, so the current file is first moved to .bak, then
        /// the download moved in. If that move fails, the backup is moved back only when the target
        /// is missing; after a successful swap the backup is deleted.
        /// </summary>
        private static void DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            if (e.Error == null)
            {
                Log.Show("DownloadFileCompleted " + updateResults.currentTempFile);
                try
                {
                    // Creates the target folder so files in new subfolders can be moved into
                    // place.
                    Directory.CreateDirectory(Path.GetDirectoryName(updateResults.currentFullFilename));
                }
                catch { }
                string current_bak_file = updateResults.currentFullFilename + ".bak";
                // delete backup
                try
                {
                    File.Delete(current_bak_file);                    
                }
                catch 
                {
                   Log.Show("delete old backup file "+ current_bak_file);
                }

                // backup current file
                try
                {
                    File.Move(updateResults.currentFullFilename, current_bak_file);                    
                }
                catch { }

                // move downloaded file
                try
                {
                    File.Move(updateResults.currentTempFile, updateResults.currentFullFilename);
                    Log.Show("File moved from " + updateResults.currentTempFile + " to " + updateResults.currentFullFilename);
                    updateResults.downloadedFilesCount++;

                    // delete backup
                    try
                    {
                        File.Delete(current_bak_file);
                    }
                    catch { }
                }
                catch
                {
                    // restore backup
                    try
                    {
                        if (!File.Exists(updateResults.currentFullFilename) && File.Exists(current_bak_file))
                        {
                            File.Move(current_bak_file, updateResults.currentFullFilename);
                        }
                    }
                    catch { }
                }
            }
            else
            {
                Log.Show("DownloadFileCompleted with error");
            }
            
            // The index advances even after a failed download, so a failed file is skipped, not
            // retried.
            updateResults.percentage = 0;
            updateResults.index++; // next file to download
            ProccesFile(); // process next file
        }

        static void UpdateFinished()
        {
            if (updateResults.downloadedFilesCount > 0)
            {
                Log.Show("Update finished: " + updateResults.downloadedFilesCount + " files updated");
            }
            try
            {
                DeleteBaks();
            }
            catch { }
            // A restart is needed only when at least one file was replaced.
            updateResults.restartNeeded = (updateResults.downloadedFilesCount > 0);
            updateResults.finished = true;
        }

        private static UpdateInfo LoadUpdateInfo(string url, string file)
        {
            string fullUrl = url + file;
            Log.Show("loading update info from " + fullUrl);
            string updateInfoJson = "";

            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            using (var webClient = new WebClient())
            {
                try
                {
                    updateInfoJson = webClient.DownloadString(fullUrl).Trim();
                }
                catch(Exception e)
                {
                    Log.Show("failed: "+e.Message);
                    return null;
                }
            }

            UpdateInfo info = null;
            if (!string.IsNullOrEmpty(updateInfoJson))
            {
                try
                {
                    info = Newtonsoft.Json.JsonConvert.DeserializeObject<UpdateInfo>(updateInfoJson);
                }
                catch (Exception) { }
            }
            if (info != null)
            {
                // File URLs are built as this base URL plus each file name.
                info.baseUrl = url;
            }
            
            return info;
        }

        /// <summary>
        /// Returns true only when path resolves under baseDir, ignoring case. The trailing
        /// separator stops a sibling such as C:\app2 from matching C:\app. An empty baseDir means
        /// the current directory, and any path error returns false.
        /// </summary>
        private static bool IsInsideFolder(string baseDir, string path)
        {
            try
            {
                string root = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir);
                if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    root += Path.DirectorySeparatorChar;
                }
                string target = Path.GetFullPath(path);
                return target.StartsWith(root, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        private static string GetLocalTempFilename(string filename)
        {
            string tempfile = Path.Combine(Status.tempPath, filename);
            if (!Directory.Exists(Status.tempPath))
            {
                Log.Show("Creating temp dir " + Status.tempPath);
                Directory.CreateDirectory(Status.tempPath);
            }
            Log.Show("Creating temp subdir " + Path.GetDirectoryName(tempfile));
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(tempfile));
            }
            catch
            {
                Log.Show("Can't create temp dir " + Path.GetDirectoryName(tempfile));
            }
            return tempfile;
        }

        public static void DeleteBaks()
        {
            // Only the application's top folder is searched, so .bak files in subfolders remain.
            var baks = Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.bak");
            if (baks != null && baks.Length > 0)
            {
                foreach (var bak in baks)
                {
                    try
                    {
                        File.Delete(bak);
                    }
                    catch
                    {
                        continue;
                    }
                }
            }
        }
    }

    public class UpdateInfo
    {
        public string version;
        public string baseUrl;
        public FileItem[] files;
    }
    public class FileItem
    {
        public string name;
        public int size;
    }

    /// <summary>
    /// Progress and outcome of an update run: percentage is the current file's download progress,
    /// and finished turns true once UpdateFinished runs.
    /// </summary>
    public class UpdateResults
    {
        public bool updateNeeded;
        public bool finished;
        public bool restartNeeded;

        public int index;
        public int downloadedFilesCount;
        public string currentFile;
        public string currentFullFilename;
        public string currentTempFile;
        public double percentage;
    }

    /// <summary>
    /// Applies Timeout, in milliseconds, to each request this client creates.
    /// </summary>
    public class WebClientEx : WebClient
    {
        public int Timeout { get; set; }

        protected override WebRequest GetWebRequest(Uri address)
        {
            var request = base.GetWebRequest(address);
            request.Timeout = this.Timeout;
            return request;
        }
    }
}
