/*
 * Installs or updates a client build by downloading a JSON manifest, fetching each listed part,
 * checking it against its SHA-256, and appending it to one zip in a temporary folder. The zip is
 * extracted into the target folder, and runtime\veil.jar is checked against the manifest's
 * buildHash. Main parses the flags, picks the folder and runs RunInstall either on the console or
 * on a worker thread behind a small WPF window. Both paths share one progress callback of status
 * text and percent. HashFile serves both hash checks, and CreateDesktopShortcut runs only after
 * the jar check passes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

/// <summary>
/// Загрузчик-установщик Veil Client.
///
/// Получает с сервера manifest.json и скачивает части сборки клиента, проверяя SHA-256 каждой.
/// Распаковывает архив в выбранную папку (по умолчанию C:\Veil Client) и сверяет хэш veil.jar
/// с buildHash. Затем создаёт ярлык на рабочем столе и запускает veil.exe.
/// </summary>
public sealed class VeilSetup
{
    // VEIL_BASE_URL, when set, points the installer at another download server.
    private static readonly string BaseUrl = Environment.GetEnvironmentVariable("VEIL_BASE_URL") ?? "https://files.example/downloads/";

    [STAThread]
    public static int Main(string[] args)
    {
        // This is set before any request, so every later WebClient call in the process uses TLS
        // 1.2 only.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

        string targetDir = null;
        bool noLaunch = false;
        bool headless = false;
        foreach (string a in args)
        {
            // "--dir=" is six characters, so Substring(6) keeps the rest: --dir="D:\Games\Veil"
            // gives D:\Games\Veil. Unknown arguments are ignored, and a later --dir wins.
            if (a.StartsWith("--dir=", StringComparison.OrdinalIgnoreCase))
                targetDir = a.Substring(6).Trim('"');
            else if (String.Equals(a, "--no-launch", StringComparison.OrdinalIgnoreCase))
                noLaunch = true;
            else if (String.Equals(a, "--headless", StringComparison.OrdinalIgnoreCase))
                headless = true;
        }

        if (String.IsNullOrWhiteSpace(targetDir))
        {
            // BaseDirectory ends with a backslash, which is why it is trimmed below, e.g.
            // "E:\Veil\" becomes "E:\Veil".
            string here = AppDomain.CurrentDomain.BaseDirectory;
            // Если рядом с exe уже лежит runtime — ставим сюда, иначе в папку по умолчанию.
            if (File.Exists(Path.Combine(here, "runtime", "runtime.json")))
                targetDir = here.TrimEnd('\\');
            else
                targetDir = @"C:\Veil Client";
        }

        // Console mode never creates WPF objects and turns the outcome into the exit code: 0 on
        // success, 1 with the full exception on stderr.
        if (headless)
        {
            try
            {
                RunInstall(targetDir, noLaunch, delegate(string status, int pct) { Console.WriteLine(pct + "% " + status); });
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.ToString());
                return 1;
            }
        }

        RunWindow(targetDir, noLaunch);
        return 0;
    }

    private static void RunWindow(string targetDir, bool noLaunch)
    {
        // In window mode Main returns 0 even when the install fails; the error is only shown in a
        // message box.
        Application app = new Application();
        Window win = new Window
        {
            Title = "Veil Installer",
            Width = 440,
            Height = 190,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            ResizeMode = ResizeMode.NoResize,
            Background = new SolidColorBrush(Color.FromRgb(0x12, 0x14, 0x18)),
            Foreground = Brushes.White
        };

        StackPanel panel = new StackPanel { Margin = new Thickness(24) };
        TextBlock title = new TextBlock
        {
            Text = "Установка / обновление Veil Client",
            FontSize = 16,
            FontWeight = FontWeights.SemiBold,
            Foreground = Brushes.White,
            Margin = new Thickness(0, 0, 0, 12)
        };
        TextBlock statusText = new TextBlock
        {
            Text = "Подключение к серверу...",
            FontSize = 13,
            Foreground = new SolidColorBrush(Color.FromRgb(0xBE, 0xC8, 0xD2)),
            Margin = new Thickness(0, 0, 0, 12),
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        ProgressBar bar = new ProgressBar
        {
            Height = 12,
            Minimum = 0,
            Maximum = 100,
            Value = 0,
            Foreground = new SolidColorBrush(Color.FromRgb(0x4C, 0xC2, 0x72)),
            Background = new SolidColorBrush(Color.FromRgb(0x26, 0x2A, 0x30)),
            BorderThickness = new Thickness(0)
        };
        panel.Children.Add(title);
        panel.Children.Add(statusText);
        panel.Children.Add(bar);
        win.Content = panel;

        // The install starts only after the window is shown. It runs on a pool thread so the UI
        // thread stays free to repaint.
        win.Loaded += delegate
        {
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    RunInstall(targetDir, noLaunch, delegate(string msg, int pct)
                    {
                        // WPF controls may only be touched on their dispatcher thread, so each
                        // progress update is queued there rather than set from the worker.
                        win.Dispatcher.BeginInvoke((Action)delegate
                        {
                            statusText.Text = msg;
                            bar.Value = pct;
                        });
                    });
                    // With the default shutdown mode, closing the only window ends app.Run, and
                    // Main then returns.
                    win.Dispatcher.BeginInvoke((Action)delegate { win.Close(); });
                }
                catch (Exception ex)
                {
                    win.Dispatcher.BeginInvoke((Action)delegate
                    {
                        MessageBox.Show(win, "Ошибка установки: " + ex.Message, "Veil Installer",
                            MessageBoxButton.OK, MessageBoxImage.Error);
                        win.Close();
                    });
                }
            });
        };

        app.Run(win);
    }

    /// <summary>
    /// Reports progress at 2, between 5 and 80 during downloads, then 85, 95 and 100. Any failure
    /// is thrown to the caller, and the temporary folder is removed in every case.
    /// </summary>
    private static void RunInstall(string targetDir, bool noLaunch, Action<string, int> progress)
    {
        JavaScriptSerializer ser = new JavaScriptSerializer();

        progress("Получение информации о версии...", 2);
        string manifestJson;
        using (WebClient wc = new WebClient { Encoding = System.Text.Encoding.UTF8 })
        {
            // The changing Unix-seconds query makes each request URL unique, so a cache cannot
            // return an older manifest.
            manifestJson = wc.DownloadString(BaseUrl + "manifest.json?t=" + DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        }

        // Untyped deserialization yields nested dictionaries for JSON objects and ArrayList for
        // arrays, which the casts below rely on. A missing key throws KeyNotFoundException.
        Dictionary<string, object> manifest = ser.Deserialize<Dictionary<string, object>>(manifestJson);
        string buildHash = Convert.ToString(manifest["buildHash"]);
        ArrayList parts = (ArrayList)manifest["parts"];

        // buildHash must have at least 12 characters, or Substring throws before anything is
        // downloaded.
        string tempRoot = Path.Combine(Path.GetTempPath(), "VeilSetup_" + buildHash.Substring(0, 12));
        Directory.CreateDirectory(tempRoot);
        try
        {
            string zipPath = Path.Combine(tempRoot, "veil-client.zip");
            // Parts are appended in manifest order, so the zip is valid only if the manifest lists
            // them in sequence. With zero parts the zip stays empty, and opening it later throws.
            using (FileStream final = File.Create(zipPath))
            {
                int count = parts.Count;
                for (int i = 0; i < count; i++)
                {
                    Dictionary<string, object> part = (Dictionary<string, object>)parts[i];
                    string name = Convert.ToString(part["name"]);
                    string sha = Convert.ToString(part["sha256"]);
                    // For 4 parts, i=1 gives 5 + (int)18.75 = 23 and i=3 gives 61. The value is
                    // reported before each download, so it never reaches 80.
                    int overall = 5 + (int)(75.0 * i / Math.Max(1, count));
                    progress("качаю клиент (" + overall + "%)", overall);
                    string partPath = Path.Combine(tempRoot, name);
                    using (WebClient wc = new WebClient())
                    {
                        wc.DownloadFile(BaseUrl + name, partPath);
                    }
                    string realHash = HashFile(partPath);
                    // HashFile returns lowercase hex, so the manifest value may use either case.
                    if (!String.Equals(realHash, sha, StringComparison.OrdinalIgnoreCase))
                        throw new Exception("Повреждён файл " + name + " (ошибка контрольной суммы).");

                    // A part is copied into the zip only after its hash matches, so a corrupt part
                    // never reaches it.
                    using (FileStream src = File.OpenRead(partPath))
                        src.CopyTo(final);
                }
            }

            progress("Распаковка файлов...", 85);
            Directory.CreateDirectory(targetDir);

            // Перед распаковкой удаляем прежние runtime\lib и runtime\jre.
            string libDir = Path.Combine(targetDir, "runtime", "lib");
            // The old folders are removed before extraction begins, so a failure during extraction
            // leaves the install without lib and jre.
            if (Directory.Exists(libDir)) Directory.Delete(libDir, true);
            string jreDir = Path.Combine(targetDir, "runtime", "jre");
            if (Directory.Exists(jreDir)) Directory.Delete(jreDir, true);

            using (ZipArchive archive = ZipFile.OpenRead(zipPath))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    if (String.IsNullOrEmpty(entry.Name)) continue; // папка
                    // The full path is resolved first, so an entry like "..\x" that points outside
                    // the target folder throws instead of being written.
                    string dest = Path.GetFullPath(Path.Combine(targetDir, entry.FullName));
                    if (!dest.StartsWith(Path.GetFullPath(targetDir), StringComparison.OrdinalIgnoreCase))
                        throw new Exception("Некорректный путь в архиве: " + entry.FullName);
                    Directory.CreateDirectory(Path.GetDirectoryName(dest));
                    // Existing files are overwritten.
                    entry.ExtractToFile(dest, true);
                }
            }

            progress("Проверка целостности...", 95);
            string jarPath = Path.Combine(targetDir, "runtime", "veil.jar");
            // buildHash serves as the expected SHA-256 of the extracted jar as well as the temp
            // folder suffix.
            if (!File.Exists(jarPath) || !String.Equals(HashFile(jarPath), buildHash, StringComparison.OrdinalIgnoreCase))
                throw new Exception("Контрольная сумма veil.jar не совпадает после распаковки.");

            CreateDesktopShortcut(targetDir);
            progress("Готово!", 100);

            if (!noLaunch)
            {
                string exe = Path.Combine(targetDir, "veil.exe");
                // A missing veil.exe is skipped silently rather than treated as an error.
                if (File.Exists(exe))
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe)
                    {
                        WorkingDirectory = targetDir,
                        UseShellExecute = true
                    });
                }
            }
        }
        finally
        {
            // Cleanup errors are swallowed so they cannot hide the install result, but the temp
            // folder may then remain.
            try { if (Directory.Exists(tempRoot)) Directory.Delete(tempRoot, true); } catch { }
        }
    }

    /// <summary>
    /// Uses the WScript.Shell COM object through late binding. It returns quietly if there is no
    /// desktop path or the ProgID is missing, and swallows any error, so a failed shortcut never
    /// fails the install.
    /// </summary>
    private static void CreateDesktopShortcut(string targetDir)
    {
        try
        {
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            if (String.IsNullOrWhiteSpace(desktop)) return;
            string shortcutPath = Path.Combine(desktop, "Veil Loader.lnk");
            string exePath = Path.Combine(targetDir, "veil.exe");
            string iconPath = Path.Combine(targetDir, "assets", "veil-desktop.ico");
            Type shellType = Type.GetTypeFromProgID("WScript.Shell");
            if (shellType == null) return;
            dynamic shell = Activator.CreateInstance(shellType);
            dynamic shortcut = shell.CreateShortcut(shortcutPath);
            shortcut.TargetPath = exePath;
            shortcut.WorkingDirectory = targetDir;
            shortcut.Description = "Veil Minecraft launcher";
            // The icon is set only when the file exists; otherwise Windows picks the icon from the
            // target.
            if (File.Exists(iconPath)) shortcut.IconLocation = iconPath;
            shortcut.Save();
        }
        catch { }
    }

    /// <summary>
    /// Reads the file as a stream and returns 64 lowercase hex characters with the dashes from
    /// BitConverter removed.
    /// </summary>
    private static string HashFile(string path)
    {
        using (SHA256 sha = SHA256.Create())
        using (FileStream fs = File.OpenRead(path))
        {
            byte[] hash = sha.ComputeHash(fs);
            return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
        }
    }
}
