/*
 * Lists serial ports and firmware versions fetched from a web API, downloads the chosen hex file
 * into the temp folder, and keeps one open serial port in CurrentPort for all commands. A scan
 * sends a command, and SerialPort_Received parses the reply into which of five ring slots are
 * occupied, stored in ringsOnHubIndexes. UploadFirmware works on one slot: it sends two commands,
 * closes the port, runs avrdude from the app folder against the same port and hex file, reopens
 * the port and sets that slot's label. Serial input and uploader output are appended to log.txt in
 * the temp folder, and unhandled exceptions are sent to elmah.io.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using SolnoVan.ApiManager;
using SolnoVan.Dtos;
using ZylSoft.Serial;
using Elmah.Io.Client;
using System.Windows.Threading;

namespace SolnoVan
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Assigned to SerialPort.UnlockKey in Window_ContentRendered, before the first port object
        /// is built.
        /// </summary>
        public const string serialPortUnlockKey = "YOUR_ZYLSERIALPORT_UNLOCK_KEY";
        /// <summary>
        /// The trailing spaces are part of the label content; ShowRingLabelsOnUi compares label
        /// content with successText to decide which labels stay visible.
        /// </summary>
        public const string successText = "Success   ";
        public const string errorText = "Error   ";
        public const string loadingText = "Updating";
        /// <summary>
        /// Appended to the window title and compared with the version the API reports as latest;
        /// only a strictly greater API value shows the download link and prompt.
        /// </summary>
        public const decimal appVerison = 2m;

        public const string CalreRexBaseApi = "https://appapi.vendor.example";

        /// <summary>
        /// Set by the scan button and cleared by the next short scan reply; only while it is set
        /// does a reply redraw the ring images.
        /// </summary>
        public bool Scanning { get; set; }
        /// <summary>
        /// Path of the hex file handed to avrdude; each version download overwrites it with the new
        /// file's path.
        /// </summary>
        public string LocalHexFileName { get; set; }
        /// <summary>
        /// Set by OutputHandler when uploader output contains "verification error"; UploadFirmware
        /// resets it before each run and reads it after the process exits.
        /// </summary>
        public bool VerificationError = false;

        /// <summary>
        /// The single port used by every command; OpenPortAndAddToList replaces it with a new
        /// object each time it runs.
        /// </summary>
        public SerialPort CurrentPort { get; set; }
        /// <summary>
        /// Ring numbers 1 to 5 from the last scan reply. This stays null until the first reply
        /// arrives, and UploadFirmwareToAllOnHub reads null as "no scan yet".
        /// </summary>
        public List<int> ringsOnHubIndexes { get; set; }
        public List<int> ringsNotOnHubIndexes { get; set; }

        /// <summary>
        /// Lets the first versionsComboBox selection change pass without a "Version changed" box;
        /// that change can come from the SelectedIndex set during Window_ContentRendered.
        /// </summary>
        public bool AtStart = true;

        private IElmahioAPI logger;

        /// <summary>
        /// Signature for marshalling UI updates through Dispatcher.Invoke; the string carries a
        /// ring number as text, or is ignored.
        /// </summary>
        private delegate void UpdateUiTextDelegate(string text);

        public MainWindow()
        {
            this.InitializeComponent();

            // The three handlers below route crashes from background threads, unobserved task
            // faults and UI-thread exceptions into LogException.
            logger = ElmahioAPI.Create("YOUR_ELMAHIO_API_KEY");
            // Add global exception handling
            AppDomain.CurrentDomain.UnhandledException += (sender, args) =>
            {
                // ExceptionObject is typed as object, so a thrown value that is not an Exception
                // arrives here as null.
                LogException(args.ExceptionObject as Exception);
            };

            TaskScheduler.UnobservedTaskException += (sender, args) =>
            {
                LogException(args.Exception);
            };

            // Logs only when no debugger is attached; Handled is left false, so the exception
            // still propagates after it is logged.
            Dispatcher.UnhandledException += (sender, args) =>
            {
                if (!Debugger.IsAttached)
                {
                    LogException(args.Exception);
                }
            };
        }

        private void LogException(Exception exception)
        {
            // GetBaseException walks InnerException down to the innermost one, which supplies the
            // title, type and source, while Detail keeps the full chain from the outer exception.
            var error = exception.GetBaseException();

            // Log to elmah.io using the Elmah.Io.Client NuGet package
            logger.Messages.Create("YOUR_ELMAHIO_LOG_ID", new CreateMessage
            {
                DateTime = DateTime.UtcNow,
                Detail = exception?.ToString(),
                Type = error?.GetType().FullName,
                Title = error?.Message ?? "An error occurred",
                Data = exception.ToDataList(),
                Severity = Elmah.Io.Client.Severity.Error.ToString(),
                Source = error?.Source,
                User = System.Security.Principal.WindowsIdentity.GetCurrent().Name
            });
        }

        private void Window_Loaded(object sender, RoutedEventArgs eventArgs)
        {
        }

        private void Window_ContentRendered(object sender, EventArgs eventArgs)
        {
            // With appVerison 2 the title gains " v2".
            this.Title += " v" + appVerison.ToString();
            // Set before GetExistingCommPortNames and before any port is opened.
            SerialPort.UnlockKey = serialPortUnlockKey;

            var ports = SerialPort.GetExistingCommPortNames();
            foreach (string port in ports)
            {
                // Contains skips names already in the list, so running this again adds only new
                // ports.
                if (!portsComboBox.Items.Contains(port))
                    portsComboBox.Items.Add(port);
            }

            ApiManager.ApiManager apiManager = new ApiManager.ApiManager();
            List<FirmwareDto> versions = apiManager.GetFirmwareVersionsList();

            // A null list means the API call failed. Returning here leaves the version list empty,
            // LocalHexFileName null and the app-version check skipped.
            if (versions == null)
            {
                MessageBox.Show("Api not avalible, check internet connection and restart the app!");
                return;
            }

            // Newest version first, and within one version non-release before release because
            // false sorts before true. For example, (3, false), (2, true), (3, true) becomes (3,
            // false), (3, true), (2, true).
            versions = versions.OrderByDescending(e => e.Version).ThenBy(e => e.Relese).ToList();


            versionsComboBox.SelectedValuePath = "Version";
            versionsComboBox.DisplayMemberPath = "Name";
            foreach (var version in versions)
            {
                versionsComboBox.Items.Add(version);
            }

            if (versions.Count > 0)
            {
                // Picks the same entry the loop below selects: the first release in sorted order,
                // else the first item. In the example above that is index 1.
                FirmwareDto firmwareDto = versions.Where(e => e.Relese).FirstOrDefault() ?? versions[0];
                bool foundRelese = false;
                for (int i = 0; i < versions.Count; i++)
                {
                    if (versions[i].Relese)
                    {
                        // Setting SelectedIndex raises the combo box's SelectionChanged event;
                        // versionsComboBox_SelectionChanged clears AtStart on its first run, so
                        // this automatic choice shows no message.
                        versionsComboBox.SelectedIndex = i;
                        foundRelese = true;
                        break;
                    }
                }

                if (!foundRelese)
                    versionsComboBox.SelectedIndex = 0;

                //Download hex file for the firmware in temp folder
                LocalHexFileName = Path.Combine(Path.GetTempPath(), "v" + firmwareDto.Version.ToString() + ".hex");
                using (var client = new WebClient())
                {
                    client.DownloadFile(firmwareDto.Link, LocalHexFileName);
                }
            }

            // A null result makes the lifted comparison false, so a failed call shows neither the
            // link nor the prompt.
            if (apiManager.GetLatestAppVerison()?.Version > appVerison)
            {
                NewVersionLink.Visibility = Visibility.Visible;
                MessageBoxResult res = MessageBox.Show("New version of the app is avalible, go to download page now?", "New version avalible", MessageBoxButton.YesNo);
                if (res == MessageBoxResult.Yes)
                {
                    Process.Start("https://upgrade.vendor.example/uploader");
                }
            }
        }

        /// <summary>
        /// Builds a port object fixed at 9600 baud, 8 data bits, no parity and 1 stop bit, hooks
        /// the event handlers, opens it and makes it CurrentPort. The previous CurrentPort is not
        /// closed here, so callers close it first. Success is judged afterward through IsConnected.
        /// </summary>
        private void OpenPortAndAddToList(string portname)
        {
            SerialPort port = new SerialPort();

            port.AutoReconnect = true;
            port.AutoReceive = true;

            // The library's enum value and the raw name are both set; the raw name is what the
            // reconnect after flashing and the avrdude -P argument read back.
            port.Port = SerialPort.StringToSerialCommPort(portname);
            port.CustomPortName = portname;

            port.BaudRate = SerialBaudRate.Bps_9600; // All standard baud rates are available
            port.CustomBaudRate = 9600;
            port.DataWidth = SerialDataWidth.Data8Bits;
            port.ParityBits = SerialParityBits.Parity_None;
            port.StopBits = SerialStopBits.StopBit_1;

            port.Received += SerialPort_Received; // New serial datagram received

            port.Connected += SerialPort_Connected;
            port.Disconnected += SerialPort_Disconnected;
            port.Faulted += SerialPort_Faulted;
            port.LogDateTime = true; // Enable logging date and time (unnecessary overhead performance-wise)

            port.LogInput = false;
            // One log file per day and port, named from today's date in yyyy-MM-dd form and the
            // port name.
            port.LogFile = Path.Combine(Path.GetTempPath(), DateTime.Now.ToString("yyyy-MM-dd") + " - " + portname + ".txt");

            port.Open();

            CurrentPort = port;
        }

        private void CloseCurrentPort()
        {
            // Unlike BtnDisconnect_Click, this has no null check, so it throws if no port was ever
            // opened.
            CurrentPort.Close();
        }

        // Called when the serial port faults with the serial port as a parameter
        private void SerialPort_Faulted(object sender, ConnectionEventArgs e)
        {
        }

        // Called when disconnecting from the serial port with the serial port as a parameter
        private void SerialPort_Disconnected(object sender, ConnectionEventArgs e)
        {
        }

        // Called when connecting to the serial port with the serial port as a parameter
        private void SerialPort_Connected(object sender, ConnectionEventArgs e)
        {
            // sender is the SerialPort that raised the event, so the same handler serves every
            // port object created.
            SerialPort sp = (SerialPort)sender;
            Console.WriteLine("Connected " + sp.CustomPortName);
        }

        private void SendCommandToPort(string command)
        {
            // Commands to a missing or disconnected port are dropped silently, without a message.
            if (CurrentPort != null && CurrentPort.IsConnected())
            {
                // Each command ends with a newline; for example, "$L" goes out as "$L\n".
                CurrentPort.SendAsciiString(command + "\n");
            }
        }

        /// <summary>
        /// Parses one received datagram. A short scan reply is "!S" followed by five characters,
        /// one per ring. Any character other than '0' marks that ring as present. Every datagram,
        /// scan reply or not, is appended to log.txt.
        /// </summary>
        private void SerialPort_Received(object sender, DataEventArgs e)
        {
            try
            {
                string receivedData = ((SerialPort)sender).LastDataReceived;
                // Data shorter than two characters throws on indexing, and a scan reply shorter
                // than seven fails in Substring. Both land in the outer catch, so that datagram is
                // not written to the log.
                if (receivedData[0] == '!' && receivedData[1] == 'S') //short scan data received
                {
                    // For "!S10110" this takes "10110", giving rings on hub [1, 3, 4] and rings
                    // not on hub [2, 5].
                    string scannData = receivedData.Substring(2, 5);
                    List<int> ringsOnHub = new List<int>();
                    List<int> ringsNotOnHub = new List<int>();
                    for (int i = 0; i < 5; i++)
                    {
                        if (scannData[i] != '0')
                            ringsOnHub.Add(i + 1);
                        else
                            ringsNotOnHub.Add(i + 1);
                    }
                    // The lists are replaced on every scan reply, even when no scan was requested,
                    // so a later upload uses the most recent reply.
                    ringsOnHubIndexes = ringsOnHub;
                    ringsNotOnHubIndexes = ringsNotOnHub;
                    if (Scanning)
                    {
                        // Invoke runs the delegate on the UI thread and blocks this thread until
                        // it finishes, so Scanning is cleared only after the images are redrawn.
                        Dispatcher.Invoke(DispatcherPriority.Send, new UpdateUiTextDelegate(HideScannRingsLabel), "");
                        Dispatcher.Invoke(DispatcherPriority.Send, new UpdateUiTextDelegate(ShowRingsOnUi), "");
                        Scanning = false;
                    }
                }
                try
                {
                    // The inner catch keeps a failed log write from reaching the outer handler
                    // after the UI has already been updated.
                    using (StreamWriter w = File.AppendText(Path.Combine(Path.GetTempPath(), "log.txt")))
                    {
                        w.Write(receivedData);
                    }
                }
                catch (Exception) { }
            }
            catch (Exception x)
            {
                Console.WriteLine(x.Message);
            }
        }

        /// <summary>
        /// Hides the images of absent rings, then shows those of present ones; numbers outside 1 to
        /// 5 match no image and are ignored.
        /// </summary>
        private void ShowRingsOnUi(string text)
        {
            foreach (int index in ringsNotOnHubIndexes)
            {
                if (index == 1)
                    ImageRing1.Visibility = Visibility.Hidden;
                if (index == 2)
                    ImageRing2.Visibility = Visibility.Hidden;
                if (index == 3)
                    ImageRing3.Visibility = Visibility.Hidden;
                if (index == 4)
                    ImageRing4.Visibility = Visibility.Hidden;
                if (index == 5)
                    ImageRing5.Visibility = Visibility.Hidden;
            }
            foreach (int index in ringsOnHubIndexes)
            {
                if (index == 1)
                    ImageRing1.Visibility = Visibility.Visible;
                if (index == 2)
                    ImageRing2.Visibility = Visibility.Visible;
                if (index == 3)
                    ImageRing3.Visibility = Visibility.Visible;
                if (index == 4)
                    ImageRing4.Visibility = Visibility.Visible;
                if (index == 5)
                    ImageRing5.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// int.Parse throws on text that is not a number; callers pass ring numbers produced by
        /// int.ToString.
        /// </summary>
        private void ShowRingLabelsOnUiDone(string text)
        {
            int index = int.Parse(text);
            if (index == 1)
            {
                LabelRing1.Content = successText;
                LabelRing1.Visibility = Visibility.Visible;
            }
            if (index == 2)
            {
                LabelRing2.Content = successText;
                LabelRing2.Visibility = Visibility.Visible;
            }
            if (index == 3)
            {
                LabelRing3.Content = successText;
                LabelRing3.Visibility = Visibility.Visible;
            }
            if (index == 4)
            {
                LabelRing4.Content = successText;
                LabelRing4.Visibility = Visibility.Visible;
            }
            if (index == 5)
            {
                LabelRing5.Content = successText;
                LabelRing5.Visibility = Visibility.Visible;
            }
        }

        private void ShowRingLabelsOnUiError(string text)
        {
            int index = int.Parse(text);
            if (index == 1)
            {
                LabelRing1.Content = errorText;
                LabelRing1.Visibility = Visibility.Visible;
            }
            if (index == 2)
            {
                LabelRing2.Content = errorText;
                LabelRing2.Visibility = Visibility.Visible;
            }
            if (index == 3)
            {
                LabelRing3.Content = errorText;
                LabelRing3.Visibility = Visibility.Visible;
            }
            if (index == 4)
            {
                LabelRing4.Content = errorText;
                LabelRing4.Visibility = Visibility.Visible;
            }
            if (index == 5)
            {
                LabelRing5.Content = errorText;
                LabelRing5.Visibility = Visibility.Visible;
            }
        }

        private void HideScannRingsLabel(string text)
        {
            LabelScanningHub.Visibility = Visibility.Hidden;
        }

        private void ShowScannRingsLabel(string text)
        {
            LabelScanningHub.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Hides all five status labels and resets their text to loadingText, which also clears the
        /// successText that ShowRingLabelsOnUi would otherwise keep visible.
        /// </summary>
        private void ShowRingLabelsOnUiReset(string text)
        {
            LabelRing1.Visibility = Visibility.Hidden;
            LabelRing2.Visibility = Visibility.Hidden;
            LabelRing3.Visibility = Visibility.Hidden;
            LabelRing4.Visibility = Visibility.Hidden;
            LabelRing5.Visibility = Visibility.Hidden;

            LabelRing1.Content = loadingText;
            LabelRing2.Content = loadingText;
            LabelRing3.Content = loadingText;
            LabelRing4.Content = loadingText;
            LabelRing5.Content = loadingText;
        }

        private void ShowRingsOnUiReset(string text)
        {
            ImageRing1.Visibility = Visibility.Hidden;
            ImageRing2.Visibility = Visibility.Hidden;
            ImageRing3.Visibility = Visibility.Hidden;
            ImageRing4.Visibility = Visibility.Hidden;
            ImageRing5.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Keeps earlier successes on screen and hides every other label, then shows "Updating" for
        /// the given ring. When called with "0", no label matches, so it only hides the unfinished
        /// labels.
        /// </summary>
        private void ShowRingLabelsOnUi(string text)
        {
            int index = int.Parse(text);
            if (LabelRing1.Content != successText)
                LabelRing1.Visibility = Visibility.Hidden;
            if (LabelRing2.Content != successText)
                LabelRing2.Visibility = Visibility.Hidden;
            if (LabelRing3.Content != successText)
                LabelRing3.Visibility = Visibility.Hidden;
            if (LabelRing4.Content != successText)
                LabelRing4.Visibility = Visibility.Hidden;
            if (LabelRing5.Content != successText)
                LabelRing5.Visibility = Visibility.Hidden;

            if (index == 1)
            {
                LabelRing1.Content = loadingText;
                LabelRing1.Visibility = Visibility.Visible;
            }
            if (index == 2)
            {
                LabelRing2.Content = loadingText;
                LabelRing2.Visibility = Visibility.Visible;
            }
            if (index == 3)
            {
                LabelRing3.Content = loadingText;
                LabelRing3.Visibility = Visibility.Visible;
            }
            if (index == 4)
            {
                LabelRing4.Content = loadingText;
                LabelRing4.Visibility = Visibility.Visible;
            }
            if (index == 5)
            {
                LabelRing5.Content = loadingText;
                LabelRing5.Visibility = Visibility.Visible;
            }
        }

        private void BtnConnect_Click(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrEmpty(portsComboBox.SelectedItem?.ToString()))
            {
                OpenPortAndAddToList(portsComboBox.SelectedItem.ToString());
            }
        }

        private void BtnDisconnect_Click(object sender, RoutedEventArgs e)
        {
            CurrentPort?.Close();
        }

        /// <summary>
        /// A scan first clears the labels and images and shows the scanning label; the reply
        /// handler later hides that label and draws the images.
        /// </summary>
        private void BtnScanRings_Click(object sender, RoutedEventArgs e)
        {
            if (CurrentPort != null && CurrentPort.IsConnected())
            {
                Scanning = true;
                
                Dispatcher.Invoke(DispatcherPriority.Send, new UpdateUiTextDelegate(ShowRingLabelsOnUiReset), "");
                Dispatcher.Invoke(DispatcherPriority.Send, new UpdateUiTextDelegate(ShowRingsOnUiReset), "");
                Dispatcher.Invoke(DispatcherPriority.Send, new UpdateUiTextDelegate(ShowScannRingsLabel), "");

                // The reply is not awaited here. It is picked up in SerialPort_Received, which
                // completes the scan because Scanning is set.
                SendCommandToPort("$L");
            }
            else
            {
                MessageBox.Show("Port not opened", "Error");
            }
        }

        /// <summary>
        /// Flashes the rings from the last scan one after another and stops at the first failure.
        /// Each per-ring success box is suppressed, and one summary box is shown instead.
        /// </summary>
        public async Task UploadFirmwareToAllOnHub()
        {
            if (CurrentPort != null && CurrentPort.IsConnected())
            {
                List<int> indexes = ringsOnHubIndexes;
                bool allSuccess = true;

                if (indexes == null)
                {
                    MessageBox.Show("Scan rings first", "Error");
                    return;
                }

                Dispatcher.Invoke(DispatcherPriority.Send, new UpdateUiTextDelegate(ShowRingLabelsOnUiReset), "");

                // An empty list skips the loop, so allSuccess stays true and "All rings updated"
                // is shown with nothing flashed.
                foreach (int index in indexes)
                {
                    bool success = await UploadFirmware(index, false);
                    if (!success)
                    {
                        allSuccess = false;
                        break;
                    }
                }

                if (allSuccess)
                    MessageBox.Show("All rings updated", "Success");
                else
                    MessageBox.Show("There was an error uploading firmware to at least one ring", "Error");
            }
            else
            {
                MessageBox.Show("Port not opened", "Error");
            }
        }

        /// <summary>
        /// Handles both stdout and stderr of the uploader. Each line is appended to the shared
        /// log.txt. Data is null when a stream closes, which writes an empty line and never sets
        /// the flag.
        /// </summary>
        private void OutputHandler(object sendingProcess, DataReceivedEventArgs outLine)
        {
            try
            {
                using (StreamWriter w = File.AppendText(Path.Combine(Path.GetTempPath(), "log.txt")))
                {
                    w.Write(outLine.Data + Environment.NewLine);
                }
                // The match is case-sensitive and is on a substring anywhere in the line.
                if(outLine.Data != null && outLine.Data.Contains("verification error"))
                {
                    VerificationError = true;
                }
            }
            catch (Exception)
            {
                //no need to handle
            }
        }

        /// <summary>
        /// Returns false only when no port object exists or the uploader fails without a
        /// verification-error line. When showDoneMessage is false, only the success box is
        /// suppressed; the error box still appears.
        /// </summary>
        public async Task<bool> UploadFirmware(int index, bool showDoneMessage = true)
        {
            bool success = true;

            if (CurrentPort == null)
            {
                MessageBox.Show("Port not opened", "Error");
                return false;
            }

            VerificationError = false;

            //switch ring to bootloader mode
            string command = "$O" + index.ToString() + "1";
            // For ring 3 this sends "$O31", then "$P3" a second later; each one-second pause gives
            // the ring time to act before the next step.
            SendCommandToPort(command);

            await Task.Delay(1000);

            string navigateToProgrammXCommand = "$P" + index.ToString();
            SendCommandToPort(navigateToProgrammXCommand);

            await Task.Delay(1000);

            // Marks this ring as "Updating" while leaving earlier successes visible.
            Dispatcher.Invoke(DispatcherPriority.Send, new UpdateUiTextDelegate(ShowRingLabelsOnUi), index.ToString());

            // The port is closed so avrdude can open the same COM port, because a serial port
            // accepts only one open handle at a time on Windows. CustomPortName is still readable
            // on the closed object.
            CurrentPort.Close();

            await Task.Delay(1000);

            Process proc = new Process();
            proc.StartInfo.FileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"ArduinoUploader\avrdude.exe");
            proc.StartInfo.WorkingDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ArduinoUploader");
            // With port COM4 and a hex path P, this adds "-PCOM4 -b57600 -D "-Uflash:w:P:i"". The
            // quotes keep a hex path that contains spaces as one argument.
            proc.StartInfo.Arguments = "-Cavrdude.conf -v -patmega328p -carduino -P" + CurrentPort.CustomPortName + " -b57600 -D \"-Uflash:w:" + LocalHexFileName + ":i\"";
            proc.StartInfo.UseShellExecute = false;
            proc.StartInfo.RedirectStandardOutput = true;
            proc.StartInfo.RedirectStandardError = true;
            proc.StartInfo.CreateNoWindow = true;
            proc.OutputDataReceived += new DataReceivedEventHandler(OutputHandler);
            proc.ErrorDataReceived += new DataReceivedEventHandler(OutputHandler);
            // Asynchronous reading must start after Start, and both redirected streams must be
            // drained; otherwise a full pipe can stall the process.
            proc.Start();

            //for passing verification error 
            proc.BeginOutputReadLine();
            proc.BeginErrorReadLine();

            // Waits at most 100,000 ms, which is 100 seconds, and then kills the process.
            if (!proc.WaitForExit(100000))
            {
                proc.Kill();
            }
            // The parameterless WaitForExit also waits for the asynchronous output handlers to
            // finish, so VerificationError is final when it is checked below.
            proc.WaitForExit();

            // Exit code 0 counts as success. A nonzero code is also reported as done when the
            // output contained "verification error". Any other nonzero code, including the one
            // left after a kill, counts as failure.
            if (proc.ExitCode == 0)
            {
                if (showDoneMessage)
                    MessageBox.Show("Done flashing", "Success");
            }
            else if (this.VerificationError)
            {
                if (showDoneMessage)
                    MessageBox.Show("Done flashing", "Success");
            }
            else
            {
                success = false;
                MessageBox.Show("Error while updating firmware. Open log to view details", "Error");
            }
            proc.Dispose();

            await Task.Delay(200);
            // The name is read from the closed port object before this call replaces CurrentPort
            // with a freshly opened one.
            OpenPortAndAddToList(CurrentPort.CustomPortName);
            await Task.Delay(1000);

            SendCommandToPort("#z");
            await Task.Delay(200);

            // Hides the "Updating" label, then marks the ring with successText or errorText; a
            // success label survives later ShowRingLabelsOnUi calls.
            Dispatcher.Invoke(DispatcherPriority.Send, new UpdateUiTextDelegate(ShowRingLabelsOnUi), "0");
            if (success)
                Dispatcher.Invoke(DispatcherPriority.Send, new UpdateUiTextDelegate(ShowRingLabelsOnUiDone), index.ToString());
            else
                Dispatcher.Invoke(DispatcherPriority.Send, new UpdateUiTextDelegate(ShowRingLabelsOnUiError), index.ToString());
            return success;
        }

        private void BtnUploadFirmware_Click(object sender, RoutedEventArgs e)
        {
            // The task is not awaited. After each await, the work resumes on the UI thread through
            // WPF's synchronization context, and an exception in the task goes unobserved by this
            // handler.
            UploadFirmwareToAllOnHub();
        }

        private void BtnFlashRing1_Click(object sender, RoutedEventArgs e)
        {
            // Flashes only ring 1 and shows its own result box; it does not check whether a scan
            // found the ring.
            UploadFirmware(1);
        }

        private void BtnFlashRing2_Click(object sender, RoutedEventArgs e)
        {
            UploadFirmware(2);
        }

        private void BtnFlashRing3_Click(object sender, RoutedEventArgs e)
        {
            UploadFirmware(3);
        }

        private void BtnFlashRing4_Click(object sender, RoutedEventArgs e)
        {
            UploadFirmware(4);
        }

        private void BtnFlashRing5_Click(object sender, RoutedEventArgs e)
        {
            UploadFirmware(5);
        }

        /// <summary>
        /// Refreshes the list each time it opens, adding newly attached ports; ports that have
        /// disappeared stay listed.
        /// </summary>
        private void portsComboBox_DropDownOpened(object sender, EventArgs e)
        {
            var ports = SerialPort.GetExistingCommPortNames();

            foreach (string port in ports)
            {
                if (!portsComboBox.Items.Contains(port))
                    portsComboBox.Items.Add(port);
            }
        }

        private void BtnShowLog_Click(object sender, RoutedEventArgs e)
        {
            // Opens the shared log file, which holds both serial data and uploader output.
            Process.Start(Path.Combine(Path.GetTempPath(), "log.txt"));
        }

        /// <summary>
        /// Selecting a port closes any connected port and opens the new one right away, so a
        /// separate connect step is not needed.
        /// </summary>
        private void portsComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (portsComboBox.SelectedItem != null)
            {
                if (CurrentPort != null && CurrentPort.IsConnected())
                {
                    CurrentPort.Close();
                }
                OpenPortAndAddToList(portsComboBox.SelectedItem.ToString());
                if (CurrentPort.IsConnected())
                {
                    MessageBox.Show("Connected", "Success");
                }
                else
                {
                    MessageBox.Show("Port could not be opened, please check if it is already open in browser or in another app and close it.", "Error");
                    // Clearing the items raises SelectionChanged again with no selected item,
                    // which the null check above ignores.
                    portsComboBox.Items.Clear();
                }
            }
        }

        private void versionsComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            FirmwareDto firmwareDto = versionsComboBox.SelectedItem as FirmwareDto;
            // Each selection downloads that version's hex file into the temp folder and points
            // LocalHexFileName at it; a network failure throws from DownloadFile.
            LocalHexFileName = Path.Combine(Path.GetTempPath(), "v" + firmwareDto.Version.ToString() + ".hex");
            using (var client = new WebClient())
            {
                client.DownloadFile(firmwareDto.Link, LocalHexFileName);
            }
            if (AtStart)
                AtStart = false;
            else
                MessageBox.Show("Version changed", "Success");
        }

        private void Hyperlink_Click(object sender, RoutedEventArgs e)
        {
            Process.Start("https://upgrade.vendor.example/uploader");
        }
    }
}
