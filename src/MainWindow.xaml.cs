/*
 * A WPF window that drives a board's root console over one serial port. It opens the port, logs in
 * when needed, and reads the wifi firmware version to decide between signal generator and network
 * mode. From there it can scan for and join access points, run its own access point with hostapd
 * and dnsmasq, ping, or swap the firmware file and reboot. Each action sends shell commands
 * through the shared serialport field and parses the text that comes back. Long sequences run on
 * thread-pool tasks, so every UI update goes through the Dispatcher-wrapped helpers.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;

using BkLogger;
using ArtikNetworkMode.UI;

namespace ArtikNetworkMode
{
    /// <summary>
    /// MainWindow.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The one console connection used by every handler and background task. Commands from
        /// different handlers are not serialized against each other, so two actions running at once
        /// would interleave on the same console.
        /// </summary>
        SerialComm serialport = new SerialComm();
        List<string> apList = new List<string>();
        /// <summary>
        /// Passed to every SerialQuery call as the marker to wait for. It matches the end of the
        /// root prompt "...]#" that the connect and login code look for.
        /// </summary>
        const string Exp = "#";

        /// <summary>
        /// Firmware mode as read by GetMode. None means the version tool was not found in
        /// /etc/wifi, and SetButton then changes nothing.
        /// </summary>
        enum ARTIK_MODE
        {
            None,
            SG_MODE,
            STA_MODE
        }

        /// <summary>
        /// Row shown in ApListView. Num is the 1-based position given when the row is added, and
        /// SSID is the text after "SSID:" as printed by the scan.
        /// </summary>
        class APItem
        {
            public int Num { get; set; }
            public string SSID { get; set; }
        }

        public MainWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Wraps a value in single quotes for the board's shell so it is passed as one literal
        /// argument. Each embedded quote becomes '\'' (close, escaped quote, reopen), so it's
        /// becomes 'it'\''s'. A null value becomes ''.
        /// </summary>
        private static string ShellQuote(string value)
        {
            return "'" + (value ?? "").Replace("'", "'\\''") + "'";
        }

        /// <summary>
        /// Fills the port list once at startup; btnRefresh rebuilds it later. The AP connect and
        /// disconnect buttons stay disabled until a scan finds at least one AP.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            string[] ports;
            int i;
            ports = SerialPort.GetPortNames();

            for (i = 0; i < ports.Length; i++)
            {
                cmbComPort.Items.Add(ports[i]);
            }

            EnableButton(BtnConnectToAP, false);
            EnableButton(BtnDisconnectFromAP, false);
        }

        /// <summary>
        /// Returns the Num of the last row whose SSID equals id exactly, or -1 if none does. It is
        /// safe to call from any thread because the search runs on the UI thread and ret is read
        /// after Invoke returns.
        /// </summary>
        private int FindListItem(string id)
        {
            int ret = -1;

            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(delegate
            {
                foreach (APItem item in ApListView.Items)
                {
                    if (item.SSID == id)
                    {
                        ret = item.Num;
                    }
                }
            }));

            return ret;
        }

        /// <summary>
        /// Skips SSIDs already listed, so repeated scan lines for the same network give one row.
        /// FindListItem is called while already on the UI thread; Dispatcher.Invoke on the owning
        /// thread runs the delegate directly instead of deadlocking. With two rows present, the new
        /// row gets Num 3.
        /// </summary>
        private void AddListItem(APItem item)
        {
            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(delegate
            {
                if (FindListItem(item.SSID) < 0)
                {
                    item.Num = ApListView.Items.Count + 1;
                    ApListView.Items.Add(item);
                }
            }));
        }

        /// <summary>
        /// Reads the row count on the UI thread so ScanProc, running on a task, can decide whether
        /// to enable the connect button.
        /// </summary>
        private int GetListItemCount()
        {
            int ret = 0;

            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(delegate
            {
                ret = ApListView.Items.Count;
            }));

            return ret;
        }

        private void ClearListItem()
        {
            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(delegate
            {
                ApListView.Items.Clear();
            }));
        }

        /// <summary>
        /// Sets the single-line status text and also writes it to the log file. An empty string
        /// clears the status.
        /// </summary>
        public void Notice(string msg)
        {
            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(delegate
            {
                txtNotice.Text = msg;
                Logger.Instance.Info(msg);
            }));
        }

        /// <summary>
        /// Appends msg plus CRLF and scrolls to the end. When bAppend is false it replaces the
        /// whole log text instead. Every message also goes to Logger regardless of the mode.
        /// </summary>
        public void DisplayLog(string msg, bool bAppend = true)
        {
            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(delegate
            {
                if (bAppend)
                {
                    txtLog.AppendText(msg + "\r\n");
                    txtLog.ScrollToEnd();
                }
                else
                {
                    txtLog.Text = msg;
                }
                Logger.Instance.Info(msg);
            }));
        }

        public void SetText(TextBox textbox, string text)
        {
            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(delegate
            {
                textbox.Text = text;
            }));
        }

        public void EnableButton(Button btn, bool bEnabled)
        {
            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(delegate
            {
                btn.IsEnabled = bEnabled;
            }));
        }

        private void btnRefresh_Click(object sender, RoutedEventArgs e)
        {
            RefreshSerialportList();
        }

        /// <summary>
        /// Clears the list before re-adding, so unplugged ports disappear. The current selection is
        /// lost, and a port must be chosen again before opening.
        /// </summary>
        private void RefreshSerialportList()
        {
            string[] ports;
            int i;
            ports = SerialPort.GetPortNames();

            cmbComPort.Items.Clear();

            for (i = 0; i < ports.Length; i++)
            {
                cmbComPort.Items.Add(ports[i]);
            }
        }

        private bool Login()
        {
            bool login = false;
            string response;

            // Console login with fixed waits rather than prompt matching. 200 ms is allowed for
            // the password prompt and 1 s for the login banner. Success is judged by "Last login: "
            // or the shell prompt "]#" appearing in the last chunk read; a first login prints no
            // "Last login: " line.
            serialport.Send("root\r");
            // Fixed delay instead of waiting for a prompt. If the board answers more slowly, the
            // password prompt is missed and login reports failure.
            System.Threading.Thread.Sleep(200);
            response = serialport.ReadExisting();
            DisplayLog(response);
            if (response.Contains("Password:"))
            {
                serialport.Send("root\r");
                System.Threading.Thread.Sleep(1000);
                response = serialport.ReadExisting();
                DisplayLog(response);
            }
            if (response.Contains("Last login: ") || response.Contains("]#"))
            {
                login = true;
            }

            return login;
        }

        /// <summary>
        /// Opens the selected port at 115200 baud and sends a bare carriage return so the console
        /// reprints its current prompt. "localhost login:" leads to Login(). A reply ending in "]#"
        /// means a root shell is already active. Any other reply leaves the port open but enables
        /// no buttons. On success the firmware mode is read to set the mode buttons, and the scan
        /// and AP buttons are enabled.
        /// </summary>
        private void btnOpenPort_Click(object sender, RoutedEventArgs e)
        {
            bool bOpened = false;
            string response = "";

            if (cmbComPort.SelectedIndex < 0) return;

            string selectedPort = cmbComPort.SelectedItem.ToString();

            if (!serialport.Connect(selectedPort, 115200, ref response, "\r\n", 5000))
            {
                DisplayLog("Failed to connect to " + selectedPort + " : " + response);
                return;
            }

            System.Threading.Thread.Sleep(300);
            serialport.Send("\r");
            System.Threading.Thread.Sleep(100);

            string reply = serialport.ReadExisting();
            DisplayLog(reply);

            // Trailing CR/LF or spaces would otherwise stop the "]#" suffix check from matching.
            reply = reply.TrimEnd();

            if (reply.Contains("localhost login:"))
            {
                bOpened = Login();

                if (bOpened == false)
                {
                    DisplayLog("login failed!\r\n");
                }
            }
            else if (reply.Length >= 2 && reply.Substring(reply.Length - 2, 2) == "]#")
            {
                bOpened = true;
            }

            if (bOpened)
            {
                DisplayLog("connected successfully.\r\n");
                ARTIK_MODE currentMode = GetMode();
                SetButton(currentMode);

                EnableButton(btnOpenPort, false);
                EnableButton(BtnApRun, true);
                EnableButton(BtnScan, true);
                EnableButton(btnClosePort, true);
            }
        }

        /// <summary>
        /// Waits a second, then sends a carriage return and reports whether SerialQuery succeeded
        /// in getting a reply with Exp.
        /// </summary>
        private bool InitArtik()
        {
            string response = "";
            System.Threading.Thread.Sleep(1000);
            if (!serialport.SerialQuery("\r", Exp, ref response))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Closing is skipped when the port is not open, but the buttons are reset either way, so
        /// the window always returns to the "open port" state.
        /// </summary>
        private void btnClosePort_Click(object sender, RoutedEventArgs e)
        {
            if (serialport.IsOpen())
            {
                serialport.Close();
            }

            EnableButton(btnOpenPort, true);
            EnableButton(btnClosePort, false);
            EnableButton(BtnSignalGenerator, false);
            EnableButton(BtnNetworkMode, false);
            tab1.IsEnabled = false;
        }

        private void tab1_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }
       
        /// <summary>
        /// STA_MODE enables the switch to signal generator and unlocks tab1. SG_MODE enables the
        /// switch to network mode and locks tab1. None touches nothing.
        /// </summary>
        private void SetButton(ARTIK_MODE mode)
        {
            if (mode == ARTIK_MODE.STA_MODE)
            {
                EnableButton(BtnSignalGenerator, true);
                EnableButton(BtnNetworkMode, false);
                Notice("Network Mode 로 동작중입니다.");
                tab1.IsEnabled = true;
            }
            else if (mode == ARTIK_MODE.SG_MODE)
            {
                EnableButton(BtnSignalGenerator, false);
                EnableButton(BtnNetworkMode, true);
                Notice("Signal Generator Mode로 동작중입니다.");
                tab1.IsEnabled = false;
            }
        }

        /// <summary>
        /// Lists /etc/wifi and, only if the wlarm tool is there, asks it for its version. The query
        /// repeats until the reply contains "version" or a message with "Not ". A version string
        /// containing "WLTEST" means the manufacturing firmware (SG_MODE); any other reply means
        /// STA_MODE.
        /// </summary>
        ARTIK_MODE GetMode()
        {
            string response = "";
            ARTIK_MODE mode = ARTIK_MODE.None;

            serialport.SerialQuery("ls /etc/wifi\r", Exp, ref response);
            DisplayLog(response);
            if (response.Contains("wlarm"))
            {
                do
                {
                    serialport.SerialQuery("/etc/wifi/wlarm ver\r", Exp, ref response);
                    DisplayLog(response);
                    // Guards against a null reply; a reply without either marker keeps the loop
                    // querying.
                    if (response != null && response.Contains("Not "))
                    {
                        break;
                    }
                } while (response != null && response.Contains("version") == false);

                if (response.Contains("WLTEST"))
                {
                    mode = ARTIK_MODE.SG_MODE;
                    DisplayLog("Signal Generator Mode\r\n");
                }
                else
                {
                    mode = ARTIK_MODE.STA_MODE;
                    DisplayLog("Network Mode\r\n");
                }
            }

            return mode;
        }

        /// <summary>
        /// The prompt shows the working directory, so "localhost wifi]#" means the shell is already
        /// in /etc/wifi. Otherwise cd is resent every 300 ms until the prompt shows it. The method
        /// only returns, always with true, once that prompt is seen.
        /// </summary>
        private bool ChangeDirectoryWifi()
        {
            string response = "";

            serialport.SerialQuery("\r", Exp, ref response);
            DisplayLog(response);
            if (response.Contains("localhost wifi]#") == false)
            {
                do
                {
                    serialport.SerialQuery("cd /etc/wifi\r", Exp, ref response);
                    DisplayLog(response);
                    Thread.Sleep(300);
                } while (response.Contains("localhost wifi]#") == false);
            }

            return true;
        }

        /// <summary>
        /// The list is cleared here on the UI thread before the scan task starts, so new results
        /// never mix with old ones.
        /// </summary>
        private void BtnScan_Click(object sender, RoutedEventArgs e)
        {
            ClearListItem();
            System.Threading.Tasks.Task.Run(() => ScanProc());
        }

        /// <summary>
        /// Runs on a thread-pool task, so UI state only changes through the Dispatcher helpers. The
        /// scan is written to a file on the board and then printed with cat, and only lines
        /// containing "SSID:" are kept. The scan button is disabled for the whole run and
        /// re-enabled at the end.
        /// </summary>
        private void ScanProc()
        {
            string response = "";
            string[] lines;

            Notice("");
            EnableButton(BtnScan, false);

            string wlanscan_result = "";

            // The interface must be up before iw can scan.
            serialport.SerialQuery("ip link set wlan0 up\r", Exp, ref response);
            DisplayLog(response);
            serialport.SerialQuery("iw wlan0 scan | grep SSID: > wlanscan_result.txt\r", Exp, ref response);
            DisplayLog(response);

            // Short pause before reading the result file written by the redirected scan command.
            System.Threading.Thread.Sleep(300);
            serialport.SerialQuery("cat wlanscan_result.txt\r", Exp, ref wlanscan_result);
            DisplayLog(wlanscan_result);

            // Console lines end in CR, so splitting on '\r' gives one scan line per entry. The LF
            // left at the start of each piece stays in the text.
            lines = wlanscan_result.Split('\r');
            foreach (string line in lines)
            {
                if (line.Contains("SSID:"))
                {
                    APItem apitem = new APItem();
                    var ssid = line.Split(':');
                    // Takes the text between the first and second colon. For example, "\tSSID:
                    // home" gives " home"; the leading space is removed by Trim in
                    // ConnectToApProc.
                    apitem.SSID = ssid[1];
                    AddListItem(apitem);
                }
            }

            if (GetListItemCount() > 0)
            {
                EnableButton(BtnConnectToAP, true);
            }

            EnableButton(BtnScan, true);
        }

        private void BtnConnectToAP_Click(object sender, RoutedEventArgs e)
        {
            ConnectToAp();
        }

        private void menuConnectAP_Click(object sender, RoutedEventArgs e)
        {
            ConnectToAp();
        }

        /// <summary>
        /// Reads the selection and password on the UI thread and passes them as values, because the
        /// background task cannot read the controls. It does nothing if the port is closed, no row
        /// is selected or the password box is empty.
        /// </summary>
        private void ConnectToAp()
        {
            if (!serialport.IsOpen()) return;

            int index = ApListView.SelectedIndex;
            if (index < 0) return;

            if (txtStaPasswd.Text == "") return;

            var item = (APItem)ApListView.Items.GetItemAt(index);
            string ssid = item.SSID;
            string pw = txtStaPasswd.Text;
            System.Threading.Tasks.Task.Run(() => ConnectToApProc(ssid, pw));
        }

        /// <summary>
        /// Writes a WPA config for the chosen SSID with wpa_passphrase and kills any running
        /// hostapd. It then restarts wpa_supplicant so it loads the new file. The link is polled up
        /// to 10 times about 300 ms apart. Once "Connected" appears, the DHCP lease is released and
        /// renewed, and the link output is parsed for the status line.
        /// </summary>
        private void ConnectToApProc(string ssid, string pw)
        {
            string response = "";
            bool connected = false;

            Notice("");
            EnableButton(BtnConnectToAP, false);
            EnableButton(BtnScan, false);
            // Both values are shell-quoted so spaces or quotes in the SSID or password reach
            // wpa_passphrase as single arguments.
            string setWpaConf = String.Format("wpa_passphrase {0} {1} > /etc/wpa_supplicant/wpa_supplicant.conf\r", ShellQuote(ssid.Trim()), ShellQuote(pw));
            serialport.SerialQuery(setWpaConf, Exp, ref response);
            DisplayLog(response);
            System.Threading.Thread.Sleep(500);
            serialport.SerialQuery("pkill hostapd\r", Exp, ref response);
            DisplayLog(response);
            serialport.SerialQuery("ifconfig wlan0 down\r", Exp, ref response);
            DisplayLog(response);

            // stop wpa_supplicant
            serialport.SerialQuery("systemctl stop wpa_supplicant\r", Exp, ref response);
            DisplayLog(response);
            System.Threading.Thread.Sleep(500);

            serialport.SerialQuery("systemctl start wpa_supplicant\r", Exp, ref response);
            DisplayLog(response);
            // Leaves the loop on the first "Connected". After the tenth try, response holds the
            // last link output, which decides the branch below.
            for (int i = 0; i < 10; i++)
            {
                serialport.SerialQuery("iw wlan0 link\r", Exp, ref response);
                DisplayLog(response);
                if (response.Contains("Connected"))
                {
                    break;
                }

                System.Threading.Thread.Sleep(300);
            }

            if (response.Contains("Connected"))
            {
                // Releasing the old lease first makes dhclient request a fresh address for the new
                // network.
                serialport.SerialQuery("dhclient wlan0 -r\r", Exp, ref response);
                DisplayLog(response);
                System.Threading.Thread.Sleep(300);

                serialport.SerialQuery("dhclient wlan0\r", Exp, ref response);
                DisplayLog(response);
                serialport.SerialQuery("iw wlan0 link\r", Exp, ref response);
                DisplayLog(response);
                System.Threading.Thread.Sleep(500);
                if (response.Contains("SSID"))
                {
                    // Parses the iw link text by fixed offsets. "Connected to " is 13 characters
                    // and a MAC address is 17, so "Connected to aa:bb:cc:dd:ee:ff" gives the MAC.
                    // The SSID is the rest of its line after "SSID:". The signal is taken after
                    // "signal: " (8 characters), so "signal: -45 dBm" gives "-45 dBm".
                    int start = response.IndexOf("Connected to");
                    int start2 = response.IndexOf("SSID");
                    int start3 = response.IndexOf("signal:");
                    string mac = response.Substring(start + 13, 17);
                    string apSsid = response.Substring(start2 + 5, response.IndexOf("\r", start2) - (start2 + 5));
                    string signal = response.Substring(start3 + 8, response.IndexOf("\r", start3) - (start3 + 8));
                    EnableButton(BtnPingTest2, true);
                    EnableButton(BtnConnectToAP, false);
                    EnableButton(BtnDisconnectFromAP, true);
                    connected = true;
                    Notice(apSsid + "에 연결되었습니다. (signal:" + signal + ", MAC:" + mac + ")");
                    serialport.SerialQuery("ifconfig wlan0\r", Exp, ref response);
                    DisplayLog(response);
                }
                else
                {
                    Notice("연결 실패");
                }
            }
            else
            {
                Notice("연결 실패");
            }

            // Leaves the connect button enabled after any failure so the user can retry.
            EnableButton(BtnConnectToAP, !connected);
            EnableButton(BtnScan, true);
        }

        /// <summary>
        /// Runs on the UI thread, so the window is unresponsive while ping -c 3 finishes on the
        /// board. The ping output goes to a file and is printed with cat. The echoed cat command is
        /// removed before the result is shown.
        /// </summary>
        private void BtnPingTest1_Click(object sender, RoutedEventArgs e)
        {
            string response = "";

            SetText(txtPingResult1, "");

            string ip = txtPingTest1.Text;

            serialport.SerialQuery("ping -c 3 " + ShellQuote(ip) + " > pingtest1.log\r", Exp, ref response);
            DisplayLog(response);

            serialport.SerialQuery("cat pingtest1.log\r", Exp, ref response);
            response = response.Replace("cat pingtest1.log\r", "");
            DisplayLog(response);

            SetText(txtPingResult1, response);
        }
        /// <summary>
        /// Same as the first ping test, but with its own target box, log file and result box. It is
        /// enabled only after ConnectToApProc joins an AP.
        /// </summary>
        private void BtnPingTest2_Click(object sender, RoutedEventArgs e)
        {
            string response = "";

            SetText(txtPingResult2, "");

            string ip = txtPingTest2.Text;

            serialport.SerialQuery("ping -c 3 " + ShellQuote(ip) + " > pingtest2.log\r", Exp, ref response);
            DisplayLog(response);

            serialport.SerialQuery("cat pingtest2.log\r", Exp, ref response);
            response = response.Replace("cat pingtest2.log\r", "");
            DisplayLog(response);

            SetText(txtPingResult2, response);
        }

        /// <summary>
        /// Takes the interface down and stops wpa_supplicant so the board does not reconnect, then
        /// re-enables connecting.
        /// </summary>
        private void BtnDisconnectFromAP_Click(object sender, RoutedEventArgs e)
        {
            string response = "";

            serialport.SerialQuery("ifconfig wlan0 down\r", Exp, ref response);
            DisplayLog(response);
            serialport.SerialQuery("systemctl stop wpa_supplicant\r", Exp, ref response);
            DisplayLog(response);

            EnableButton(BtnDisconnectFromAP, false);
            EnableButton(BtnPingTest2, false);
            EnableButton(BtnConnectToAP, true);            
        }

        /// <summary>
        /// Builds the hostapd and dnsmasq config commands from the form on the UI thread, then
        /// hands them to StartAP on a task. hw_mode is "a" for the 5 GHz radio button and "b"
        /// otherwise. It returns silently if neither band is checked, and stops with a notice if
        /// any field is empty or the passphrase is shorter than 8 characters.
        /// </summary>
        private void BtnApRun_Click(object sender, RoutedEventArgs e)
        {
            string ip = txtApIP.Text;
            var band = (rbApBand5G.IsChecked == true) ? "a" : "b";
            var channel = txtApChannel.Text;
            var ssid = txtApSsid.Text;
            var passwd = txtApPassword.Text;
            var range1 = txtDhcpRange1.Text;
            var range2 = txtDhcpRange2.Text;

            if (rbApBand24G.IsChecked == false && rbApBand5G.IsChecked == false)
            {
                return;
            }

            if (txtApChannel.Text == "" || txtApSsid.Text == "" || txtApPassword.Text == "" || txtApIP.Text == "" || txtDhcpRange1.Text == "" || txtDhcpRange2.Text == "")
            {
                Notice("항목을 모두 입력하세요.");
                return;
            }

            if (passwd.Length < 8)
            {
                Notice("암호는 8자리 이상이어야 합니다");
                return;
            }

            // The whole config text is quoted as a single argument, so SSID or password characters
            // are written literally instead of being interpreted by the shell or as escapes. The
            // newlines are real line breaks in the C# string.
            string set_hostapd = "printf '%s\\n' " + ShellQuote("interface=wlan0\ndriver=nl80211\nssid="
                                + ssid
                                + "\nhw_mode=" + band + "\nchannel=" + channel
                                + "\nignore_broadcast_ssid=0\nauth_algs=1\nwpa=2\nwpa_passphrase="
                                + passwd
                                + "\nwpa_pairwise=TKIP\nrsn_pairwise=CCMP")
                                + " > /etc/hostapd/hostapd.conf\r";

            string set_dnsmasq = "printf '%s\\n' " + ShellQuote("bind-interfaces\ndhcp-range="
                                + range1 + "," + range2)
                                + " > /etc/dnsmasq.conf\r";

            System.Threading.Tasks.Task.Run(() => StartAP(set_hostapd, set_dnsmasq, ip));
        }

        /// <summary>
        /// Runs on a task. It takes wlan0 down and disables connman if its status shows "running",
        /// then stops a running wpa_supplicant. Any old hostapd and dnsmasq are killed, both
        /// configs are written and printed back for the log, and wlan0 is given the AP address.
        /// dnsmasq starts before hostapd, which runs in the background with -B.
        /// </summary>
        private void StartAP(string set_hostapd, string set_dnsmasq, string ip)
        {
            string response = "";

            Notice("");
            EnableButton(BtnApRun, false);

            serialport.SerialQuery("ifconfig wlan0 down\r", Exp, ref response);
            DisplayLog(response);
            System.Threading.Thread.Sleep(300);

            // Status output is sent to a file and read back with cat, so the "running" check looks
            // at the whole status text.
            serialport.SerialQuery("systemctl status connman > connmanstatus.txt\r", Exp, ref response);
            DisplayLog(response);
            System.Threading.Thread.Sleep(300);
            serialport.SerialQuery("cat connmanstatus.txt\r", Exp, ref response);
            DisplayLog(response);
            if (response.Contains("running"))
            {
                serialport.SerialQuery("systemctl disable connman\r", Exp, ref response);
                DisplayLog(response);
                System.Threading.Thread.Sleep(300);
            }

            // stop wpa_supplicant
            serialport.SerialQuery("systemctl status wpa_supplicant > wpa_suppstatus.txt\r", Exp, ref response);
            DisplayLog(response);
            System.Threading.Thread.Sleep(300);
            serialport.SerialQuery("cat wpa_suppstatus.txt\r", Exp, ref response);
            DisplayLog(response);
            if (response.Contains("running"))
            {
                serialport.SerialQuery("systemctl stop wpa_supplicant\r", Exp, ref response);
                DisplayLog(response);
                System.Threading.Thread.Sleep(300);
            }

            // stop previous hostapd, dnsmasq
            serialport.SerialQuery("pkill hostapd\r", Exp, ref response);
            DisplayLog(response);
            serialport.SerialQuery("pkill dnsmasq\r", Exp, ref response);
            DisplayLog(response);

            // set hostapd.conf
            serialport.SerialQuery(set_hostapd, Exp, ref response);
            DisplayLog(response);
            serialport.SerialQuery("cat /etc/hostapd/hostapd.conf\r", Exp, ref response);
            DisplayLog(response);

            // set dnsmasq.conf
            serialport.SerialQuery(set_dnsmasq, Exp, ref response);
            DisplayLog(response);
            serialport.SerialQuery("cat /etc/dnsmasq.conf\r", Exp, ref response);
            DisplayLog(response);

            // set ifconfig
            serialport.SerialQuery("ifconfig wlan0 " + ShellQuote(ip) + " up\r", Exp, ref response);
            DisplayLog(response);

            // setup dnsmasq process
            serialport.SerialQuery("dnsmasq -C /etc/dnsmasq.conf\r", Exp, ref response);
            DisplayLog(response);

            // setup hostapd.conf
            serialport.SerialQuery("hostapd /etc/hostapd/hostapd.conf -B\r", Exp, ref response);
            DisplayLog(response);
            // Success is judged only by hostapd's "wlan0: AP-ENABLED" line appearing in the reply
            // to its start command. On failure only the run button is re-enabled.
            if (response.Contains("wlan0: AP-ENABLED"))
            {
                Notice("AP-ENABLED");
                EnableButton(BtnApStop, true);
                EnableButton(BtnPingTest1, true);
            }
            else
            {
                Notice("Run AP failed!");
                EnableButton(BtnApRun, true);
            }
        }

        /// <summary>
        /// Kills hostapd and takes wlan0 down, then swaps the stop and run buttons.
        /// </summary>
        private void BtnApStop_Click(object sender, RoutedEventArgs e)
        {
            string response = "";

            serialport.SerialQuery("pkill hostapd\r", Exp, ref response);
            DisplayLog(response);
            System.Threading.Thread.Sleep(300);

            serialport.SerialQuery("ifconfig wlan0 down\r", Exp, ref response);
            DisplayLog(response);

            EnableButton(BtnApStop, false);
            EnableButton(BtnApRun, true);
        }

        /// <summary>
        /// Switches from signal generator to network firmware. It only proceeds when GetMode
        /// reports SG_MODE and the user confirms the reboot prompt. Inside /etc/wifi it replaces
        /// fw.bin with the STA firmware, reboots, and closes the port once the console goes quiet.
        /// This runs on the UI thread, so the window blocks until the drain loop ends.
        /// </summary>
        private void BtnNetworkMode_Click(object sender, RoutedEventArgs e)
        {
            string response = "";

            if (!serialport.IsOpen()) return;

            ARTIK_MODE currentMode = GetMode();
            if (currentMode != ARTIK_MODE.SG_MODE) return;

            if (BkMessageBox.ShowDialog("모드 변경시 보드 리부팅이 필요합니다. 진행하시겠습니까?", BkMessageBox.MessageBoxButtonType.YesNo) == false) return;

            if (ChangeDirectoryWifi() == false)
            {
                DisplayLog("Failed to change directory !\b\n");
                return;
            }

            // remove firmware
            do
            {
                // Repeats until rm prints a message starting with "rm: ", such as the one it gives
                // once fw.bin no longer exists. "yes |" answers any confirmation prompt.
                serialport.SerialQuery("yes | rm fw.bin\r", Exp, ref response);
                DisplayLog(response);
            } while (response.Contains("rm: ") == false);

            // copy STA mode firmware (supports network)
            serialport.SerialQuery("yes | cp 43455c0_sta.bin fw.bin\r", Exp, ref response);
            DisplayLog(response);

            // reboot
            serialport.Send("reboot\r");

            // Reads boot output every 300 ms and stops at the first empty read. The port is only
            // closed once the console has gone quiet.
            do
            {
                response = serialport.ReadExisting();
                DisplayLog(response);
                System.Threading.Thread.Sleep(300);
            } while (response != "");


            serialport.Close();

            EnableButton(btnOpenPort, true);
            EnableButton(btnClosePort, false);
            EnableButton(BtnNetworkMode, false);
            Notice("");
            tab1.IsEnabled = false;
        }

        /// <summary>
        /// Mirror of the network-mode switch that installs the manufacturing firmware instead. It
        /// proceeds from any mode except SG_MODE, including None, and pauses between steps before
        /// rebooting.
        /// </summary>
        private void BtnSignalGenerator_Click(object sender, RoutedEventArgs e)
        {
            string response = "";

            if (!serialport.IsOpen()) return;

            ARTIK_MODE currentMode = GetMode();
            if (currentMode == ARTIK_MODE.SG_MODE)
            {
                DisplayLog("Signal Generator Mode\r\n");
                return;
            }

            if (BkMessageBox.ShowDialog("모드 변경시 보드 리부팅이 필요합니다. 진행하시겠습니까?", BkMessageBox.MessageBoxButtonType.YesNo) == false) return;

            if (ChangeDirectoryWifi() == false)
            {
                DisplayLog("Failed to change directory !\b\n");
                return;
            }

            // remove firmware
            do
            {
                serialport.SerialQuery("yes | rm fw.bin\r", Exp, ref response);
                DisplayLog(response);
                System.Threading.Thread.Sleep(500);
            } while (response.Contains("rm: ") == false);

            // copy MAKE MODE firmware
            serialport.SerialQuery("yes | cp 43455c0_mfg.bin fw.bin\r", Exp, ref response);
            DisplayLog(response);
            System.Threading.Thread.Sleep(300);

            // reboot
            serialport.Send("reboot\r");

            do
            {
                response = serialport.ReadExisting();
                DisplayLog(response);
                System.Threading.Thread.Sleep(300);
            } while (response != "");

            serialport.Close();

            EnableButton(btnOpenPort, true);
            EnableButton(btnClosePort, false);
            EnableButton(BtnSignalGenerator, false);
            Notice("");
            tab1.IsEnabled = false;
        }

        /// <summary>
        /// Releases the port when the window closes so other programs can open it.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (serialport.IsOpen())
            {
                serialport.Close();
            }
        }

        /// <summary>
        /// Shows the restore caption button while maximized and the maximize button otherwise,
        /// since the window draws its own caption buttons.
        /// </summary>
        private void Window_StateChanged(object sender, EventArgs e)
        {
            if (this.WindowState == WindowState.Maximized)
            {
                this.RestoreWindow.Visibility = Visibility.Visible;
                this.MaximizeWindow.Visibility = Visibility.Collapsed;
            }
            else
            {
                this.RestoreWindow.Visibility = Visibility.Collapsed;
                this.MaximizeWindow.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// All the caption commands are always allowed.
        /// </summary>
        private void CommandBinding_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        private void CommandBinding_Minimize(object sender, ExecutedRoutedEventArgs e)
        {
            SystemCommands.MinimizeWindow(this);
        }
        private void CommandBinding_Maximize(object sender, ExecutedRoutedEventArgs e)
        {
            SystemCommands.MaximizeWindow(this);
        }
        private void CommandBinding_Restore(object sender, ExecutedRoutedEventArgs e)
        {
            SystemCommands.RestoreWindow(this);
        }
        private void CommandBinding_Close(object sender, ExecutedRoutedEventArgs e)
        {
            SystemCommands.CloseWindow(this);
        }
    }
}
