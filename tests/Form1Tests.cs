using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using ProxyHost;
using Stubs;
using Xunit;

// Form1 works in the process's current directory and NestProxyConfig.BaseUrl is static.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ProxyHost.Tests
{
    /// <summary>
    /// Drives Form1 as a user would, in a directory of its own, against the server replacement
    /// that baseurl.txt points it at.
    /// </summary>
    public class Form1Tests : IDisposable
    {
        private const string InternetSettings = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";
        private readonly string startDir = Environment.CurrentDirectory;
        private readonly string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly VendorServer server;

        public Form1Tests()
        {
            Directory.CreateDirectory(dir);
            Environment.CurrentDirectory = dir;
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            server = new VendorServer(port);
            new Thread(server.Run) { IsBackground = true }.Start();
            File.WriteAllText("baseurl.txt", "http://127.0.0.1:" + port + "/");
            // Created as the README tells users; an override left by an earlier run would hide a missing write.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(InternetSettings)) key.DeleteValue("ProxyOverride", false);
        }

        public void Dispose()
        {
            server.Stop();
            Environment.CurrentDirectory = startDir;
            Directory.Delete(dir, true);
        }

        [Fact]
        public void StartRestoresSavedSettingsAndListsProvinces()
        {
            File.WriteAllText("proxy_key.txt", "KEY-ACTIVE");
            File.WriteAllText("apikey.txt", "API-DEMO");
            File.WriteAllText("exclude.txt", "localhost");
            File.WriteAllText("autoTime.txt", "60");
            File.WriteAllText("checkboxAuto.txt", "True");
            WithForm(form =>
            {
                Pump(() => Get<ComboBox>(form, "cboLocation").Items.Count > 0);
                Assert.Equal(new System.Drawing.Size(820, 750), form.ClientSize);
                Assert.Equal("KEY-ACTIVE", Text(form, "txtKey"));
                Assert.Equal("API-DEMO", Text(form, "txtApiKey"));
                Assert.Equal("localhost", Text(form, "txtExclude"));
                Assert.Equal(60, Get<NumericUpDown>(form, "numAutoTime").Value);
                Assert.True(Get<CheckBox>(form, "chkAutoChange").Checked);
                ComboBox location = Get<ComboBox>(form, "cboLocation");
                Assert.Equal(new object[] { "Random", "1:North", "2:Central", "3:South" }, location.Items.Cast<object>());
                Assert.Equal("Random", location.Text);
            });
        }

        [Fact]
        public void SetBaseUrlAddsTheSlashAndSavesIt()
        {
            WithForm(form =>
            {
                string url = NestProxyConfig.BaseUrl;
                Get<TextBox>(form, "txtBaseUrl").Text = url.TrimEnd('/');
                Assert.Equal("Base URL updated: " + url, Press(form, "btnSaveBaseUrl"));
                Assert.Equal(url, NestProxyConfig.BaseUrl);
                Assert.Equal(url, File.ReadAllText("baseurl.txt"));
            });
        }

        [Fact]
        public void SaveWritesTheSettingsFiles()
        {
            WithForm(form =>
            {
                Get<TextBox>(form, "txtKey").Text = " KEY-ACTIVE ";
                Get<TextBox>(form, "txtExclude").Text = "localhost;*.lan";
                Get<NumericUpDown>(form, "numAutoTime").Value = 90;
                Get<CheckBox>(form, "chkAutoChange").Checked = true;
                Assert.Equal("Settings saved!", Press(form, "btnSave"));
                Assert.Equal("KEY-ACTIVE", File.ReadAllText("proxy_key.txt"));
                Assert.Equal("localhost;*.lan", File.ReadAllText("exclude.txt"));
                Assert.Equal("90", File.ReadAllText("autoTime.txt"));
                Assert.Equal("True", File.ReadAllText("checkboxAuto.txt"));
            });
        }

        [Fact]
        public void ChangeIpShowsAProxyOfTheChosenProvinceThenCoolsDown()
        {
            WithForm(form =>
            {
                Pump(() => Get<ComboBox>(form, "cboLocation").Items.Count > 0);
                Get<TextBox>(form, "txtKey").Text = "KEY-ACTIVE";
                Get<ComboBox>(form, "cboLocation").SelectedIndex = 2;
                Assert.Equal("New IP: 127.0.0.21:8003", ChangeIp(form));
                Assert.Equal("127.0.0.21:8003", Text(form, "txtProxyInfo"));
                Assert.Equal("Central", Text(form, "txtProvince"));
                Assert.Equal("KEY-ACTIVE", File.ReadAllText("proxy_key.txt"));
                Button button = Get<Button>(form, "btnChangeIp");
                Tick(form);
                Assert.Equal("Change IP (14)", button.Text);
                Assert.False(button.Enabled);
                for (int i = 0; i < 15; i++) Tick(form);
                Assert.Equal("Change IP", button.Text);
                Assert.True(button.Enabled);
            });
        }

        [Fact]
        public void DisconnectClearsTheProxyStopsTheCountdownAndTurnsOffTheSystemProxy()
        {
            WithForm(form =>
            {
                Get<TextBox>(form, "txtKey").Text = "KEY-ACTIVE";
                ChangeIp(form);
                Get<CheckBox>(form, "chkSetSystemProxy").Checked = true;
                Get<CheckBox>(form, "chkAutoChange").Checked = true;
                Tick(form);
                Assert.Equal("Timeout: 169s", Text(form, "lblTimeout"));
                Assert.Equal("Proxy removed", Press(form, "btnDisconnect"));
                Assert.Equal("", Text(form, "txtProxyInfo"));
                Assert.Equal("", Text(form, "txtProvince"));
                Tick(form);
                Assert.Equal("Timeout: -", Text(form, "lblTimeout"));
                Assert.Equal(0, InternetSetting("ProxyEnable"));
                Assert.Equal("● OFF", Text(form, "lblSystemProxyStatus"));
            });
        }

        [Fact]
        public void CurrentIpShowsTheProxyTheKeyHolds()
        {
            WithForm(form =>
            {
                Get<TextBox>(form, "txtKey").Text = "KEY-ACTIVE";
                string proxy = ChangeIp(form).Substring("New IP: ".Length);
                Get<TextBox>(form, "txtProxyInfo").Text = "";
                Assert.Equal("Current IP: " + proxy, Press(form, "btnGetCurrentIp"));
                Assert.Equal(proxy, Text(form, "txtProxyInfo"));
                Assert.NotEqual("", Text(form, "txtProvince"));
            });
        }

        [Fact]
        public void KeyDetailShowsTheKeysTypeStateAndExpiry()
        {
            WithForm(form =>
            {
                Get<TextBox>(form, "txtKey").Text = "KEY-ACTIVE";
                Assert.Equal("Key detail loaded", Press(form, "btnGetKeyDetail"));
                Assert.StartsWith("Key: KEY-ACTIVE | Type: Rotating | Active: Yes | Expires: ", Text(form, "txtKeyDetail"));
                Assert.Contains("2099", Text(form, "txtKeyDetail"));
            });
        }

        [Fact]
        public void SetInternetOptionFollowsTheProxyAndIsTurnedOffByUntickingAndClosing()
        {
            WithForm(form =>
            {
                CheckBox option = Get<CheckBox>(form, "chkSetSystemProxy");
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(InternetSettings, true)) key.SetValue("ProxyEnable", 1);
                option.Checked = true;
                Assert.Equal("Get proxy IP first!", Status(form));
                Assert.False(option.Checked);
                // A proxy set elsewhere stays on, as this form did not set it.
                Assert.Equal(1, InternetSetting("ProxyEnable"));

                Get<TextBox>(form, "txtKey").Text = "KEY-ACTIVE";
                Get<TextBox>(form, "txtExclude").Text = "localhost";
                ChangeIp(form);
                option.Checked = true;
                Assert.Equal(1, InternetSetting("ProxyEnable"));
                Assert.Equal(Text(form, "txtProxyInfo"), InternetSetting("ProxyServer"));
                Assert.Equal("localhost", InternetSetting("ProxyOverride"));
                Assert.Equal("● ON: " + Text(form, "txtProxyInfo"), Text(form, "lblSystemProxyStatus"));

                ChangeIp(form);
                Assert.Equal(Text(form, "txtProxyInfo"), InternetSetting("ProxyServer"));

                option.Checked = false;
                Assert.Equal(0, InternetSetting("ProxyEnable"));
                Assert.Equal("● OFF", Text(form, "lblSystemProxyStatus"));

                option.Checked = true;
                form.Close();
                Assert.Equal(0, InternetSetting("ProxyEnable"));
            });
        }

        [Fact]
        public void AutoChangeRefusesUnder45sThenCountsDownAndChangesIp()
        {
            WithForm(form =>
            {
                CheckBox auto = Get<CheckBox>(form, "chkAutoChange");
                Get<NumericUpDown>(form, "numAutoTime").Value = 44;
                auto.Checked = true;
                Assert.Equal("Min auto-change time: 45s!", Status(form));
                Assert.False(auto.Checked);

                Get<TextBox>(form, "txtKey").Text = "KEY-ACTIVE";
                Get<NumericUpDown>(form, "numAutoTime").Value = 45;
                auto.Checked = true;
                Tick(form);
                Assert.Equal("Timeout: 44s", Text(form, "lblTimeout"));
                for (int i = 0; i < 44; i++) Tick(form);
                Pump(() => Text(form, "txtProxyInfo") != "");
                Assert.StartsWith("New IP: ", Status(form));
                Tick(form);
                Assert.Equal("Timeout: 44s", Text(form, "lblTimeout"));

                auto.Checked = false;
                Assert.Equal("Timeout: -", Text(form, "lblTimeout"));
            });
        }

        [Fact]
        public void GetInfoSavesTheApiKeyAndShowsTheUser()
        {
            WithForm(form =>
            {
                Get<TextBox>(form, "txtApiKey").Text = "API-DEMO";
                Assert.Equal("User info loaded", Press(form, "btnGetUserInfo"));
                Assert.Equal("User: demo | Balance: 1,234,567 | Role: Customer", Text(form, "txtUserInfo"));
                Assert.Equal("API-DEMO", File.ReadAllText("apikey.txt"));
            });
        }

        [Fact]
        public void GetPricingShowsTheRawAnswer()
        {
            WithForm(form =>
            {
                Assert.Equal("Pricing loaded", Press(form, "btnGetPricing"));
                JToken data = JObject.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.json")))["pricing"];
                Assert.True(JToken.DeepEquals(data, JToken.Parse(Text(form, "txtPricing"))));
            });
        }

        [Fact]
        public void EmptyKeysAreRefusedBeforeAnyRequest()
        {
            WithForm(form =>
            {
                Assert.Equal("Please enter proxy key!", Press(form, "btnChangeIp"));
                Assert.True(Get<Button>(form, "btnChangeIp").Enabled);
                Assert.Equal("Enter API Key!", Press(form, "btnGetUserInfo"));
                Assert.False(File.Exists("proxy_key.txt") || File.Exists("apikey.txt"));
            });
        }

        [Fact]
        public void ServerRefusalsAreShownAsErrors()
        {
            WithForm(form =>
            {
                Get<TextBox>(form, "txtKey").Text = "KEY-INACTIVE";
                Assert.Equal("Error: Proxy key is inactive or expired", ChangeIp(form));
                Assert.Equal("", Text(form, "txtProxyInfo"));
                Assert.Equal("This key holds no proxy", Press(form, "btnGetCurrentIp"));
                Assert.Equal("This key holds no proxy", Press(form, "btnDisconnect"));
                Assert.Equal(NestProxy.UI.ThemeColors.Error, Get<Control>(form, "statusIndicator").ForeColor);
            });
        }

        [Fact]
        public void NoServerAnsweringShowsTimeout()
        {
            server.Stop();
            WithForm(form =>
            {
                // The province list load at start finds no server either, and its status comes first.
                Pump(() => Status(form) == "Timeout!");
                Get<TextBox>(form, "txtKey").Text = "KEY-ACTIVE";
                Assert.Equal("Request server timeout!", ChangeIp(form));
                Assert.Equal("Timeout!", Press(form, "btnGetCurrentIp"));
            });
        }

        // One thread runs every form, as Program.Main's thread would: Mono's WindowsFormsSynchronizationContext
        // posts the async handlers' continuations to the thread that first made one.
        private static readonly BlockingCollection<Action> uiWork = StartUiThread();

        private static BlockingCollection<Action> StartUiThread()
        {
            var work = new BlockingCollection<Action>();
            var thread = new Thread(() =>
            {
                Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                foreach (Action action in work.GetConsumingEnumerable()) action();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return work;
        }

        /// <summary>Runs body on the UI thread with Form1 shown.</summary>
        private static void WithForm(Action<Form1> body)
        {
            ExceptionDispatchInfo error = null;
            var done = new ManualResetEventSlim();
            uiWork.Add(() =>
            {
                var form = new Form1();
                try
                {
                    form.Show();
                    // The tests tick the form's clock themselves through Tick.
                    Get<System.Windows.Forms.Timer>(form, "uiTimer").Stop();
                    body(form);
                }
                catch (Exception e) { error = ExceptionDispatchInfo.Capture(e); }
                finally
                {
                    if (!form.IsDisposed) form.Close();
                    done.Set();
                }
            });
            done.Wait();
            error?.Throw();
        }

        /// <summary>Presses the button and pumps messages until the status line shows something.</summary>
        private static string Press(Form1 form, string button)
        {
            Get<Control>(form, "statusIndicator").Text = "";
            Get<Button>(form, button).PerformClick();
            Pump(() => Status(form) != "");
            return Status(form);
        }

        /// <summary>Waits out the cooldown, presses Change IP and pumps until its worker thread ends.</summary>
        private static string ChangeIp(Form1 form)
        {
            for (int i = 0; i < 20 && !Get<Button>(form, "btnChangeIp").Enabled; i++) Tick(form);
            string status = Press(form, "btnChangeIp");
            Pump(() => !Get<Thread>(form, "changeIPThread").IsAlive);
            return status;
        }

        private static void Pump(Func<bool> done)
        {
            DateTime deadline = DateTime.Now.AddSeconds(20);
            while (!done())
            {
                Assert.True(DateTime.Now < deadline, "the form did not answer in time");
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        private static void Tick(Form1 form) =>
            typeof(Form1).GetMethod("OnTimedEvent", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { null, EventArgs.Empty });

        private static T Get<T>(Form1 form, string field) =>
            (T)typeof(Form1).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);

        private static string Text(Form1 form, string control) => Get<Control>(form, control).Text;

        private static string Status(Form1 form) => Text(form, "statusIndicator");

        private static object InternetSetting(string name)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(InternetSettings))
                return key.GetValue(name);
        }
    }
}
