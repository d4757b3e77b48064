/*
 * Installs, upgrades, repairs or uninstalls an application package from a remote update host
 * through a single Windows Forms dialog. On load, the form fetches the remote manifest and
 * compares it with manifest.json in the setup folder. It stores the result in status (0, 1 or 2),
 * which decides both the button captions and what each button click runs. Install, Upgrade and
 * Repair each pick a reachable host, install dependencies through InstallDepend, then download and
 * unpack files; Remove deletes the setup folders. Downloads run in background tasks that hand
 * finished items to a polling loop through concurrent queues, each closed by an "endqueue"
 * sentinel. Successful runs and caught errors end in OnCompleted, which shows a message and closes
 * the form.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Windows.Forms;

namespace Talnotor.App
{
    public class MainForm : Form
    {

        public MainForm()
        {
            // appPath is the AppStudio setup folder. manifestFile inside it is read by the load
            // handler and rewritten by Upgrade.
            appPath = AppHelper.AppSetupPath(AppType.AppStudio);
            manifestFile = Path.Combine(appPath, "manifest.json");

            InitializeComponent();
        }

        private async void MainForm_Load(object sender, EventArgs e)
        {
            try
            {
                AppLogger.Info($"获取程序清单");
                // A null remote manifest leaves nothing to compare against, so the form reports it
                // and closes.
                remoteManifest = await AppManager.GetManifest(host);
                if (remoteManifest == null)
                {
                    OnCompleted(AppManager.GetString("Failed get manifest"));
                    return;
                }

                AppManager.InvokeOnUiThreadIfRequired(this, () =>
                {
                    statusLab.Text = "";
                });

                // A missing manifest file and one that deserializes to null both lead to status 0.
                if (File.Exists(manifestFile))
                {
                    localManifest = Newtonsoft.Json.JsonConvert.DeserializeObject<Models.AppStudioManifest>(File.ReadAllText(manifestFile));
                    if (localManifest != null)
                    {
                        // A mismatch in either Version or FileVersion means status 2, which offers
                        // an upgrade. Equal values on both mean status 1, where the main button
                        // uninstalls and the secondary button repairs.
                        if (remoteManifest.Version != localManifest.Version || remoteManifest.FileVersion != localManifest.FileVersion)
                        {
                            status = 2;
                        }
                        else
                        {
                            status = 1;
                        }
                    }
                    else
                    {
                        status = 0;
                    }
                }
                else
                {
                    status = 0;
                }

                // Captions per status: 0 shows Install and hides the secondary button, 1 shows
                // Uninstall plus Repair, 2 shows Upgrade plus Uninstall. RunBtn_Click and
                // RepairBtn_Click must follow this same mapping.
                AppManager.InvokeOnUiThreadIfRequired(this, () =>
                {
                    switch (status)
                    {
                        case 0:
                            runBtn.Text = AppManager.GetString("Install");

                            button3.Visible = false;
                            break;
                        case 1:
                            runBtn.Text = AppManager.GetString("Uninstall");

                            button3.Visible = true;
                            button3.Text = AppManager.GetString("Repair");
                            break;
                        case 2:
                            runBtn.Text = AppManager.GetString("Upgrade");

                            button3.Visible = true;
                            button3.Text = AppManager.GetString("Uninstall");
                            break;
                    }
                });

            }
            catch (Exception ex)
            {
                // Any exception while loading is shown, and the form closes.
                OnCompleted(AppManager.GetString("Application error") + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Runs the action shown on the main button for the current status.
        /// </summary>
        private async void RunBtn_Click(object sender, EventArgs e)
        {
            // The running application must be stopped first, because its files are about to be
            // replaced or deleted. If it cannot be ended, nothing is touched and the form closes.
            if (!AppManager.CloseApp())
            {
                OnCompleted(AppManager.GetString("Failed to end the application"));
                return;
            }

            AppManager.InvokeOnUiThreadIfRequired(this, () =>
            {
                // Disabled so a second click cannot start another run while this one awaits. This
                // handler never re-enables it.
                runBtn.Enabled = false;
            });

            try
            {
                // Status 1 maps to Remove because the main button reads Uninstall when the
                // versions match.
                switch (status)
                {
                    case 0:
                        await Install();
                        break;
                    case 1:
                        Remove();
                        break;
                    case 2:
                        await Upgrade();
                        break;
                }
            }
            catch (Exception ex)
            {
                OnCompleted(AppManager.GetString("Application error") + ": " + ex.Message);
            }
        }

        private void CloseBtn_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            this.Close();
        }

        /// <summary>
        /// Secondary button: status 1 repairs and status 2 uninstalls. Status 0 matches no case,
        /// because the button is hidden then.
        /// </summary>
        private async void RepairBtn_Click(object sender, EventArgs e)
        {
            if (!AppManager.CloseApp())
            {
                OnCompleted(AppManager.GetString("Failed to end the application"));
                return;
            }

            try
            {
                switch (status)
                {
                    case 1:
                        await Repair();
                        break;
                    case 2:
                        Remove();
                        break;
                }
            }
            catch (Exception ex)
            {
                OnCompleted(AppManager.GetString("Application error") + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Shows the message modally, then closes the form, so calling it ends the session. Close
        /// is marshalled to the UI thread because InstallDepend's background task also calls this.
        /// </summary>
        private void OnCompleted(string message)
        {
            MessageBox.Show(message, AppManager.GetString("OK"), MessageBoxButtons.OK);
            AppManager.InvokeOnUiThreadIfRequired(this, () =>
            {
                this.Close();
            });
        }

        /// <summary>
        /// Fresh install: wipes the setup folder and installs the merged dependency list. It then
        /// unpacks the main package, creates a shortcut from the remote manifest and installs the
        /// AppLink companion app.
        /// </summary>
        private async Task Install()
        {
            // Deleting the whole folder first keeps leftovers of an earlier install from mixing
            // with the new files.
            if (Directory.Exists(appPath))
            {
                Directory.Delete(appPath, true);
            }

            AppLogger.Info($"获取程序下载地址");
            var host = await GetDownloadHost();
            // With no reachable host, the error is shown and the install stops without closing the
            // form.
            if (string.IsNullOrEmpty(host))
            {
                MessageBox.Show(AppManager.GetString("Failed Link"), AppManager.GetString("Error"), MessageBoxButtons.OK);
                return;
            }

            // Companion apps are installed after the main package. Only AppLink is added, and its
            // dependencies are merged into the main list below.
            var apps = new Dictionary<AppType, Models.AppManifest>();

            #region appLink
            {
                AppLogger.Info($"获取AppLink程序清单");
                var link = await AppManager.GetAppManifest(host, (int)AppType.AppLink);
                apps.Add(AppType.AppLink, link);
            }
            #endregion


            // Dependencies are deduplicated by Url. The remote manifest's own list comes first,
            // and a companion dependency is added only when no entry with the same Url is already
            // there.
            List<Models.AppManifest.DependItem> deps = remoteManifest.Depends.ToList();
            foreach (var appItem in apps)
            {
                foreach (var dep in appItem.Value.Depends)
                {
                    var old = deps.FirstOrDefault(t => t.Url == dep.Url);
                    if (old == null)
                    {
                        deps.Add(dep);
                    }
                }
            }

            AppManager.InvokeOnUiThreadIfRequired(this, () =>
            {
                // Overall progress has one step per dependency, plus one for unpacking the main
                // package and one for AppLink's SetupApp. For example, 3 dependencies give a
                // Maximum of 5. Every increment is guarded so Value never exceeds Maximum.
                progressBar2.Maximum = deps.Count + 2;
            });

            AppLogger.Info($"安装程序依赖项");
            await InstallDepend(deps);
            AppManager.InvokeOnUiThreadIfRequired(this, () =>
            {
                progressBar1.Value = 0;
                downLab.Text = remoteManifest.Name;
            });
            // Requests the full package for this app type. Download saves it to a temp file while
            // progressBar1 tracks the bytes.
            string url = $"{host}/api/app/download?type={remoteManifest.AppType}";
            AppLogger.Info($"下载程序: " + url);
            var appZip = await Download(url);
            var appFile = new FileInfo(appZip);
            // Download returns the temp path even when nothing usable arrived, so an absent or
            // zero-length file counts as a failed download.
            if (!appFile.Exists || appFile.Length <= 0)
            {
                MessageBox.Show(AppManager.GetString("Failed download"), AppManager.GetString("Error"), MessageBoxButtons.OK);
                return;
            }

            AppManager.InvokeOnUiThreadIfRequired(this, () =>
            {
                setupLab.Text = remoteManifest.Name;
            });

            AppLogger.Info($"安装程序: " + appPath);
            // Unpacks straight into the freshly emptied setup folder with the overwrite flag set.
            await AppManager.Decompress(appFile.FullName, appPath, true);
            AppManager.InvokeOnUiThreadIfRequired(this, () =>
            {
                if (progressBar2.Value < progressBar2.Maximum)
                {
                    progressBar2.Value += 1;
                }
            });

            // The shortcut is built from the remote manifest just installed.
            AppManager.CreateLnk(remoteManifest);

            foreach (var appItem in apps)
            {
                AppLogger.Info($"安装程序: " + appItem.Key.ToString());
                // SetupApp skips an app whose setup folder already exists, so an AppLink already
                // present is left untouched.
                await SetupApp(host, appItem.Key, appItem.Value);
            }

            OnCompleted(AppManager.GetString("Successful installation"));
        }

        /// <summary>
        /// Incremental upgrade: downloads only new or changed files and copies them into place. It
        /// then deletes local files the remote manifest no longer lists and saves the remote
        /// manifest as the new local one.
        /// </summary>
        private async Task Upgrade()
        {
            // The WebView2 cache is cleared before any files are replaced.
            CleanCache();

            // Files and LocalFiles are merged into one list on each side, so entries are matched
            // across both groups.
            var remoteFiles = new List<Models.AppManifest.DataItem>();
            remoteFiles.AddRange(remoteManifest.Files);
            remoteFiles.AddRange(remoteManifest.LocalFiles);

            var localFiles = new List<Models.AppManifest.DataItem>();
            localFiles.AddRange(localManifest.Files);
            localFiles.AddRange(localManifest.LocalFiles);

            var host = await GetDownloadHost();
            if (string.IsNullOrEmpty(host))
            {
                MessageBox.Show(AppManager.GetString("Failed Link"), AppManager.GetString("Error"), MessageBoxButtons.OK);
                return;
            }

            // Only the remote manifest's own dependencies are installed here, unlike Install,
            // which also merges AppLink's.
            await InstallDepend(remoteManifest.Depends);

            // A remote file is downloaded when no local entry has the same Name and Directory
            // (ignoring case) or when the hashes differ. The query is deferred, so Count and the
            // download loop each evaluate the comparison again.
            var willDowns = from remoteItem in remoteFiles
                            let localItem = localFiles.FirstOrDefault(t =>
                                t.Name.Equals(remoteItem.Name, StringComparison.OrdinalIgnoreCase) &&
                                t.Directory.Equals(remoteItem.Directory, StringComparison.OrdinalIgnoreCase))
                            where localItem == null || localItem.Hash != remoteItem.Hash
                            select remoteItem;

            int downCount = willDowns.Count();
            AppManager.InvokeOnUiThreadIfRequired(this, () =>
            {
                progressBar1.Value = 0;
                // Overall progress has one step per file to download, so 4 changed files give a
                // Maximum of 4.
                progressBar2.Maximum = downCount;
            });

            ConcurrentQueue<KeyValuePair<string, Models.AppManifest.DataItem>> downFiles = new ConcurrentQueue<KeyValuePair<string, Models.AppManifest.DataItem>>();
            // Producer: downloads files one at a time on a background task and queues each temp
            // path with its manifest entry. StartNew with an async lambda returns a
            // Task<Task<bool>>, hence the double await further down.
            var downloadTask = Task.Factory.StartNew(async () =>
            {
                try
                {
                    foreach (var remoteItem in willDowns)
                    {
                        AppManager.InvokeOnUiThreadIfRequired(this, () =>
                        {
                            downLab.Text = remoteItem.Name;
                        });

                        // Directory is URL-encoded into the query string so separators and spaces
                        // survive the request.
                        string url = $"{host}/api/app/download/{remoteItem.Name}?dir={HttpUtility.UrlEncode(remoteItem.Directory)}";
                        string tempFile = await Download(url);
                        var appFile = new FileInfo(tempFile);
                        if (!appFile.Exists || appFile.Length <= 0)
                        {
                            MessageBox.Show(AppManager.GetString("Failed download file"), AppManager.GetString("Error"), MessageBoxButtons.OK);
                            // A bad download stops the producer with false. The finally block
                            // still queues the sentinel, so the consumer loop ends.
                            return false;
                        }
                        downFiles.Enqueue(new KeyValuePair<string, Models.AppManifest.DataItem>(appFile.FullName, remoteItem));
                    };
                    return true;
                }
                finally
                {
                    // Runs on every exit from the producer, including a thrown exception, so the
                    // polling loop below finishes once the producer does.
                    downFiles.Enqueue(new KeyValuePair<string, Models.AppManifest.DataItem>("endqueue", null));
                }
            }, TaskCreationOptions.LongRunning);

            // Consumer: polls every 100 ms and installs each downloaded file, so copying overlaps
            // with the next download.
            while (true)
            {
                if (downFiles.Count > 0)
                {
                    downFiles.TryDequeue(out var item);
                    if (item.Key == "endqueue")
                    {
                        break;
                    }

                    AppManager.InvokeOnUiThreadIfRequired(this, () =>
                    {
                        setupLab.Text = item.Key;
                    });

                    var dstPath = appPath;
                    if (!string.IsNullOrWhiteSpace(item.Value.Directory))
                    {
                        // Directory is appended by plain concatenation rather than Path.Combine,
                        // so it needs its own leading separator to land inside appPath. A blank
                        // Directory means the root of appPath.
                        dstPath = appPath + item.Value.Directory;
                    }

                    if (!Directory.Exists(dstPath))
                    {
                        Directory.CreateDirectory(dstPath);
                    }
                    var dstFile = Path.Combine(dstPath, item.Value.Name);
                    // Overwrites any existing target, then removes the temp copy.
                    File.Copy(item.Key, dstFile, true);
                    File.Delete(item.Key);

                    AppManager.InvokeOnUiThreadIfRequired(this, () =>
                    {
                        setupLab.Text = item.Value.Name;
                        if (progressBar2.Value < progressBar2.Maximum)
                        {
                            progressBar2.Value += 1;
                        }
                    });
                }
                await Task.Delay(100);
            }

            // The outer await yields the inner task and the inner await yields its bool. False
            // means a download failed, so the deletion pass and the manifest write are skipped and
            // the old local manifest stays.
            if (!await await downloadTask)
            {
                return;
            }

            // Deletes each local file that no remote entry matches by Name and Directory. An entry
            // whose folder no longer exists is skipped.
            foreach (var localItem in localFiles)
            {
                var sameItems = from remoteItem in remoteFiles
                                where remoteItem.Name.Equals(localItem.Name, StringComparison.OrdinalIgnoreCase) && remoteItem.Directory.Equals(localItem.Directory, StringComparison.OrdinalIgnoreCase)
                                select remoteItem;
                if (sameItems.Any())
                {
                    continue;
                }

                AppManager.InvokeOnUiThreadIfRequired(this, () =>
                {
                    downLab.Text = localItem.Name;
                });

                if (!string.IsNullOrWhiteSpace(localItem.Directory))
                {
                    // Path.Combine with one argument returns it unchanged, so this is the same
                    // concatenated path used in the copy step.
                    var oldPath = Path.Combine(appPath + localItem.Directory);
                    if (!Directory.Exists(oldPath))
                    {
                        continue;
                    }

                    AppManager.InvokeOnUiThreadIfRequired(this, () =>
                    {
                        setupLab.Text = localItem.Name;
                    });

                    File.Delete(Path.Combine(oldPath, localItem.Name));
                }
                else
                {
                    File.Delete(Path.Combine(appPath, localItem.Name));
                }
            }

            // Written only after the copies and deletions, so the saved manifest describes the
            // files now on disk.
            File.WriteAllText(manifestFile, Newtonsoft.Json.JsonConvert.SerializeObject(remoteManifest));

            this.DialogResult = DialogResult.OK;
            OnCompleted(AppManager.GetString("Successful upgrade"));
        }

        /// <summary>
        /// Repair: re-downloads the full package and unpacks it into a random temp folder. It then
        /// copies back every file the remote manifest lists, overwriting the setup folder. Files
        /// missing from the package are skipped without a progress step.
        /// </summary>
        private async Task Repair()
        {
            CleanCache();

            var files = new List<Models.AppManifest.DataItem>();
            files.AddRange(remoteManifest.Files);
            files.AddRange(remoteManifest.LocalFiles);
            AppManager.InvokeOnUiThreadIfRequired(this, () =>
            {
                progressBar1.Value = 0;
                downLab.Text = remoteManifest.Name;
                progressBar2.Maximum = files.Count;
            });

            var host = await GetDownloadHost();
            if (string.IsNullOrEmpty(host))
            {
                MessageBox.Show(AppManager.GetString("Failed Link"), AppManager.GetString("Error"), MessageBoxButtons.OK);
                return;
            }

            await InstallDepend(remoteManifest.Depends);

            string url = $"{host}/api/app/download?type={remoteManifest.AppType}";
            var appZip = await Download(url);
            var appFile = new FileInfo(appZip);
            if (!appFile.Exists || appFile.Length <= 0)
            {
                MessageBox.Show(AppManager.GetString("Failed download"), AppManager.GetString("Error"), MessageBoxButtons.OK);
                return;
            }

            // GetRandomFileName gives a fresh folder name, so extraction does not mix with other
            // temp content.
            var tmpPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            await AppManager.Decompress(appFile.FullName, tmpPath, true);

            foreach (var item in files)
            {
                AppManager.InvokeOnUiThreadIfRequired(this, () =>
                {
                    setupLab.Text = item.Name;
                });

                if (string.IsNullOrWhiteSpace(item.Directory))
                {
                    string srcFile = Path.Combine(tmpPath, item.Name);
                    if (!File.Exists(srcFile))
                    {
                        continue;
                    }

                    File.Copy(srcFile, Path.Combine(appPath, item.Name), true);
                }
                else
                {
                    // The same concatenation rule applies here: Directory needs its own leading
                    // separator for both the source and the target path.
                    string srcFile = Path.Combine(tmpPath + item.Directory, item.Name);
                    if (!File.Exists(srcFile))
                    {
                        continue;
                    }

                    string dstPath = appPath + item.Directory;
                    if (!Directory.Exists(dstPath))
                    {
                        Directory.CreateDirectory(dstPath);
                    }
                    File.Copy(srcFile, Path.Combine(dstPath, item.Name), true);
                }

                AppManager.InvokeOnUiThreadIfRequired(this, () =>
                {
                    if (progressBar2.Value < progressBar2.Maximum)
                    {
                        progressBar2.Value += 1;
                    }
                });

                // Pauses 100 ms after each copied file.
                await Task.Delay(100);
            }

            // Deletes the extraction folder once every listed file has been handled.
            Directory.Delete(tmpPath, true);

            OnCompleted(AppManager.GetString("Successful repair"));
        }

        /// <summary>
        /// Uninstall: stops the app, deletes the AppStudio and AppLink setup folders and removes
        /// the shortcut. If the setup folder is already gone, it reports success straight away.
        /// </summary>
        private void Remove()
        {
            if (!Directory.Exists(appPath))
            {
                OnCompleted(AppManager.GetString("Successful uninstall"));
                return;
            }

            AppManager.CloseApp();
            #region RemoveAppModule
            {
                Directory.Delete(appPath, true);

                string path = AppHelper.AppSetupPath(AppType.AppLink);
                if (Directory.Exists(path))
                {
                    Directory.Delete(path, true);
                }
            }
            #endregion

            AppManager.InvokeOnUiThreadIfRequired(this, () =>
            {
                label1.Text = AppManager.GetString("Uninstalled");
            });

            // The shortcut to remove is identified from the local manifest.
            AppManager.RemoveLnk(localManifest);

            OnCompleted(AppManager.GetString("Successful uninstall"));
        }

        /// <summary>
        /// Deletes the WebView2 cache folder in the setup folder. It tries up to three times, with
        /// a blocking one-second sleep after each failure. If all three attempts fail, the error is
        /// swallowed and the caller carries on.
        /// </summary>
        private void CleanCache()
        {
            for (int i = 0; i < 3; i++)
            {
                try
                {
                    var cachePath = Path.Combine(appPath, "AppStudio.exe.WebView2");
                    if (Directory.Exists(cachePath))
                    {
                        Directory.Delete(cachePath, true);
                    }
                    break;
                }
                catch
                {
                    System.Threading.Thread.Sleep(1000);
                }
            }
        }

        /// <summary>
        /// Producer and consumer: a background task checks and downloads each dependency, while
        /// this method runs the downloaded installers in queue order until the endqueue sentinel
        /// arrives.
        /// </summary>
        private async Task InstallDepend(IEnumerable<Models.AppManifest.DependItem> dependList)
        {
            var depends = new ConcurrentQueue<Models.AppManifest.DependItem>();
            Task<Task> task = Task.Factory.StartNew(async () =>
            {
                if (dependList != null && dependList.Any())
                {
                    foreach (var dep in dependList)
                    {
                        // 检查依赖项是否存在
                        AppLogger.Info($"检查程序依赖项: {dep.Name}");
                        try
                        {
                            // A dependency already present only advances overall progress. If the
                            // check throws, the error is logged and the dependency is downloaded
                            // anyway.
                            if (AppHelper.HasDepend(dep))
                            {
                                AppManager.InvokeOnUiThreadIfRequired(this, () =>
                                {
                                    if (progressBar2.Value < progressBar2.Maximum)
                                    {
                                        progressBar2.Value += 1;
                                    }
                                });
                                AppLogger.Info($"已安装程序依赖项: {dep.Name}");
                                continue;
                            }
                        }
                        catch (Exception ex)
                        {
                            AppLogger.Info($"程序依赖项检查失败: {dep.Name}\r\n\t{ex}");
                        }

                        AppManager.InvokeOnUiThreadIfRequired(this, () =>
                        {
                            progressBar1.Value = 0;
                            downLab.Text = dep.Name;
                        });

                        // 开始下载依赖项
                        try
                        {
                            AppLogger.Info($"下载程序依赖项: {dep.Url}");
                            // When Exec is set, it becomes the temp file name, so the installer is
                            // saved under that name.
                            string tempFile = await Download(dep.Url, dep.Exec);
                            var depFile = new FileInfo(tempFile);
                            // An absent or empty file is neither queued nor counted, so overall
                            // progress stays one step short for that dependency.
                            if (depFile.Exists && depFile.Length > 0)
                            {
                                AppLogger.Info($"程序依赖项下载成功: {dep.Name}");
                                dep.FileName = depFile.FullName;
                                depends.Enqueue(dep);
                            }
                        }
                        catch (Exception ex)
                        {
                            // A download exception reports the error and closes the form.
                            OnCompleted(AppManager.GetString("Failed download dep") + ": " + ex.Message);
                            return;
                        }
                    }
                }

                // The sentinel is also queued when the list is null or empty, so the loop below
                // ends on its first pass.
                depends.Enqueue(new Models.AppManifest.DependItem()
                {
                    Name = "endqueue"
                });
            }, TaskCreationOptions.LongRunning);

            while (true)
            {
                if (depends.Count > 0)
                {
                    depends.TryDequeue(out var dep);
                    if (dep.Name == "endqueue")
                    {
                        break;
                    }

                    AppManager.InvokeOnUiThreadIfRequired(this, () =>
                    {
                        setupLab.Text = dep.Name;
                    });

                    // SetupDepend waits for the installer process to exit, so installers never run
                    // at the same time.
                    await SetupDepend(dep);

                    AppManager.InvokeOnUiThreadIfRequired(this, () =>
                    {
                        if (progressBar2.Value < progressBar2.Maximum)
                        {
                            progressBar2.Value += 1;
                        }
                    });
                }
                await Task.Delay(100);
            }
        }

        /// <summary>
        /// Downloads url to a temp file and returns its path. Without a name, GetTempFileName
        /// creates a fresh zero-byte file. With a name, the file goes directly into the temp folder
        /// under that name and replaces any earlier one. Progress events drive progressBar1.
        /// </summary>
        private async Task<string> Download(string url, string name = null)
        {
            string tmpFile;
            if (string.IsNullOrWhiteSpace(name))
            {
                tmpFile = Path.GetTempFileName();
            }
            else
            {
                tmpFile = Path.Combine(Path.GetTempPath(), name);
            }
            System.Net.WebClient wc = new System.Net.WebClient();
            wc.DownloadFileCompleted += DownloadFileCompleted;
            wc.DownloadProgressChanged += DownloadProgressChanged;
            await wc.DownloadFileTaskAsync(new Uri(url), tmpFile);
            return tmpFile;
        }

        /// <summary>
        /// Returns the first host that passes AppManager.OnlineTest, or null when none does. The
        /// list holds only the configured host.
        /// </summary>
        private async Task<string> GetDownloadHost()
        {
            foreach (var h in downloadHosts)
            {
                if (await AppManager.OnlineTest(h))
                {
                    return h;
                }
            }

            return null;
        }

        /// <summary>
        /// Runs the downloaded installer from its own folder with CommandLine as arguments, in a
        /// hidden window. It waits on a pool thread so the UI thread is not blocked. Returns false
        /// when the file is missing or the process does not start.
        /// </summary>
        private async Task<bool> SetupDepend(Models.AppManifest.DependItem dep)
        {
            if (!File.Exists(dep.FileName))
            {
                return false;
            }

            return await Task.Run(() =>
            {
                System.Diagnostics.Process process = new System.Diagnostics.Process();
                process.StartInfo.WorkingDirectory = Path.GetDirectoryName(dep.FileName);
                process.StartInfo.UseShellExecute = true;
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
                process.StartInfo.FileName = dep.FileName;
                process.StartInfo.Arguments = dep.CommandLine;
                if (process.Start())
                {
                    process.WaitForExit();
                    return true;
                }

                return false;
            });
        }

        /// <summary>
        /// Installs one companion app by downloading its package and unpacking it into that app's
        /// own setup folder; the local appPath hides the field. An existing folder counts as
        /// installed and returns true without adding a progress step.
        /// </summary>
        private async Task<bool> SetupApp(string host, AppType appType, Models.AppManifest appManifest)
        {
            string appPath = AppHelper.AppSetupPath(appType);
            if (Directory.Exists(appPath))
            {
                // 已经安装就忽略
                return true;
            }

            AppManager.InvokeOnUiThreadIfRequired(this, () =>
            {
                progressBar1.Value = 0;
                downLab.Text = appManifest.Name;
            });
            string url = $"{host}/api/app/download?type={appManifest.AppType}";
            var appZip = await Download(url);
            var appFile = new FileInfo(appZip);
            if (!appFile.Exists || appFile.Length <= 0)
            {
                MessageBox.Show(AppManager.GetString("Failed download"), AppManager.GetString("Error"), MessageBoxButtons.OK);
                return false;
            }

            AppManager.InvokeOnUiThreadIfRequired(this, () =>
            {
                setupLab.Text = appManifest.Name;
            });

            await AppManager.Decompress(appFile.FullName, appPath, true);
            AppManager.InvokeOnUiThreadIfRequired(this, () =>
            {
                if (progressBar2.Value < progressBar2.Maximum)
                {
                    progressBar2.Value += 1;
                }
            });
            return true;
        }

        /// <summary>
        /// Per-download progress: Maximum follows the reported total size and Value follows the
        /// bytes received, both cast to int.
        /// </summary>
        private void DownloadProgressChanged(object sender, System.Net.DownloadProgressChangedEventArgs e)
        {
            AppManager.InvokeOnUiThreadIfRequired(this, () =>
            {
                if (progressBar1.Maximum != (int)e.TotalBytesToReceive)
                {
                    progressBar1.Maximum = (int)e.TotalBytesToReceive;
                }
                progressBar1.Value = (int)e.BytesReceived;
            });
        }

        /// <summary>
        /// Fills the per-download bar once the transfer finishes.
        /// </summary>
        private void DownloadFileCompleted(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
        {
            AppManager.InvokeOnUiThreadIfRequired(this, () =>
            {
                progressBar1.Value = progressBar1.Maximum;
            });
        }

        /// <summary>
        /// Disposes the designer component container together with the form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            this.runBtn = new System.Windows.Forms.Button();
            this.button2 = new System.Windows.Forms.Button();
            this.statusLab = new System.Windows.Forms.Label();
            this.setupLab = new System.Windows.Forms.Label();
            this.downLab = new System.Windows.Forms.Label();
            this.progressBar2 = new System.Windows.Forms.ProgressBar();
            this.label2 = new System.Windows.Forms.Label();
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.label1 = new System.Windows.Forms.Label();
            this.button3 = new System.Windows.Forms.Button();

            this.SuspendLayout();
            // 
            // runBtn
            // 
            resources.ApplyResources(this.runBtn, "runBtn");
            this.runBtn.Name = "runBtn";
            this.runBtn.UseVisualStyleBackColor = true;
            this.runBtn.Click += new System.EventHandler(this.RunBtn_Click);
            // 
            // button2
            // 
            resources.ApplyResources(this.button2, "button2");
            this.button2.Name = "button2";
            this.button2.UseVisualStyleBackColor = true;
            this.button2.Click += new System.EventHandler(this.CloseBtn_Click);
            // 
            // statusLab
            // 
            resources.ApplyResources(this.statusLab, "statusLab");
            this.statusLab.Name = "statusLab";
            // 
            // setupLab
            // 
            resources.ApplyResources(this.setupLab, "setupLab");
            this.setupLab.Name = "setupLab";
            // 
            // downLab
            // 
            resources.ApplyResources(this.downLab, "downLab");
            this.downLab.Name = "downLab";
            // 
            // progressBar2
            // 
            resources.ApplyResources(this.progressBar2, "progressBar2");
            this.progressBar2.Name = "progressBar2";
            // 
            // label2
            // 
            resources.ApplyResources(this.label2, "label2");
            this.label2.Name = "label2";
            // 
            // progressBar1
            // 
            resources.ApplyResources(this.progressBar1, "progressBar1");
            this.progressBar1.Name = "progressBar1";
            // 
            // label1
            // 
            resources.ApplyResources(this.label1, "label1");
            this.label1.Name = "label1";
            // 
            // button3
            // 
            resources.ApplyResources(this.button3, "button3");
            this.button3.Name = "button3";
            this.button3.UseVisualStyleBackColor = true;
            this.button3.Click += new System.EventHandler(this.RepairBtn_Click);
            // 
            // MainForm
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;

            this.Controls.Add(this.button3);
            this.Controls.Add(this.setupLab);
            this.Controls.Add(this.downLab);
            this.Controls.Add(this.progressBar2);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.progressBar1);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.statusLab);
            this.Controls.Add(this.button2);
            this.Controls.Add(this.runBtn);

            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "MainForm";
            this.ShowIcon = false;
            this.Load += new System.EventHandler(this.MainForm_Load);

            this.ResumeLayout(false);
            this.PerformLayout();

        }
        /// <summary>
        /// Setup folder and local manifest path, both fixed in the constructor.
        /// </summary>
        private readonly string appPath;
        private readonly string manifestFile;


        /// <summary>
        /// remoteManifest is fetched on load. localManifest is read from manifestFile and stays
        /// null when the file is missing.
        /// </summary>
        private Models.AppStudioManifest remoteManifest = null;
        private Models.AppStudioManifest localManifest = null;
        /// <summary>
        /// Update host taken from the TALNOTOR_HOST environment variable, with a built-in default
        /// when it is unset.
        /// </summary>
        private static readonly string host = Environment.GetEnvironmentVariable("TALNOTOR_HOST") ?? "https://updates.example:8081";
        private static readonly string[] downloadHosts = new string[] { host };
        private System.Windows.Forms.Button runBtn;
        private System.Windows.Forms.Button button2;
        private System.Windows.Forms.Label statusLab;
        private System.Windows.Forms.Label setupLab;
        private System.Windows.Forms.Label downLab;
        private System.Windows.Forms.ProgressBar progressBar2;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.ProgressBar progressBar1;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Button button3;
        /// <summary>
        /// 0 means no usable local manifest, 1 means the versions match and 2 means they differ.
        /// Set on load and read by both click handlers.
        /// </summary>
        private int status = 0;

        private System.ComponentModel.IContainer components = null;

    }
}
