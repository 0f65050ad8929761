/*
 * Builds the client's main window in code, restores saved settings from small text files in the
 * working directory, and calls an HTTP API under a shared, editable base URL. Buttons fetch a new
 * proxy, show the current one, remove it, and read key, user and pricing details. Each JSON reply
 * is parsed into read-only boxes and a status line that any thread can update. A one-second UI
 * timer runs a cool-down on the change button and, while auto change is on, a countdown that
 * clicks that button. The fetched address and port feed the per-user Windows Internet Settings
 * proxy, which is switched off on close only if this form switched it on.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using NestProxy.UI;
using Newtonsoft.Json.Linq;

namespace ProxyHost
{
    public partial class Form1 : ModernForm
    {
        /// <summary>
        /// Filled on a worker thread by LoadLocations with "Random" followed by "id:name" entries;
        /// the combo box receives a copy of it.
        /// </summary>
        private List<string> listLocation;
        /// <summary>
        /// Address and port split from the last "host:port" proxy string; an empty address or a
        /// zero port stops the system proxy from being enabled.
        /// </summary>
        private int currentPort = 0;
        private string proxyKey = "";
        private string currentProxy = "";
        private string currentIp = "";
        private string currentProvince = "";
        /// <summary>
        /// Province id sent with the next fetch; 0 stands for Random, and then no province_id
        /// parameter is added.
        /// </summary>
        private int location = 0;
        /// <summary>
        /// Seconds left in the Change IP cool-down, set to 15 on each click and counted down by the
        /// timer.
        /// </summary>
        private int resetButton = 0;
        private int timeAutoChange;
        /// <summary>
        /// Seconds left before auto change clicks Change IP; the timer counts it down only while
        /// isAutoChange and the check box are both on.
        /// </summary>
        private int timeToReset = 0;
        private bool isAutoChange = false;
        /// <summary>
        /// Set only after this form wrote ProxyEnable=1, so disconnect and close never switch off a
        /// proxy that was set some other way.
        /// </summary>
        private bool isProxySet = false;
        private Thread changeIPThread;
        /// <summary>
        /// A WinForms timer raises Tick on the UI thread, so the handler can touch controls and the
        /// counters without Invoke.
        /// </summary>
        private System.Windows.Forms.Timer uiTimer;

        private ModernPanel panelHeader;
        private ModernPanel panelProxy;
        private ModernLabel lblBaseUrl;
        private ModernLabel lblVersion, lblKey, lblLoc, lblProxyInfo, lblProvince, lblExclude;
        private ModernTextBox txtBaseUrl, txtKey, txtProxyInfo, txtProvince, txtExclude;
        private ModernButton btnSaveBaseUrl, btnChangeIp, btnDisconnect, btnGetCurrentIp, btnSave;
        private ModernLinkLabel linkHome;
        private ModernComboBox cboLocation;
        private StatusIndicator statusIndicator;
        private ModernGroupBox grpSystemProxy, grpAutoChange, grpKeyDetail, grpUserInfo, grpPricing;
        private ModernCheckBox chkSetSystemProxy, chkAutoChange;
        private ModernNumericUpDown numAutoTime;
        private ModernLabel lblSystemProxyStatus, lblTimeout;
        private ModernTextBox txtKeyDetail, txtApiKey, txtUserInfo, txtPricing;
        private ModernButton btnGetKeyDetail, btnGetUserInfo, btnGetPricing;
        private ModernLabel lblApiKey;

        public Form1()
        {
            // The designer runs first and the code-built layout runs second, so the later title
            // and client size override the designer's.
            InitializeComponent();
            InitializeModernUI();
        }

        private void InitializeModernUI()
        {
            this.Text = "NestProxy - Proxy Host";
            this.ClientSize = new System.Drawing.Size(820, 750);

            // panelW is the 820-pixel client width minus a 16-pixel margin on each side; y moves
            // down by each block's height plus a small gap.
            int y = 48, margin = 16, panelW = 788;

            panelHeader = new ModernPanel { Location = new System.Drawing.Point(margin, y), Size = new System.Drawing.Size(panelW, 62) };
            lblBaseUrl = new ModernLabel { Text = "BASE URL", Location = new System.Drawing.Point(12, 6), Font = new System.Drawing.Font("Segoe UI", 8, System.Drawing.FontStyle.Bold), ForeColor = ThemeColors.TextMuted };
            // Shows the base URL as it is at build time; Form1_Load may replace it with the saved
            // value.
            txtBaseUrl = new ModernTextBox { Text = NestProxyConfig.BaseUrl, Location = new System.Drawing.Point(12, 28), Size = new System.Drawing.Size(400, 26) };
            btnSaveBaseUrl = new ModernButton { Text = "Set", Location = new System.Drawing.Point(420, 25), Size = new System.Drawing.Size(60, 30), BaseColor = ThemeColors.ButtonSecondary, Radius = 6 };
            btnSaveBaseUrl.Click += btnSaveBaseUrl_Click;
            linkHome = new ModernLinkLabel { Text = "vendor-home.example", Location = new System.Drawing.Point(570, 32), AutoSize = true };
            // UseShellExecute lets the shell open the URL in its default handler instead of trying
            // to run it as a program.
            linkHome.LinkClicked += (s, e) => { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(NestProxyConfig.BaseUrl) { UseShellExecute = true }); };
            lblVersion = new ModernLabel { Text = NestProxyConfig.Version, Location = new System.Drawing.Point(710, 32), ForeColor = ThemeColors.TextMuted };
            panelHeader.Controls.AddRange(new Control[] { lblBaseUrl, txtBaseUrl, btnSaveBaseUrl, linkHome, lblVersion });
            Controls.Add(panelHeader);
            y += 74;

            panelProxy = new ModernPanel { Location = new System.Drawing.Point(margin, y), Size = new System.Drawing.Size(panelW, 175) };
            lblKey = new ModernLabel { Text = "PROXY KEY", Location = new System.Drawing.Point(12, 14), Font = new System.Drawing.Font("Segoe UI", 8, System.Drawing.FontStyle.Bold), ForeColor = ThemeColors.TextMuted };
            txtKey = new ModernTextBox { Location = new System.Drawing.Point(12, 36), Size = new System.Drawing.Size(500, 28) };
            lblLoc = new ModernLabel { Text = "LOCATION", Location = new System.Drawing.Point(525, 14), Font = new System.Drawing.Font("Segoe UI", 8, System.Drawing.FontStyle.Bold), ForeColor = ThemeColors.TextMuted };
            cboLocation = new ModernComboBox { Location = new System.Drawing.Point(525, 36), Size = new System.Drawing.Size(240, 28) };
            lblExclude = new ModernLabel { Text = "DON'T USE PROXY FOR DOMAINS OR IP (SPLIT ;)", Location = new System.Drawing.Point(12, 72), Font = new System.Drawing.Font("Segoe UI", 8, System.Drawing.FontStyle.Bold), ForeColor = ThemeColors.TextMuted };
            txtExclude = new ModernTextBox { Location = new System.Drawing.Point(12, 94), Size = new System.Drawing.Size(755, 28) };
            btnSave = new ModernButton { Text = "💾 Save", Location = new System.Drawing.Point(12, 132), Size = new System.Drawing.Size(100, 34), BaseColor = ThemeColors.ButtonNavy };
            btnSave.Click += btnSave_Click;
            statusIndicator = new StatusIndicator { Location = new System.Drawing.Point(130, 136), Size = new System.Drawing.Size(635, 26) };
            panelProxy.Controls.AddRange(new Control[] { lblKey, txtKey, lblLoc, cboLocation, lblExclude, txtExclude, btnSave, statusIndicator });
            Controls.Add(panelProxy);
            y += 187;

            grpSystemProxy = new ModernGroupBox { Title = "System Proxy", Location = new System.Drawing.Point(margin, y), Size = new System.Drawing.Size(385, 70) };
            chkSetSystemProxy = new ModernCheckBox { Text = "Set Internet Option", Location = new System.Drawing.Point(14, 35), AutoSize = true };
            chkSetSystemProxy.CheckedChanged += chkSetSystemProxy_CheckedChanged;
            lblSystemProxyStatus = new ModernLabel { Text = "● OFF", Location = new System.Drawing.Point(200, 37), ForeColor = ThemeColors.Error, Font = new System.Drawing.Font("Segoe UI", 9, System.Drawing.FontStyle.Bold) };
            grpSystemProxy.Controls.AddRange(new Control[] { chkSetSystemProxy, lblSystemProxyStatus });

            // The left group is 385 wide, so margin + 397 leaves a 12-pixel gap between the two
            // groups.
            grpAutoChange = new ModernGroupBox { Title = "Auto Change IP", Location = new System.Drawing.Point(margin + 397, y), Size = new System.Drawing.Size(391, 70) };
            chkAutoChange = new ModernCheckBox { Text = "Enable", Location = new System.Drawing.Point(14, 35), AutoSize = true };
            chkAutoChange.CheckedChanged += chkAutoChange_CheckedChanged;
            numAutoTime = new ModernNumericUpDown { Location = new System.Drawing.Point(100, 35), Size = new System.Drawing.Size(80, 24) };
            // Maximum is raised before Value is set so that 170 falls inside the range; 170 is
            // also above the 45-second minimum that the auto change check enforces.
            numAutoTime.Maximum = 100000;
            numAutoTime.Value = 170;
            var lblSec = new ModernLabel { Text = "sec", Location = new System.Drawing.Point(185, 37) };
            lblTimeout = new ModernLabel { Text = "Timeout: -", Location = new System.Drawing.Point(220, 37), ForeColor = ThemeColors.AccentPrimary };
            grpAutoChange.Controls.AddRange(new Control[] { chkAutoChange, numAutoTime, lblSec, lblTimeout });

            Controls.AddRange(new Control[] { grpSystemProxy, grpAutoChange });
            y += 82;

            var panelInfo = new ModernPanel { Location = new System.Drawing.Point(margin, y), Size = new System.Drawing.Size(panelW, 76) };
            lblProxyInfo = new ModernLabel { Text = "CURRENT PROXY", Location = new System.Drawing.Point(12, 10), Font = new System.Drawing.Font("Segoe UI", 8, System.Drawing.FontStyle.Bold), ForeColor = ThemeColors.TextMuted };
            txtProxyInfo = new ModernTextBox { Location = new System.Drawing.Point(12, 30), Size = new System.Drawing.Size(310, 28), ReadOnly = true };
            lblProvince = new ModernLabel { Text = "PROVINCE", Location = new System.Drawing.Point(335, 10), Font = new System.Drawing.Font("Segoe UI", 8, System.Drawing.FontStyle.Bold), ForeColor = ThemeColors.TextMuted };
            txtProvince = new ModernTextBox { Location = new System.Drawing.Point(335, 30), Size = new System.Drawing.Size(180, 28), ReadOnly = true };

            btnChangeIp = new ModernButton { Text = "Change IP", Location = new System.Drawing.Point(530, 6), Size = new System.Drawing.Size(115, 28), BaseColor = ThemeColors.AccentPrimary, GradientEndColor = ThemeColors.AccentSecondary };
            btnChangeIp.Click += btnChangeIp_Click;
            btnDisconnect = new ModernButton { Text = "Disconnect", Location = new System.Drawing.Point(650, 6), Size = new System.Drawing.Size(110, 28), BaseColor = ThemeColors.ButtonDanger };
            btnDisconnect.Click += btnDisconnect_Click;
            btnGetCurrentIp = new ModernButton { Text = "Current IP", Location = new System.Drawing.Point(530, 40), Size = new System.Drawing.Size(115, 28), BaseColor = ThemeColors.ButtonSuccess };
            btnGetCurrentIp.Click += btnGetCurrentIp_Click;
            btnGetKeyDetail = new ModernButton { Text = "Key Detail", Location = new System.Drawing.Point(650, 40), Size = new System.Drawing.Size(110, 28), BaseColor = ThemeColors.ButtonPurple };
            btnGetKeyDetail.Click += btnGetKeyDetail_Click;

            panelInfo.Controls.AddRange(new Control[] { lblProxyInfo, txtProxyInfo, lblProvince, txtProvince, btnChangeIp, btnDisconnect, btnGetCurrentIp, btnGetKeyDetail });
            Controls.Add(panelInfo);
            y += 88;

            grpKeyDetail = new ModernGroupBox { Title = "Key Detail", Location = new System.Drawing.Point(margin, y), Size = new System.Drawing.Size(panelW, 55) };
            txtKeyDetail = new ModernTextBox { Location = new System.Drawing.Point(14, 28), Size = new System.Drawing.Size(760, 20), ReadOnly = true };
            grpKeyDetail.Controls.Add(txtKeyDetail);
            Controls.Add(grpKeyDetail);
            y += 65;

            grpUserInfo = new ModernGroupBox { Title = "User Info", Location = new System.Drawing.Point(margin, y), Size = new System.Drawing.Size(385, 112), Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left };
            lblApiKey = new ModernLabel { Text = "USER API KEY", Location = new System.Drawing.Point(14, 30), Font = new System.Drawing.Font("Segoe UI", 8, System.Drawing.FontStyle.Bold), ForeColor = ThemeColors.TextMuted };
            txtApiKey = new ModernTextBox { Location = new System.Drawing.Point(14, 48), Size = new System.Drawing.Size(240, 26) };
            btnGetUserInfo = new ModernButton { Text = "Get Info", Location = new System.Drawing.Point(262, 46), Size = new System.Drawing.Size(100, 30), BaseColor = ThemeColors.AccentPrimary };
            btnGetUserInfo.Click += btnGetUserInfo_Click;
            txtUserInfo = new ModernTextBox { Location = new System.Drawing.Point(14, 82), Size = new System.Drawing.Size(350, 22), ReadOnly = true };
            grpUserInfo.Controls.AddRange(new Control[] { lblApiKey, txtApiKey, btnGetUserInfo, txtUserInfo });

            grpPricing = new ModernGroupBox { Title = "Pricing", Location = new System.Drawing.Point(margin + 397, y), Size = new System.Drawing.Size(391, 112), Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Right };
            btnGetPricing = new ModernButton { Text = "Get Pricing", Location = new System.Drawing.Point(14, 34), Size = new System.Drawing.Size(120, 30), BaseColor = ThemeColors.ButtonNavy };
            btnGetPricing.Click += btnGetPricing_Click;
            txtPricing = new ModernTextBox { Location = new System.Drawing.Point(14, 72), Size = new System.Drawing.Size(360, 30), ReadOnly = true, Multiline = true };
            grpPricing.Controls.AddRange(new Control[] { btnGetPricing, txtPricing });

            Controls.AddRange(new Control[] { grpUserInfo, grpPricing });

            // The timer starts here and ticks from the first second, before any proxy has been
            // fetched.
            this.Load += Form1_Load;
            this.FormClosing += Form1_FormClosing;
            uiTimer = new System.Windows.Forms.Timer { Interval = 1000 };
            uiTimer.Tick += OnTimedEvent;
            uiTimer.Start();
        }

        private void Form1_Load(object sender, EventArgs e)
        {
            // Each setting is restored only if its file exists. Paths are relative to the working
            // directory, and an empty saved base URL keeps the built-in one.
            if (File.Exists("baseurl.txt")) { string u = File.ReadAllText("baseurl.txt").Trim(); if (!string.IsNullOrEmpty(u)) { NestProxyConfig.BaseUrl = u; txtBaseUrl.Text = u; } }
            if (File.Exists("proxy_key.txt")) txtKey.Text = File.ReadAllText("proxy_key.txt").Trim();
            if (File.Exists("apikey.txt")) txtApiKey.Text = File.ReadAllText("apikey.txt").Trim();
            if (File.Exists("exclude.txt")) txtExclude.Text = File.ReadAllText("exclude.txt").Trim();
            // A missing or unparsable number leaves t at 0, so the default of 170 stays; this runs
            // before the check box is restored so the restored time is used.
            if (File.Exists("autoTime.txt")) { int t; int.TryParse(File.ReadAllText("autoTime.txt").Trim(), out t); if (t > 0) numAutoTime.Value = t; }
            // Save writes bool.ToString ("True"), hence the lowercase compare. Setting Checked
            // raises chkAutoChange_CheckedChanged, which applies the 45-second minimum and starts
            // the countdown right at load.
            if (File.Exists("checkboxAuto.txt")) chkAutoChange.Checked = File.ReadAllText("checkboxAuto.txt").Trim().ToLower() == "true";
            // The location request runs off the UI thread so a slow server does not freeze the
            // window; LoadLocations hands the result back through Invoke.
            new Thread(LoadLocations).Start();
        }

        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Closing goes ahead in every case; only a proxy that this form enabled is switched
            // off.
            if (isProxySet) DisableSystemProxy();
        }

        private void btnSaveBaseUrl_Click(object sender, EventArgs e)
        {
            string baseUrl = txtBaseUrl.Text.Trim();
            // Every request URL is built as base + "api/client/...", so the trailing slash
            // supplies the separator. An empty box becomes "/".
            if (!baseUrl.EndsWith("/")) baseUrl += "/";
            NestProxyConfig.BaseUrl = baseUrl;
            txtBaseUrl.Text = baseUrl;
            File.WriteAllText("baseurl.txt", baseUrl);
            setStatus("Base URL updated: " + baseUrl, false);
        }

        private void btnSave_Click(object sender, EventArgs e)
        {
            // Writes four of the settings; the base URL and the API key are saved by their own
            // buttons.
            File.WriteAllText("proxy_key.txt", txtKey.Text.Trim());
            File.WriteAllText("exclude.txt", txtExclude.Text.Trim());
            File.WriteAllText("autoTime.txt", numAutoTime.Value.ToString());
            File.WriteAllText("checkboxAuto.txt", chkAutoChange.Checked.ToString());
            setStatus("Settings saved!", false);
        }

        /// <summary>
        /// Runs on a worker thread and blocks on the request. An empty reply is treated as a
        /// timeout.
        /// </summary>
        private void LoadLocations()
        {
            try
            {
                listLocation = new List<string>();
                string url = NestProxyConfig.BaseUrl + "api/client/provinces";
                string sv = NestProxyConfig.GetSVContent(url);
                if (sv != "")
                {
                    JArray locations = null;
                    // Accepts either a bare JSON array or an object whose "data" is an array; if
                    // neither parses, the list holds only "Random".
                    try { locations = JArray.Parse(sv); }
                    catch { try { JObject jo = JObject.Parse(sv); locations = jo["data"] as JArray; } catch { } }

                    listLocation.Add("Random");
                    if (locations != null)
                    {
                        foreach (JToken l in locations)
                        {
                            // An entry with no id gets 0, giving "0:name", which btnChangeIp_Click
                            // reads as 0, the same as Random.
                            int locId = l["id"]?.Value<int>() ?? 0;
                            string locName = l["name"]?.ToString() ?? "";
                            listLocation.Add(locId + ":" + locName);
                        }
                    }
                    // The controls belong to the UI thread, so the combo fill is marshalled there.
                    // Items are appended, and index 0 selects "Random".
                    Invoke(new Action(() =>
                    {
                        cboLocation.Items.AddRange(listLocation.ToArray());
                        if (cboLocation.Items.Count > 0) cboLocation.SelectedIndex = 0;
                    }));
                }
                else setStatus("Timeout!", true);
            }
            catch (Exception ex) { setStatus("Load locations error: " + ex.Message, true); }
        }

        /// <summary>
        /// Runs once a second. Trace: a click sets 15; ticks 1 to 15 show 14 down to 0; tick 16
        /// finds 0 with the button disabled and enables it again, so the cool-down lasts about 16
        /// seconds.
        /// </summary>
        private void OnTimedEvent(object sender, EventArgs e)
        {
            if (resetButton > 0)
            {
                resetButton--;
                btnChangeIp.Text = "Change IP (" + resetButton + ")";
                btnChangeIp.Enabled = false;
            }
            else if (!btnChangeIp.Enabled)
            {
                btnChangeIp.Text = "Change IP";
                btnChangeIp.Enabled = true;
            }

            // The countdown only goes down while it is positive, so at 0 it rests until a
            // successful fetch or a fresh tick of the box sets it again.
            if (isAutoChange && chkAutoChange.Checked && timeToReset > 0)
            {
                timeToReset--;
                lblTimeout.Text = "Timeout: " + timeToReset + "s";
                // With the 45-second minimum, the roughly 16-second cool-down started by the
                // previous click has ended by the time the countdown reaches 0.
                if (timeToReset <= 0 && btnChangeIp.Enabled)
                {
                    // Goes through btnChangeIp_Click exactly as a user click would, including the
                    // key check, the save and the new cool-down.
                    btnChangeIp.PerformClick();
                }
            }
        }

        private void btnChangeIp_Click(object sender, EventArgs e)
        {
            if (string.IsNullOrEmpty(txtKey.Text))
            {
                setStatus("Please enter proxy key!", true);
                return;
            }
            proxyKey = txtKey.Text.Trim();
            // The trimmed key is saved on every click and copied into proxyKey, which the worker
            // reads.
            File.WriteAllText("proxy_key.txt", proxyKey);

            int loc = 0;
            // The id is the text before the first ':', e.g. "12:North" gives 12; "Random", empty
            // text or a failed parse leaves 0.
            try { if (cboLocation.Text != "" && cboLocation.Text != "Random") loc = int.Parse(cboLocation.Text.Split(':')[0]); } catch { }
            location = loc;
            // The cool-down starts at once, whatever the request later returns.
            resetButton = 15;
            btnChangeIp.Enabled = false;
            // location and proxyKey are set before the thread starts, so the worker reads this
            // click's values.
            changeIPThread = new Thread(() => { GetNewIP(); });
            changeIPThread.Start();
        }

        /// <summary>
        /// Runs on the worker thread. A reply carrying a non-empty "proxy" counts as success; any
        /// other reply reports its "message".
        /// </summary>
        private void GetNewIP()
        {
            try
            {
                string url = NestProxyConfig.BaseUrl + "api/client/proxy/available?proxy_key=" + proxyKey;
                if (location > 0) url += "&province_id=" + location;

                string sv = NestProxyConfig.GetSVContent(url);
                if (sv != "")
                {
                    try
                    {
                        JObject obj = JObject.Parse(sv);
                        string proxy = obj["proxy"]?.ToString();

                        if (!string.IsNullOrEmpty(proxy))
                        {
                            currentProxy = proxy;
                            currentProvince = obj["province"]?.ToString() ?? "";
                            string[] parts = proxy.Split(':');
                            if (parts.Length >= 2)
                            {
                                currentIp = parts[0];
                                // On a failed parse, TryParse writes 0 into currentPort, which
                                // later stops the system proxy from being enabled.
                                int.TryParse(parts[1], out currentPort);
                            }

                            // setStatus marshals itself, so it can be called here from the worker.
                            setStatus("New IP: " + currentProxy, false);
                            // Invoke blocks the worker until the UI work is done. SetSystemProxy
                            // therefore runs on the UI thread, where its own Invoke calls run
                            // directly.
                            Invoke(new Action(() =>
                            {
                                txtProxyInfo.Text = currentProxy;
                                txtProvince.Text = currentProvince;

                                // When the system proxy box is ticked, the new address replaces
                                // the one in the registry on each rotation.
                                if (chkSetSystemProxy.Checked) SetSystemProxy(currentIp, currentPort);
                                if (chkAutoChange.Checked)
                                {
                                    // The countdown restarts only after a successful fetch and takes
                                    // the current box value, so edits apply from the next cycle. On
                                    // the UI thread, so the timer never sees a half-written count.
                                    timeAutoChange = (int)numAutoTime.Value;
                                    timeToReset = timeAutoChange;
                                    isAutoChange = true;
                                }
                            }));
                        }
                        else
                        {
                            string msg = obj["message"]?.ToString() ?? "Unknown";
                            setStatus("Error: " + msg, true);
                        }
                    }
                    catch (Exception ex) { setStatus("Parse error: " + ex.Message, true); }
                }
                else { setStatus("Request server timeout!", true); }
            }
            catch (Exception ex) { setStatus("Error: " + ex.Message, true); }
        }

        /// <summary>
        /// After await, execution resumes on the UI thread, so the controls are set directly. The
        /// remove request is a POST with an empty body.
        /// </summary>
        private async void btnDisconnect_Click(object sender, EventArgs e)
        {
            if (string.IsNullOrEmpty(txtKey.Text)) { setStatus("Enter proxy key!", true); return; }
            string url = NestProxyConfig.BaseUrl + "api/client/proxy/remove?proxy_key=" + txtKey.Text.Trim();
            string sv = await NestProxyConfig.PostSVContentAsync(url, "");
            if (sv != "")
            {
                try
                {
                    JObject obj = JObject.Parse(sv);
                    bool success = obj["success"]?.Value<bool>() ?? false;
                    // The server's message is shown either way; the success flag only decides
                    // whether it is styled as an error.
                    setStatus(obj["message"]?.ToString() ?? "Disconnected", !success);
                    if (success)
                    {
                        txtProxyInfo.Text = ""; txtProvince.Text = "";
                        currentProxy = ""; currentIp = ""; currentPort = 0;
                        // The check box stays ticked but the countdown stops; the next successful
                        // fetch starts it again because GetNewIP sees the box still checked.
                        isAutoChange = false;
                        lblTimeout.Text = "Timeout: -";
                        if (isProxySet) DisableSystemProxy();
                    }
                }
                catch (Exception ex) { setStatus("Error: " + ex.Message, true); }
            }
            else setStatus("Timeout!", true);
        }

        /// <summary>
        /// Updates the shown proxy and the stored address and port the same way GetNewIP does, but
        /// leaves the system proxy and the countdown alone.
        /// </summary>
        private async void btnGetCurrentIp_Click(object sender, EventArgs e)
        {
            if (string.IsNullOrEmpty(txtKey.Text)) { setStatus("Enter proxy key!", true); return; }
            string url = NestProxyConfig.BaseUrl + "api/client/proxy/current?proxy_key=" + txtKey.Text.Trim();
            string sv = await NestProxyConfig.GetSVContentAsync(url);
            if (sv != "")
            {
                try
                {
                    JObject obj = JObject.Parse(sv);
                    string proxy = obj["proxy"]?.ToString();
                    if (!string.IsNullOrEmpty(proxy))
                    {
                        txtProxyInfo.Text = proxy;
                        txtProvince.Text = obj["province"]?.ToString() ?? "";
                        currentProxy = proxy;
                        string[] parts = proxy.Split(':');
                        if (parts.Length >= 2) { currentIp = parts[0]; int.TryParse(parts[1], out currentPort); }
                        setStatus("Current IP: " + proxy, false);
                    }
                    else setStatus(obj["message"]?.ToString() ?? "No current IP", true);
                }
                catch (Exception ex) { setStatus("Error: " + ex.Message, true); }
            }
            else setStatus("Timeout!", true);
        }

        private async void btnGetKeyDetail_Click(object sender, EventArgs e)
        {
            if (string.IsNullOrEmpty(txtKey.Text)) { setStatus("Enter proxy key!", true); return; }
            string url = NestProxyConfig.BaseUrl + "api/client/key/detail?proxy_key=" + txtKey.Text.Trim();
            string sv = await NestProxyConfig.GetSVContentAsync(url);
            if (sv != "")
            {
                try
                {
                    JObject obj = JObject.Parse(sv);
                    // A missing field prints empty and a missing isActive prints "No". "N/A"
                    // appears only when expiredAt is absent, because a JSON null yields a token
                    // rather than a C# null.
                    txtKeyDetail.Text = $"Key: {obj["proxyKey"]} | Type: {obj["keyType"]} | Active: {(obj["isActive"]?.Value<bool>() ?? false ? "Yes" : "No")} | Expires: {obj["expiredAt"] ?? "N/A"}";
                    setStatus("Key detail loaded", false);
                }
                catch (Exception ex) { setStatus("Error: " + ex.Message, true); }
            }
            else setStatus("Timeout!", true);
        }

        private void chkSetSystemProxy_CheckedChanged(object sender, EventArgs e)
        {
            if (chkSetSystemProxy.Checked)
            {
                // A known address and port are required. Unticking here raises this handler again
                // with Checked false, which leaves a proxy this form did not set as it is.
                if (!string.IsNullOrEmpty(currentIp) && currentPort > 0) SetSystemProxy(currentIp, currentPort);
                else { setStatus("Get proxy IP first!", true); chkSetSystemProxy.Checked = false; }
            }
            else if (isProxySet) DisableSystemProxy();
        }

        /// <summary>
        /// Writes the per-user Internet Settings values ProxyEnable=1 and ProxyServer="ip:port".
        /// ProxyOverride is written only when the exclude box has text, so an empty box leaves the
        /// earlier override list in place.
        /// </summary>
        private void SetSystemProxy(string ip, int port)
        {
            try
            {
                string proxyServer = ip + ":" + port;
                // The exclude text is read through Invoke, so the call also works when made from a
                // worker; the lambda stores the text in the captured local.
                string exclude = ""; try { Invoke(new Func<string>(() => exclude = txtExclude.Text.Trim())); } catch { }

                Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings", true);
                // If the key cannot be opened, nothing is written and isProxySet stays false.
                if (key != null)
                {
                    key.SetValue("ProxyEnable", 1);
                    key.SetValue("ProxyServer", proxyServer);
                    if (!string.IsNullOrEmpty(exclude)) key.SetValue("ProxyOverride", exclude);
                    key.Close();
                    isProxySet = true;
                    try { Invoke(new Action(() => { lblSystemProxyStatus.Text = "● ON: " + proxyServer; lblSystemProxyStatus.ForeColor = ThemeColors.Success; })); } catch { }
                    setStatus("System proxy set: " + proxyServer, false);
                }
            }
            catch (Exception ex) { setStatus("Set proxy failed: " + ex.Message, true); }
        }

        /// <summary>
        /// Only ProxyEnable is set to 0; ProxyServer and ProxyOverride stay in the registry.
        /// Failures go to the console rather than the status line.
        /// </summary>
        private void DisableSystemProxy()
        {
            try
            {
                Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings", true);
                if (key != null)
                {
                    key.SetValue("ProxyEnable", 0);
                    key.Close();
                    isProxySet = false;
                    try { Invoke(new Action(() => { lblSystemProxyStatus.Text = "● OFF"; lblSystemProxyStatus.ForeColor = ThemeColors.Error; })); } catch { }
                }
            }
            catch (Exception ex) { Console.WriteLine("Error: " + ex.Message); }
        }

        private void chkAutoChange_CheckedChanged(object sender, EventArgs e)
        {
            if (chkAutoChange.Checked)
            {
                // For example, 30 shows the message and unticks the box; unticking raises this
                // handler again with Checked false, which resets the label.
                if (numAutoTime.Value < 45) { setStatus("Min auto-change time: 45s!", true); chkAutoChange.Checked = false; return; }
                // The countdown starts from the current box value right away, even before any
                // proxy has been fetched.
                timeAutoChange = (int)numAutoTime.Value;
                timeToReset = timeAutoChange;
                isAutoChange = true;
            }
            else
            {
                isAutoChange = false;
                lblTimeout.Text = "Timeout: -";
            }
        }

        private async void btnGetUserInfo_Click(object sender, EventArgs e)
        {
            if (string.IsNullOrEmpty(txtApiKey.Text)) { setStatus("Enter API Key!", true); return; }
            // The API key is saved before the request, so it persists even if the call fails.
            File.WriteAllText("apikey.txt", txtApiKey.Text.Trim());
            string sv = await NestProxyConfig.GetSVContentWithHeaderAsync(NestProxyConfig.BaseUrl + "api/client/user/current", txtApiKey.Text.Trim());
            if (sv != "")
            {
                try
                {
                    JObject obj = JObject.Parse(sv);
                    // N0 formats a numeric balance with group separators and no decimals, e.g.
                    // 1234567 as "1,234,567" under a culture that uses commas; a missing field
                    // prints empty.
                    txtUserInfo.Text = $"User: {obj["userName"]} | Balance: {obj["balance"]:N0} | Role: {obj["role"]}";
                    setStatus("User info loaded", false);
                }
                catch (Exception ex) { setStatus("Error: " + ex.Message, true); }
            }
            else setStatus("Timeout!", true);
        }

        private async void btnGetPricing_Click(object sender, EventArgs e)
        {
            string sv = await NestProxyConfig.GetSVContentAsync(NestProxyConfig.BaseUrl + "api/client/pricing");
            if (sv != "")
            {
                // The raw reply text is shown as it arrives, without JSON parsing.
                txtPricing.Text = sv;
                setStatus("Pricing loaded", false);
            }
            else setStatus("Timeout!", true);
        }

        /// <summary>
        /// Can be called from any thread: InvokeRequired decides whether to marshal. Exceptions are
        /// swallowed, such as an Invoke made after the form's handle is gone while a worker is
        /// still finishing.
        /// </summary>
        private void setStatus(string status, bool error)
        {
            try
            {
                if (InvokeRequired)
                {
                    Invoke(new Action(() => { statusIndicator.SetStatus(status, error); }));
                }
                else statusIndicator.SetStatus(status, error);
            }
            catch { }
        }
    }
}
