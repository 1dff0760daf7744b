using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Threading;
using System.Xml;
using Microsoft.Win32;

class DesktopMiner
{
    const string MainnetHash = "0x678107bc4d21a4e7f9b12ee817af0c93f074cf04fbd7ee716976af42ca92f4c8";
    const string WalletUrl = "https://wallet.coin.example/app";
    static readonly string[] LanguageCodes = { "en", "zh", "ja", "ko", "vi" };
    static readonly string[] LanguageNames = { "English", "简体中文", "日本語", "한국어", "Tiếng Việt" };
    readonly Window win;
    readonly string root = AppDomain.CurrentDomain.BaseDirectory;
    readonly string settings = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zalvitia", "amd-settings.txt");
    readonly Dictionary<string, string> translations = new Dictionary<string, string>(StringComparer.Ordinal);
    static readonly System.Net.Http.HttpClient publicApi = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(9) };
    readonly DispatcherTimer metricsTimer = new DispatcherTimer();
    Process miner;
    Mutex gpuLock;
    int metricsVersion;
    DesktopMiner()
    {
        win = LoadWindow(); SetupLanguage();
        View<TextBox>("WalletLink").Text = WalletUrl;
        View<Button>("CreateWallet").Click += delegate { OpenWallet(); };
        View<TextBox>("Worker").Text = Regex.Replace(Environment.MachineName, "[^A-Za-z0-9_-]", "-");
        if (File.Exists(settings)) try { string[] s = File.ReadAllLines(settings); if (s.Length == 3) { View<TextBox>("Wallet").Text = s[0]; View<TextBox>("Worker").Text = s[1]; View<TextBox>("Duty").Text = s[2]; } } catch (IOException) { }
        SetupWalletMetrics();
        View<Button>("Action").IsEnabled = false;
        View<Button>("Action").Click += delegate { if (miner == null) Start(); else Stop(); };
        win.Loaded += delegate { Detect(); };
        win.Closing += delegate { Stop(); };
    }

    [STAThread]
    static void Main() { new Application().Run(new DesktopMiner().win); }

    string LanguageFile { get { return Path.Combine(Path.GetDirectoryName(settings), "amd-language.txt"); } }
    string Translate(string value)
    {
        string target;
        if (translations.TryGetValue(value, out target)) return target;
        // Dynamic messages are built from a fixed Chinese prefix plus a value, so they miss the
        // exact lookup. Only the prefix is translated and the tail is kept. If the translated
        // prefix ends in ":", a space is added, e.g. "GPUs found:" + "2" becomes "GPUs found: 2".
        foreach (string prefix in new[] { "当前区块 #", "结算至 #", "最近一笔已到账 ", "检测到 AMD 显卡：" })
            if (value.StartsWith(prefix, StringComparison.Ordinal) && translations.TryGetValue(prefix, out target))
                return target + (target.EndsWith(":") ? " " : "") + value.Substring(prefix.Length);
        return value;
    }
    Window LoadWindow()
    {
        int language = 0;
        try { if (File.Exists(LanguageFile)) language = Math.Max(0, Array.IndexOf(LanguageCodes, File.ReadAllText(LanguageFile).Trim())); } catch (IOException) { }
        // The Chinese text is the lookup key in column 0, so Chinese (index 1) loads no table and
        // Translate returns each string unchanged. English (index 0) uses column 1, and every
        // other language uses the column of its own index.
        if (language != 1)
            foreach (string row in File.ReadLines(Path.Combine(root, "AMD-language.tsv")))
            {
                string[] c = row.Split('\t');
                // A malformed row stops start-up instead of leaving some text silently
                // untranslated. A duplicate key also throws, from Dictionary.Add.
                if (c.Length != 5) throw new InvalidDataException("Invalid AMD translation row");
                translations.Add(c[0], c[language == 0 ? 1 : language]);
            }
        XmlDocument document = new XmlDocument();
        document.Load(Path.Combine(root, "AMDWindow.xaml"));
        // Translation runs on the raw XAML attributes before parsing, so every static label is
        // already localized when the window is built.
        foreach (XmlAttribute attribute in document.SelectNodes("//@Text | //@Content | //@ToolTip | //@AutomationProperties.Name"))
            attribute.Value = Translate(attribute.Value);
        using (XmlNodeReader reader = new XmlNodeReader(document))
        {
            Window loaded = (Window)XamlReader.Load(reader);
            ComboBox selector = (ComboBox)loaded.FindName("Language");
            selector.ItemsSource = LanguageNames;
            selector.SelectedIndex = language;
            return loaded;
        }
    }
    void SetupLanguage()
    {
        ComboBox selector = View<ComboBox>("Language");
        int initial = selector.SelectedIndex;
        bool changing = false;
        selector.SelectionChanged += delegate
        {
            // Resetting SelectedIndex in the catch below fires SelectionChanged again, and the
            // changing flag stops that from re-entering. Picking the current language again does
            // nothing.
            if (changing || selector.SelectedIndex < 0 || selector.SelectedIndex == initial) return;
            changing = true;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LanguageFile));
                File.WriteAllText(LanguageFile, LanguageCodes[selector.SelectedIndex]);
                // A new language only takes effect through a fresh process, because translation
                // happens once while the window loads. Closing this window runs Stop through the
                // Closing handler.
                Process.Start(new ProcessStartInfo(Process.GetCurrentProcess().MainModule.FileName) { UseShellExecute = false });
                win.Close();
            }
            catch (Exception ex) { selector.SelectedIndex = initial; Log(ex.Message); }
            finally { changing = false; }
        };
    }
    void SetupWalletMetrics()
    {
        metricsTimer.Interval = TimeSpan.FromMilliseconds(650);
        View<TextBox>("Wallet").TextChanged += delegate
        {
            // Each edit bumps the version, so replies still in flight for an older address are
            // thrown away instead of overwriting the new labels.
            metricsVersion++;
            foreach (string id in new[] { "WalletBalance", "PoolPaid", "PoolPending" }) Label(id, "—");
            Label("RewardHeight", ""); Label("LastPayment", "");
            View<TextBlock>("LastPayment").ToolTip = null;
            metricsTimer.Stop();
            // This is a debounce: the fetch runs 650 ms after the last keystroke. A successful
            // round then polls every 30 s.
            metricsTimer.Interval = TimeSpan.FromMilliseconds(650);
            metricsTimer.Start();
        };
        metricsTimer.Tick += async delegate
        {
            metricsTimer.Stop();
            int version = metricsVersion;
            string wallet = View<TextBox>("Wallet").Text.Trim();
            // The public APIs take the bare address, so the optional "SVY" prefix that Start adds
            // is removed here.
            if (wallet.StartsWith("SVY", StringComparison.Ordinal)) wallet = wallet.Substring(3);
            // The timer is not restarted here, so polling stays off until the wallet text changes
            // again.
            if (!Regex.IsMatch(wallet, "\\A5[1-9A-HJ-NP-Za-km-z]{47}\\z")) { Label("LastPayment", "填写完整的主网收款地址后显示余额与收益。"); return; }
            await Task.WhenAll(ReadFunds(wallet, version), ReadRewards(wallet, version));
            // A stale round must not restart the timer, or two polling loops could overlap.
            if (version == metricsVersion) { metricsTimer.Interval = TimeSpan.FromSeconds(30); metricsTimer.Start(); }
        };
        win.Closed += delegate { metricsVersion++; metricsTimer.Stop(); };
        metricsTimer.Start();
    }
    static async Task<Dictionary<string, object>> PublicJson(string url) { return new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Dictionary<string, object>>(await publicApi.GetStringAsync(url)); }
    /// <summary>
    /// NumberStyles.None accepts plain digits only, with no sign, point or separators. A non-string
    /// value fails the cast, and either failure lands in the caller's catch.
    /// </summary>
    static decimal Atoms(object value) { return decimal.Parse((string)value, NumberStyles.None, CultureInfo.InvariantCulture); }
    /// <summary>
    /// Amounts use 12 decimal places, so 1500000000000 atoms shows as "1.5" and 1 atom as
    /// "0.000000000001".
    /// </summary>
    static string Coins(decimal atoms) { return (atoms / 1000000000000M).ToString("#,0.############", CultureInfo.InvariantCulture); }
    async Task ReadFunds(string address, int version)
    {
        try
        {
            Dictionary<string, object> raw = await PublicJson("https://scan.coin.example/api/explorer/address/" + address);
            Dictionary<string, object> account = (Dictionary<string, object>)raw["account"];
            // The reply is rejected unless it echoes this address, the mainnet genesis hash and 12
            // decimals. This keeps a wrong-network or mismatched answer off the balance.
            if (!address.Equals(account["address"]) || !MainnetHash.Equals(account["genesisHash"]) || Convert.ToInt32(account["decimals"]) != 12) throw new FormatException();
            string balance = Coins(Atoms(account["free"]) + Atoms(account["reserved"]));
            if (version == metricsVersion) Label("WalletBalance", balance);
        }
        catch (Exception) { if (version == metricsVersion) Label("WalletBalance", "暂不可用"); }
    }
    async Task ReadRewards(string address, int version)
    {
        try
        {
            Dictionary<string, object> r = await PublicJson("https://cloud.coin.example/cloud/api/gpu-rewards?address=" + address);
            if (!address.Equals(r["address"])) throw new FormatException();
            string paid = Coins(Atoms(r["paid"]));
            // A null pending value is shown as "checking" rather than as zero.
            string pending = r["pending"] == null ? "核对中" : Coins(Atoms(r["pending"]));
            Dictionary<string, object> last = r["last"] as Dictionary<string, object>;
            string payment = last == null ? "暂无已确认的发放记录" : "最近一笔已到账 " + Coins(Atoms(last["amount"])) + " SVY";
            if (version != metricsVersion) return;
            Label("PoolPaid", paid); Label("PoolPending", pending); Label("LastPayment", payment); Label("RewardHeight", "结算至 #" + r["height"]);
            View<TextBlock>("LastPayment").ToolTip = last == null ? null : last["tx"];
        }
        catch (Exception) { if (version != metricsVersion) return; Label("PoolPaid", "—"); Label("PoolPending", "—"); Label("RewardHeight", ""); Label("LastPayment", "矿池结算数据暂不可用，稍后自动重试。"); View<TextBlock>("LastPayment").ToolTip = null; }
    }
    void OpenWallet()
    {
        string target = WalletUrl;
        string browser = Registry.GetValue(@"HKEY_CURRENT_USER\Software\Microsoft\Windows\Shell\Associations\UrlAssociations\https\UserChoice", "ProgId", "") as string;
        // When the default browser is Internet Explorer, Edge is launched with the wallet URL if
        // it is installed. Otherwise the shell opens the URL.
        if (string.Equals(browser, "IE.HTTPS", StringComparison.OrdinalIgnoreCase))
            foreach (Environment.SpecialFolder folder in new[] { Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.ProgramFiles })
            {
                string edge = Path.Combine(Environment.GetFolderPath(folder), @"Microsoft\Edge\Application\msedge.exe");
                if (File.Exists(edge))
                {
                    target = edge;
                    break;
                }
            }
        try { Process.Start(new ProcessStartInfo(target, target == WalletUrl ? "" : WalletUrl) { UseShellExecute = true }); Label("WalletHelp", "已请求打开浏览器。若未弹出，请复制下方网址。"); }
        catch (System.ComponentModel.Win32Exception) { Label("WalletHelp", "未能启动浏览器，请复制下方网址到浏览器打开。"); }
        // The copyable link is shown either way, in case no browser window appears.
        View<TextBox>("WalletLink").Visibility = Visibility.Visible;
    }
    string ListGpus()
    {
        using (Process engine = Process.Start(Engine("--list")))
        {
            // Both pipes are drained asynchronously before waiting, because a child blocked on a
            // full pipe buffer would never exit.
            Task<string> output = engine.StandardOutput.ReadToEndAsync();
            Task<string> error = engine.StandardError.ReadToEndAsync();
            if (!engine.WaitForExit(20000)) { engine.Kill(); throw new IOException("显卡检测超时"); }
            if (engine.ExitCode != 0) throw new IOException(error.Result.Trim());
            return output.Result;
        }
    }
    async void Detect()
    {
        try
        {
            string output = await Task.Run(ListGpus);
            // This expects engine lines shaped like "[0] Device name | ...". The combo index is
            // passed back to the engine as --gpu.
            foreach (Match match in Regex.Matches(output, @"(?m)^\[(\d+)\] (.+?) \|")) View<ComboBox>("Gpu").Items.Add(match.Groups[2].Value.Trim());
            ComboBox gpu = View<ComboBox>("Gpu");
            if (gpu.Items.Count == 0) throw new IOException("No AMD OpenCL GPU found.");
            gpu.SelectedIndex = 0;
            View<Button>("Action").IsEnabled = true;
            Log("检测到 AMD 显卡：" + gpu.Items.Count);
        }
        catch (Exception ex) { Label("Hint", "未检测到可用的 AMD OpenCL 显卡，请检查显卡及驱动。"); Log(ex.Message); }
    }
    void MetricsLine(string line)
    {
        Match metric = Regex.Match(line, @"^Block #(\d+)\s+([\d,]+) H/s\s+accepted=(\d+)");
        if (metric.Success)
        {
            decimal rate = decimal.Parse(metric.Groups[2].Value, CultureInfo.InvariantCulture);
            // Commas are allowed in the rate: "12,345" becomes "12.3 kH/s", and 950 stays "950
            // H/s".
            Label("Rate", rate >= 1000 ? (rate / 1000).ToString("0.0") + " kH/s" : rate + " H/s");
            Label("Shares", metric.Groups[3].Value); Label("Height", "当前区块 #" + metric.Groups[1].Value); Label("State", "挖矿中");
        }
        else
        {
            if (line.StartsWith("Reconnecting")) { Label("State", "正在重连"); Label("Shares", "—"); Label("Rate", "—"); }
            Log(line);
        }
    }
    void Label(string id, string text) { View<TextBlock>(id).Text = Translate(text); }
    /// <summary>
    /// Newest entries go first, and at most 80 lines are kept.
    /// </summary>
    void Log(string line) { ItemCollection log = View<ListBox>("Events").Items; log.Insert(0, DateTime.Now.ToString("HH:mm:ss") + "    " + Translate(line)); if (log.Count > 80) log.RemoveAt(80); }
    T View<T>(string id) where T : class { return (T)win.FindName(id); }

    ProcessStartInfo Engine(string args)
    {
        return new ProcessStartInfo(Path.Combine(root, "Zalvitia-AMD.exe"), args) { WorkingDirectory = root, UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
    }
    void Controls(bool idle)
    {
        foreach (string id in new[] { "Gpu", "Duty", "Worker", "Wallet" }) View<Control>(id).IsEnabled = idle;
        View<Button>("Action").Content = Translate(idle ? "开始挖矿" : "停止挖矿");
        View<ComboBox>("Language").IsEnabled = idle;
    }
    void Start()
    {
        string wallet = View<TextBox>("Wallet").Text.Trim();
        string worker = View<TextBox>("Worker").Text.Trim();
        int gpu = View<ComboBox>("Gpu").SelectedIndex;
        int duty;
        // The wallet must be 48 base58 characters starting with 5, optionally prefixed by "SVY".
        // The worker may be 1–48 of [A-Za-z0-9_-], and the duty 10–100.
        if (!Regex.IsMatch(wallet, "\\A(SVY)?5[1-9A-HJ-NP-Za-km-z]{47}\\z") || !Regex.IsMatch(worker, @"\A[A-Za-z0-9_-]{1,48}\z") || !int.TryParse(View<TextBox>("Duty").Text, out duty) || duty < 10 || duty > 100)
        {
            Label("Hint", "请检查主网地址、矿工名称和计算占空比（10–100%）。"); return;
        }
        if (!wallet.StartsWith("SVY")) wallet = "SVY" + wallet;
        bool gpuOwned;
        // A session-local named mutex per GPU index stops a second miner instance from using the
        // same card. It is released in Finish on the UI thread, the thread that created it, as a
        // mutex requires.
        Mutex ownedLock = new Mutex(true, @"Local\ZalvitiaAMDOpenCL-" + gpu, out gpuOwned);
        if (!gpuOwned) { ownedLock.Dispose(); Label("Hint", "该显卡已有 AMD 图形矿工在运行。"); return; }
        gpuLock = ownedLock;
        Process child = new Process { StartInfo = Engine("--wallet " + wallet + " --worker " + worker + " --gpu " + gpu + " --duty " + duty), EnableRaisingEvents = true };
        DataReceivedEventHandler onData = delegate(object sender, DataReceivedEventArgs e)
        {
            // Output and exit events arrive on pool threads and are marshalled to the UI. The
            // miner == child check drops late events from a process that has already been stopped
            // or replaced.
            if (e.Data != null) win.Dispatcher.BeginInvoke(new Action(delegate { if (miner == child) MetricsLine(e.Data); }));
        };
        child.OutputDataReceived += onData;
        child.ErrorDataReceived += onData;
        // If Stop has already run Finish, miner is no longer this child, so Finish does not run
        // twice.
        child.Exited += delegate { win.Dispatcher.BeginInvoke(new Action(delegate { if (miner == child) Finish(); })); };
        try
        {
            // miner is set before Start, so the catch's Stop can release the mutex and reset the
            // controls even when launching fails.
            miner = child; child.Start(); child.BeginOutputReadLine(); child.BeginErrorReadLine();
            Controls(false); Label("State", "正在自检"); Label("Hint", "自检通过后自动连接主网矿池。");
            Directory.CreateDirectory(Path.GetDirectoryName(settings));
            // Settings are saved only after a successful launch, with the SVY-prefixed wallet. The
            // constructor accepts the file only if it has exactly three lines.
            File.WriteAllLines(settings, new[] { wallet, worker, duty.ToString() });
        }
        catch (Exception exception)
        {
            Stop();
            Log(exception.Message);
        }
    }
    void Finish()
    {
        miner.Dispose(); miner = null; gpuLock.ReleaseMutex(); gpuLock.Dispose(); gpuLock = null; Controls(true); Label("State", "待机"); Label("Rate", "—"); Label("Shares", "—"); Label("Hint", "挖矿已停止。");
    }
    void Stop()
    {
        if (miner == null) return;
        try
        {
            // HasExited throws InvalidOperationException for a process that never started. That
            // case is ignored so Finish still cleans up.
            if (!miner.HasExited)
            {
                miner.Kill();
                miner.WaitForExit(5000);
            }
        }
        catch (InvalidOperationException) { }
        Finish();
    }
}
