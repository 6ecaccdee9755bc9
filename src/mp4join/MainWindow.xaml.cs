/*
 * Builds an ordered list of video clips, reads each clip's codec, size, frame rate, duration and
 * audio presence with ffprobe, and joins the clips into one file with ffmpeg. The grid is bound to
 * the shared videoFiles collection. Every add, remove or reorder calls UpdateUIState, which picks
 * stream-copy concat when all clips match and re-encoding when they do not. MergeVideos reads that
 * choice back from the mode label and runs RunFastMerge or RunEncodeMerge. Both build an argument
 * string for ExecuteFFmpeg, which sends ffmpeg's stderr to the log and the progress bar. isMerging
 * and currentProcess let one button both start and stop a run.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using System.Threading.Tasks;

namespace ClipWeaver
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The order of this collection is the join order, and the grid shows it directly, so Move
        /// and Remove change both the display and the merge sequence.
        /// </summary>
        private ObservableCollection<VideoItem> videoFiles = new ObservableCollection<VideoItem>();
        /// <summary>
        /// These bare command names stay in use until CheckFFmpegAvailable or the download sets
        /// full paths inside the app folder's ffmpeg subfolder.
        /// </summary>
        private string ffmpegPath = "ffmpeg";
        private string ffprobePath = "ffprobe";
        private string outputDir = "";
        /// <summary>
        /// ExecuteFFmpeg sets this for each run, so StopMerging can kill the process that is
        /// running.
        /// </summary>
        private Process? currentProcess = null;
        /// <summary>
        /// This is true from the start of MergeVideos until StopMerging runs, and BtnMerge_Click
        /// reads it to decide between starting and stopping.
        /// </summary>
        private bool isMerging = false;
        
        // 設定保存用
        private string appDir;
        /// <summary>
        /// This JSON file sits next to the executable; LoadSettings reads it and SaveSettings
        /// rewrites it with the keys output_dir and output_name.
        /// </summary>
        private string configFile;

        public MainWindow()
        {
            InitializeComponent();
            // アプリがビルドされた実行ファイルのディレクトリを使用
            appDir = System.IO.Path.GetDirectoryName(Environment.ProcessPath) 
                     ?? AppDomain.CurrentDomain.BaseDirectory;
            configFile = System.IO.Path.Combine(appDir, "config.json");
            
            // The grid is bound before LoadSettings and the tool check, so the list is live as
            // soon as the window is built.
            VideoDataGrid.ItemsSource = videoFiles;
            LoadSettings();
            // CheckFFmpegAvailable awaits nothing, so this call runs on without yielding, and the
            // missing-tool prompt can appear before the constructor returns.
            CheckFFmpegStatus();
        }

        // --- 設定管理 ---
        private void LoadSettings()
        {
            // Both defaults survive a missing file, missing keys, null values, or invalid JSON. In
            // each of those cases the empty catch leaves the current values. A non-string value
            // throws inside GetString, so values already read stay in place.
            outputDir = appDir;
            string outputName = "merged_video.mp4";
            if (File.Exists(configFile))
            {
                try {
                    var json = System.Text.Json.JsonSerializer.Deserialize<System.Text.Json.JsonElement>(File.ReadAllText(configFile));
                    if (json.TryGetProperty("output_dir", out var dirProp)) outputDir = dirProp.GetString() ?? appDir;
                    if (json.TryGetProperty("output_name", out var nameProp)) outputName = nameProp.GetString() ?? "merged_video.mp4";
                } catch { }
            }
            TxtOutputDir.Text = outputDir;
            TxtOutputName.Text = outputName;
        }

        private void SaveSettings()
        {
            try {
                // This saves the outputDir field, not the folder text box. A folder typed by hand
                // is saved only after MergeVideos copies the box into outputDir.
                var json = System.Text.Json.JsonSerializer.Serialize(new { output_dir = outputDir, output_name = TxtOutputName.Text });
                File.WriteAllText(configFile, json);
            } catch { }
        }

        /// <summary>
        /// Each change to the name box, even one keystroke, rewrites the config file.
        /// </summary>
        private void TxtOutputName_TextChanged(object sender, TextChangedEventArgs e)
        {
            SaveSettings();
        }

        // --- FFmpeg自動取得 ---
        private async void CheckFFmpegStatus()
        {
            if (await CheckFFmpegAvailable())
            {
                UpdateFFmpegStatusUI(true);
            }
            else
            {
                LblFFmpegStatus.Text = "ツール: 未検出";
                LblFFmpegStatus.Foreground = System.Windows.Media.Brushes.Red;
                // Only a Yes starts the download; No leaves the bare command names in place.
                if (System.Windows.MessageBox.Show(this, "FFmpeg/FFprobeが見つかりません。自動的にダウンロードしますか？", "ツールが見つかりません", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    await DownloadFFmpeg();
                }
            }
        }

        /// <summary>
        /// This checks only the ffmpeg folder under the app folder. Both executables must exist
        /// there before the path fields switch to them. Otherwise it returns false and leaves the
        /// fields unchanged.
        /// </summary>
        private async Task<bool> CheckFFmpegAvailable()
        {
            string localBinDir = System.IO.Path.Combine(appDir, "ffmpeg");
            string localFfmpeg = System.IO.Path.Combine(localBinDir, "ffmpeg.exe");
            string localFfprobe = System.IO.Path.Combine(localBinDir, "ffprobe.exe");

            if (File.Exists(localFfmpeg) && File.Exists(localFfprobe))
            {
                ffmpegPath = localFfmpeg;
                ffprobePath = localFfprobe;
                return true;
            }
            return false;
        }

        private async Task DownloadFFmpeg()
        {
            // モダンなLibraryを使わない完全自作ダウンロードロジック
            await DownloadFFmpegManual();
        }

        /// <summary>
        /// The archive is streamed to a zip in the app folder and extracted to a temporary folder.
        /// The two executables are found there and copied into the ffmpeg folder, then both
        /// temporary items are deleted. Any exception is logged, and the paths and status label
        /// keep their earlier values.
        /// </summary>
        private async Task DownloadFFmpegManual()
        {
            string ffmpegUrl = "https://github.com/GyanD/codexffmpeg/releases/download/8.0.1/ffmpeg-8.0.1-essentials_build.zip";
            string finalBinPath = System.IO.Path.Combine(appDir, "ffmpeg");
            string zipPath = System.IO.Path.Combine(appDir, "ffmpeg_installer.zip");
            string extractPath = System.IO.Path.Combine(appDir, "temp_extract");

            try
            {
                if (!Directory.Exists(finalBinPath)) Directory.CreateDirectory(finalBinPath);

                Log("FFmpegをダウンロード中...");
                // ResponseHeadersRead returns once the headers arrive, so the body streams in
                // chunks and Content-Length is known before the loop starts.
                using (var client = new System.Net.Http.HttpClient())
                using (var response = await client.GetAsync(ffmpegUrl, System.Net.Http.HttpCompletionOption.ResponseHeadersRead))
                {
                    var totalBytes = response.Content.Headers.ContentLength;
                    using (var stream = await response.Content.ReadAsStreamAsync())
                    using (var fs = new FileStream(zipPath, FileMode.Create))
                    {
                        // The 64 KiB buffer sets how often progress is recalculated.
                        byte[] buffer = new byte[8192 * 8];
                        long totalRead = 0;
                        int read;
                        int lastProgress = -1;

                        while ((read = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                        {
                            await fs.WriteAsync(buffer, 0, read);
                            totalRead += read;

                            // If the server sends no Content-Length, the file still downloads, but
                            // no percentage is shown.
                            if (totalBytes.HasValue)
                            {
                                // For example, 32,768,000 bytes read of 81,920,000 gives 0.4 × 100
                                // = 40.
                                int progress = (int)((double)totalRead / totalBytes.Value * 100);
                                // The UI is updated only when the whole percentage changes, which
                                // limits the UI calls to about 101.
                                if (progress != lastProgress)
                                {
                                    lastProgress = progress;
                                    Dispatcher.Invoke(() => {
                                        MergeProgressBar.Value = progress;
                                        LblProgress.Text = $"ダウンロード中: {progress}%";
                                    });
                                }
                            }
                        }
                    }
                }

                Log("解凍して配置中...");
                // A leftover folder from an earlier run is removed first, because
                // ExtractToDirectory without overwrite throws when a target file already exists.
                if (Directory.Exists(extractPath)) Directory.Delete(extractPath, true);
                System.IO.Compression.ZipFile.ExtractToDirectory(zipPath, extractPath);

                var files = new[] { "ffmpeg.exe", "ffprobe.exe" };
                foreach (var f in files)
                {
                    // A recursive search finds each executable at any depth in the archive. The
                    // first match wins, and a name that is not found is skipped without error.
                    var foundFile = Directory.GetFiles(extractPath, f, SearchOption.AllDirectories).FirstOrDefault();
                    if (foundFile != null)
                    {
                        // Overwrite is on, so a repeated download replaces older binaries.
                        File.Copy(foundFile, System.IO.Path.Combine(finalBinPath, f), true);
                    }
                }

                // 後片付け
                if (Directory.Exists(extractPath)) Directory.Delete(extractPath, true);
                if (System.IO.File.Exists(zipPath)) File.Delete(zipPath);

                ffmpegPath = System.IO.Path.Combine(finalBinPath, "ffmpeg.exe");
                ffprobePath = System.IO.Path.Combine(finalBinPath, "ffprobe.exe");
                
                UpdateFFmpegStatusUI(true);
                Log("FFmpeg/FFprobeのセットアップが完了しました！");
            }
            catch (Exception ex)
            {
                Log("エラー: " + ex.Message);
            }
        }

        /// <summary>
        /// The found case and the download-finished case both use this. It also resets the progress
        /// bar and label that the download had been updating.
        /// </summary>
        private void UpdateFFmpegStatusUI(bool available)
        {
            Dispatcher.Invoke(() => {
                if (available) {
                    LblFFmpegStatus.Text = "ツール: 準備完了";
                    LblFFmpegStatus.Foreground = System.Windows.Media.Brushes.Green;
                } else {
                    LblFFmpegStatus.Text = "ツール: 未検出";
                    LblFFmpegStatus.Foreground = System.Windows.Media.Brushes.Red;
                }
                MergeProgressBar.Value = 0;
                LblProgress.Text = "待機中...";
            });
        }

        // --- イベントハンドラ ---
        private async void VideoDataGrid_Drop(object sender, System.Windows.DragEventArgs e)
        {
            if (e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop))
            {
                // FileDrop data is an array of full paths, so several files dropped at once go
                // through one call.
                string[] droppedFiles = (string[])e.Data.GetData(System.Windows.DataFormats.FileDrop);
                await ProcessAddedFiles(droppedFiles);
            }
        }

        private async void AddFiles_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog
            {
                Multiselect = true,
                Filter = "動画ファイル|*.mp4;*.mkv;*.avi;*.mov;*.flv;*.wmv;*.webm;*.m4v|すべてのファイル|*.*"
            };

            if (openFileDialog.ShowDialog() == true)
            {
                await ProcessAddedFiles(openFileDialog.FileNames);
            }
        }

        /// <summary>
        /// Paths already in the list are skipped by exact string comparison. Each new file is
        /// probed in turn before the next one starts, and the mode and totals are recalculated once
        /// at the end.
        /// </summary>
        private async Task ProcessAddedFiles(string[] files)
        {
            if (string.IsNullOrEmpty(ffprobePath))
            {
                System.Windows.MessageBox.Show(this, "動画情報を取得するためのツールが見つかりません。", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            foreach (string file in files)
            {
                if (!videoFiles.Any(v => v.Path == file))
                {
                    // A file ffprobe cannot read is still added, with "unknown" text and zero
                    // sizes and duration.
                    var info = await GetVideoInfo(file);
                    var item = new VideoItem
                    {
                        Path = file,
                        Name = System.IO.Path.GetFileName(file),
                        Codec = info.Codec,
                        Resolution = info.Resolution,
                        FPS = info.FPS,
                        DurationStr = FormatDuration(info.DurationSec),
                        DurationSec = info.DurationSec,
                        HasAudio = info.HasAudio,
                        Width = info.W,
                        Height = info.H
                    };
                    videoFiles.Add(item);
                    Log($"追加: {item.Name} ({item.Resolution}, {item.FPS})");
                }
            }
            UpdateUIState();
        }

        /// <summary>
        /// This runs ffprobe twice. The first run reads the first video stream's fields and the
        /// container duration, and the second checks whether a first audio stream exists.
        /// </summary>
        private async Task<(string Codec, string Resolution, string FPS, double DurationSec, int W, int H, bool HasAudio)> GetVideoInfo(string path)
        {
            (string Codec, string Resolution, string FPS, double DurationSec, int W, int H, bool HasAudio) result = ("unknown", "unknown", "unknown", 0.0, 0, 0, false);
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo
                {
                    FileName = ffprobePath,
                    Arguments = $"-v error -select_streams v:0 -show_entries format=duration:stream=codec_name,width,height,r_frame_rate -of csv=p=0 \"{path}\"",
                    RedirectStandardOutput = true,
                    CreateNoWindow = true,
                    UseShellExecute = false
                };

                using (Process? p = Process.Start(psi))
                {
                    string output = await (p?.StandardOutput.ReadToEndAsync() ?? Task.FromResult(""));
                    string[] lines = output.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries);
                    
                    if (lines.Length >= 1)
                    {
                        // Fields are trimmed, and a line with fewer than four fields leaves every
                        // default in place.
                        var parts = lines[0].Split(',').Select(s => s.Trim()).ToArray();
                        if (parts.Length >= 4)
                        {
                            result.Codec = parts[0];
                            // A width or height that will not parse becomes 0, which makes
                            // Resolution "0x0".
                            result.W = int.TryParse(parts[1], out int w) ? w : 0;
                            result.H = int.TryParse(parts[2], out int h) ? h : 0;
                            result.Resolution = $"{result.W}x{result.H}";
                            // The frame rate stays a raw rational string such as "30000/1001", and
                            // UpdateUIState compares it as text.
                            result.FPS = parts[3];
                        }
                    }
                    if (lines.Length >= 2)
                    {
                        // A missing or unparseable duration leaves 0, which adds nothing to the
                        // totals and the progress denominator.
                        double.TryParse(lines[1].Trim(), out double d);
                        result.DurationSec = d;
                    }
                }

                // The same start info is reused, and only the arguments change.
                psi.Arguments = $"-v error -select_streams a:0 -show_entries stream=codec_type -of csv=p=0 \"{path}\"";
                using (Process? p = Process.Start(psi))
                {
                    // Any non-blank output, such as "audio", counts as having an audio track.
                    result.HasAudio = (await (p?.StandardOutput.ReadToEndAsync() ?? Task.FromResult(""))).Trim().Length > 0;
                }
            }
            catch { }
            // If a step throws, for example because ffprobe cannot be started, the result keeps
            // whatever was filled in before the throw.
            return result;
        }

        /// <summary>
        /// This runs after every list change. It sets the placeholder, the merge button, the total
        /// time and the merge mode that MergeVideos later reads from LblMode.
        /// </summary>
        private void UpdateUIState()
        {
            PlaceholderText.Visibility = videoFiles.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            BtnMerge.IsEnabled = videoFiles.Count >= 2;

            // The total is the sum of each clip's probed duration; ParseProgress computes the same
            // sum as its denominator.
            double totalSec = videoFiles.Sum(v => v.DurationSec);
            LblTotalTime.Text = FormatDuration(totalSec);

            if (videoFiles.Count >= 2)
            {
                // For example, two h264 clips at "1920x1080" and "30/1" still take re-encoding
                // when only the second has audio, because audioKept is false.
                bool sameCodec = videoFiles.Select(v => v.Codec).Distinct().Count() == 1;
                bool sameRes = videoFiles.Select(v => v.Resolution).Distinct().Count() == 1;
                bool sameFps = videoFiles.Select(v => v.FPS).Distinct().Count() == 1;
                // 高速結合は先頭の動画のストリーム構成に従うため、先頭に音声がないと後続の音声が失われる
                bool audioKept = videoFiles[0].HasAudio || !videoFiles.Any(v => v.HasAudio);

                // An "unknown" codec means probing failed, so matching unknowns never select
                // stream copy.
                if (sameCodec && sameRes && sameFps && audioKept && videoFiles[0].Codec != "unknown")
                {
                    LblMode.Text = "モード: 高速結合 (無劣化)";
                    LblMode.Foreground = System.Windows.Media.Brushes.Black;
                    // The size choice applies only to re-encoding, so the radio buttons are
                    // disabled in fast mode.
                    RbMax.IsEnabled = RbMin.IsEnabled = false;
                }
                else
                {
                    LblMode.Text = "モード: 再エンコード (不一致あり)";
                    LblMode.Foreground = System.Windows.Media.Brushes.Black;
                    RbMax.IsEnabled = RbMin.IsEnabled = true;
                }
            }
            else
            {
                // The radio buttons keep whatever state the last two-or-more check left them in.
                LblMode.Text = "モード: ファイル不足";
                LblMode.Foreground = System.Windows.Media.Brushes.Gray;
            }
        }

        private void DeleteSelected_Click(object sender, RoutedEventArgs e)
        {
            // The selection is copied to a list first, because each Remove changes SelectedItems
            // during the loop.
            var selected = VideoDataGrid.SelectedItems.Cast<VideoItem>().ToList();
            foreach (var s in selected) videoFiles.Remove(s);
            UpdateUIState();
        }

        private void ClearList_Click(object sender, RoutedEventArgs e)
        {
            videoFiles.Clear();
            UpdateUIState();
            Log("リストをクリアしました。");
        }

        private void MoveUp_Click(object sender, RoutedEventArgs e)
        {
            int idx = VideoDataGrid.SelectedIndex;
            // SelectedIndex is -1 when nothing is selected, and this check also stops the first
            // row from moving up.
            if (idx > 0) videoFiles.Move(idx, idx - 1);
            UpdateUIState();
        }

        private void MoveDown_Click(object sender, RoutedEventArgs e)
        {
            int idx = VideoDataGrid.SelectedIndex;
            // Moves only the single row at SelectedIndex, and only when it is not already the last
            // row.
            if (idx >= 0 && idx < videoFiles.Count - 1) videoFiles.Move(idx, idx + 1);
            UpdateUIState();
        }

        private void BrowseDir_Click(object sender, RoutedEventArgs e)
        {
            // The save dialog serves as a folder picker: the typed file name is thrown away and
            // only its directory is kept.
            var dialog = new SaveFileDialog 
            { 
                InitialDirectory = outputDir,
                FileName = "選択してください", 
                Title = "保存先フォルダを選択" 
            };
            if (dialog.ShowDialog() == true)
            {
                outputDir = System.IO.Path.GetDirectoryName(dialog.FileName)!;
                TxtOutputDir.Text = outputDir;
                SaveSettings();
            }
        }

        private async void BtnMerge_Click(object sender, RoutedEventArgs e)
        {
            // The same button starts a merge, or kills the running one when isMerging is set.
            if (isMerging) StopMerging(); else await MergeVideos();
        }

        /// <summary>
        /// Kill(true) ends the whole process tree. The InvalidOperationException catch covers a
        /// process that can no longer be queried or killed. The flag and button are reset on both
        /// the stop path and the finally block in ExecuteFFmpeg.
        /// </summary>
        private void StopMerging()
        {
            try
            {
                if (currentProcess != null && !currentProcess.HasExited)
                {
                    currentProcess.Kill(true);
                    Log("中断されました。");
                }
            }
            catch (InvalidOperationException) { }
            isMerging = false;
            Dispatcher.Invoke(() => {
                BtnMerge.Content = "動画を結合する";
                BtnMerge.ClearValue(System.Windows.Controls.Control.BackgroundProperty);
            });
        }
        private async Task MergeVideos()
        {
            if (string.IsNullOrEmpty(ffmpegPath))
            {
                System.Windows.MessageBox.Show(this, "動画を結合するためのツールが見つかりません。", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // The text box value replaces the field here, but it is not saved to the config file.
            outputDir = TxtOutputDir.Text;
            if (!Directory.Exists(outputDir))
            {
                System.Windows.MessageBox.Show(this, "保存先が見つかりません。");
                return;
            }

            // Only the name is checked for invalid characters; no extension is added or required.
            if (TxtOutputName.Text.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) >= 0)
            {
                System.Windows.MessageBox.Show(this, "ファイル名に使用できない文字が含まれています。");
                return;
            }

            isMerging = true;
            BtnMerge.Content = "結合を停止する";
            string outputPath = System.IO.Path.Combine(outputDir, TxtOutputName.Text);

            // The mode comes from the label text that UpdateUIState wrote, so the fast branch runs
            // only when that text holds the fast-mode wording.
            if (LblMode.Text.Contains("高速"))
            {
                await RunFastMerge(outputPath);
            }
            else
            {
                await RunEncodeMerge(outputPath);
            }
        }
        private async Task RunFastMerge(string outputPath)
        {
            // The concat list goes in the output folder, and the finally block in ExecuteFFmpeg
            // deletes it.
            string tempList = System.IO.Path.Combine(outputDir, "temp_merger_list.txt");
            try
            {
                StringBuilder sb = new StringBuilder();
                // Backslashes become slashes, and each single quote is written as '\'' (close,
                // escaped quote, reopen). For example, C:\v\it's.mp4 becomes file
                // 'C:/v/it'\''s.mp4'.
                foreach (var v in videoFiles) sb.AppendLine($"file '{v.Path.Replace("\\", "/").Replace("'", "'\\''")}'");
                // UTF-8 without a byte-order mark keeps extra bytes from coming before the first
                // file line.
                File.WriteAllText(tempList, sb.ToString(), new System.Text.UTF8Encoding(false));
                
                // -safe 0 allows absolute paths in the list, and -c copy copies streams without
                // re-encoding. genpts and make_zero regenerate the timestamps so they start at
                // zero.
                string args = $"-f concat -safe 0 -fflags +genpts -i \"{tempList}\" -c copy -avoid_negative_ts make_zero -y \"{outputPath}\"";
                await ExecuteFFmpeg(ffmpegPath, args, tempList);
            }
            catch (Exception ex) { Log("エラー: " + ex.Message); StopMerging(); }
        }

        private async Task RunEncodeMerge(string outputPath)
        {
            try
            {
                // The target size is the largest or smallest width and height across all clips,
                // rounded down to even numbers, as yuv420p needs. For example, a minimum of
                // 1279x719 becomes 1278x718.
                int targetW = RbMax.IsChecked == true ? videoFiles.Max(v => v.Width) : videoFiles.Min(v => v.Width);
                int targetH = RbMax.IsChecked == true ? videoFiles.Max(v => v.Height) : videoFiles.Min(v => v.Height);
                
                // 偶数解像度への修正
                targetW = targetW % 2 == 0 ? targetW : targetW - 1;
                targetH = targetH % 2 == 0 ? targetH : targetH - 1;

                StringBuilder inputs = new StringBuilder("-fflags +genpts ");
                foreach (var v in videoFiles) inputs.Append($"-i \"{v.Path}\" ");
                
                StringBuilder filter = new StringBuilder("-filter_complex \"");
                // Each clip is scaled down to fit inside the target without distortion, then
                // centred with black padding. For example, a 1440x1080 clip in a 1920x1080 target
                // keeps its size and gets 240 px of padding on each side.
                for (int i = 0; i < videoFiles.Count; i++)
                {
                    // 縦横の歪み補正と黒帯(pad)の追加
                    filter.Append($"[{i}:v]scale={targetW}:{targetH}:force_original_aspect_ratio=decrease,pad={targetW}:{targetH}:(ow-iw)/2:(oh-ih)/2,setsar=1[v{i}];");
                    // 音声のない動画には無音を補う
                    if (!videoFiles[i].HasAudio) filter.Append($"anullsrc=d={videoFiles[i].DurationSec.ToString(System.Globalization.CultureInfo.InvariantCulture)}[a{i}];");
                }
                
                // concat needs one video and one audio label per segment, in list order. [i:a] is
                // input i's audio, and [ai] is the silent source sized to that clip's duration,
                // written with invariant culture so the decimal point is a dot.
                for (int i = 0; i < videoFiles.Count; i++) filter.Append(videoFiles[i].HasAudio ? $"[v{i}][{i}:a]" : $"[v{i}][a{i}]");
                // n equals the clip count, and the filter outputs one video stream and one audio
                // stream.
                filter.Append($"concat=n={videoFiles.Count}:v=1:a=1[v][a]\" ");
                
                inputs.Append(filter);
                // Only the filtered [v] and [a] outputs are mapped, then encoded as H.264 at CRF
                // 23 and AAC at 128k.
                inputs.Append($"-map \"[v]\" -map \"[a]\" -c:v libx264 -pix_fmt yuv420p -preset medium -crf 23 -c:a aac -b:a 128k -avoid_negative_ts make_zero -y \"{outputPath}\"");

                await ExecuteFFmpeg(ffmpegPath, inputs.ToString());
            }
            catch (Exception ex) { Log("エラー: " + ex.Message); StopMerging(); }
        }

        /// <summary>
        /// Starts the process, reads stderr line by line, waits for exit and reports the exit code.
        /// The finally block deletes the optional temp file and resets the merge state on every
        /// path, including a stop and a start failure.
        /// </summary>
        private async Task ExecuteFFmpeg(string path, string args, string? tempFile = null)
        {
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo
                {
                    FileName = path,
                    Arguments = args,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    StandardErrorEncoding = System.Text.Encoding.UTF8
                };

                currentProcess = new Process { StartInfo = psi };
                // ffmpeg writes its progress lines to stderr, so this handler receives them line
                // by line.
                currentProcess.ErrorDataReceived += (s, e) => { if (e.Data != null) ParseProgress(e.Data); };
                currentProcess.Start();
                currentProcess.BeginErrorReadLine();
                await currentProcess.WaitForExitAsync();

                // A killed run ends with a non-zero code and reaches the error log line, not the
                // success message.
                if (currentProcess.ExitCode == 0)
                {
                    System.Windows.MessageBox.Show(this, "成功しました！");
                }
                else Log("FFmpegがエラーで終了しました。");
            }
            catch (Exception ex) { Log("エラー: " + ex.Message); }
            finally 
            { 
                if (tempFile != null && File.Exists(tempFile)) File.Delete(tempFile);
                StopMerging();
            }
        }

        /// <summary>
        /// Every stderr line is logged. A line with time=HH:MM:SS.cc moves the bar relative to the
        /// summed durations. For example, time=00:01:30.00 against 300 s gives 30, capped at 100.
        /// </summary>
        private void ParseProgress(string data)
        {
            Dispatcher.Invoke(() => {
                Log(data);
                var m = Regex.Match(data, @"time=(\d{2}:\d{2}:\d{2}.\d{2})");
                if (m.Success)
                {
                    double cur = ParseTimeToSec(m.Groups[1].Value);
                    double total = videoFiles.Sum(v => v.DurationSec);
                    if (total > 0)
                    {
                        int p = (int)Math.Min(100, (cur / total) * 100);
                        MergeProgressBar.Value = p;
                        LblProgress.Text = $"{p}% 完了";
                    }
                }
            });
        }

        /// <summary>
        /// Returns 0 when the text cannot be parsed, which leaves the bar at 0 for that line.
        /// </summary>
        private double ParseTimeToSec(string time)
        {
            try { return TimeSpan.Parse(time).TotalSeconds; } catch { return 0; }
        }

        /// <summary>
        /// For example, 3725 s formats as "1:02:05" and 125 s as "02:05".
        /// </summary>
        private string FormatDuration(double sec)
        {
            var ts = TimeSpan.FromSeconds(sec);
            return ts.TotalHours >= 1 ? ts.ToString(@"h\:mm\:ss") : ts.ToString(@"mm\:ss");
        }

        /// <summary>
        /// Dispatcher.Invoke lets download, probe and ffmpeg callbacks log from any thread.
        /// </summary>
        private void Log(string msg)
        {
            Dispatcher.Invoke(() => {
                TxtLog.AppendText(msg + "\n");
                TxtLog.ScrollToEnd();
            });
        }
    }

    /// <summary>
    /// Each item is one clip row. DurationStr is for display, and DurationSec feeds the totals,
    /// progress and silent-audio lengths. The text fields Codec, Resolution and FPS are what the
    /// fast-mode check compares.
    /// </summary>
    public class VideoItem
    {
        public string Path { get; set; } = "";
        public string Name { get; set; } = "";
        public string Codec { get; set; } = "";
        public string Resolution { get; set; } = "";
        public string FPS { get; set; } = "";
        public string DurationStr { get; set; } = "";
        public double DurationSec { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public bool HasAudio { get; set; }
    }
}
