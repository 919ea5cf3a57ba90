using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

namespace ADeLe
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        private bool workerActive = false;
        private int lastExitCode = 0;
        private AppVOrganizer org;
        private List<string> consoleText;
        private Queue<string> commandQueue;
        private string packageRoot;

        public AppVOrganizer Org
        {
            get { return org; }
        }

        //Data that needs to show up nicely in WPF needs to be a public property


        //This data doesn't check for state changes, it returns true iff the user is an administrator
        public bool IsElevated { get; private set; }
        public string MainWindowTitle
        {
            get
            {
                if (!IsElevated) return "ADeLe";
                return "Administrator: ADeLe";
            }
        }

        public string PackageRoot
        {
            get { return packageRoot; }
            // An invalid path is never stored. A valid path is stored even when the organizer
            // refresh fails or org does not exist yet, and the constructor then passes it to
            // AppVOrganizer.
            set
            {
                //If the input text box was populated with a valid directory, trigger a refresh
                if (Directory.Exists(value))
                {
                    packageRoot = value;
                    if (org != null && org.ChangePackageRoot(packageRoot, IsElevated))
                    {
                        Message = "Directory successfully changed to \"" + value + "\".";
                        MessageColor = "Black";
                        lastExitCode = 0;
                        RaisePropertyChanged(null);   //Global Refresh
                        // Invoke runs UpdateUI synchronously, on the UI thread, before the setter
                        // returns.
                        Application.Current.Dispatcher.Invoke(UpdateUI);
                        return;
                    }
                }
                else
                {   //Otherwise, show an error message and don't allow the value to be saved.
                    Message = "The directory \"" + value + "\" does not exist or is inaccessible.";
                    MessageColor = "Red";
                    lastExitCode = 1;
                    RaisePropertyChanged(null);   //Global Refresh
                }
            }
        }

        public bool DisplayConsole
        {
            get;
            set;
        }

        /// <summary>
        /// Priority order: a running worker beats any exit code. A negative code (not elevated,
        /// App-V missing) shows a warning, and a positive code shows an error.
        /// </summary>
        public String StatusImageGif
        {
            get
            {
                if (workerActive) return "loading.gif";
                if (lastExitCode == 0) return "ok.ico";
                if (lastExitCode < 0) return "warning.ico";
                return "error.ico";
            }
        }

        public String ConsoleText
        {
            // Enumeration can throw InvalidOperationException when a worker thread adds a line
            // during it. "error" is shown for that refresh instead.
            get
            {
                string text = "";
                try
                {
                    foreach (string s in consoleText)
                        text += s + "\n";
                }
                catch (InvalidOperationException)
                {
                    text = "error";
                }
                return text;
            }
            set
            {
                // The buffer keeps at most 30 lines. Adding a 31st drops the oldest.
                consoleText.Add(value);
                //Only keep a length-30 buffer
                if (consoleText.Count > 30)
                    consoleText.RemoveAt(0);
                RaisePropertyChanged("ConsoleText");
            }
        }

        public String Message
        {
            get;
            private set;
        }

        public String MessageColor
        {
            get;
            private set;
        }

        public String QueueLength
        {
            get;
            private set;
        }

        public MainWindow()
        {
            ApplicationSettings.LoadSettings();
            InitializeComponent();

            consoleText = new List<string>();

            DataContext = this;

            //Initialize the package organizer
            org = new AppVOrganizer(PackageRoot, IsElevated);

            //A queuing system for async actions
            commandQueue = new Queue<string>();

            //See if we are running as administrators
            WindowsPrincipal principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
            IsElevated = principal.IsInRole(WindowsBuiltInRole.Administrator);

            if (!IsElevated)
            {
                Message = "Not running elevated, therefore many functions are disabled. Close and relaunch as Administrator to enable.";
                MessageColor = "Black";
                lastExitCode = -1;
            }

            // This check runs after the elevation check, so its message replaces that one. Both
            // use -1, giving the warning icon.
            if (!AppVPackageInfo.isAppVInstalled())
            {
                Message = "App-V is not installed or enabled";
                MessageColor = "Black";
                lastExitCode = -1;
            }

            //Start a task which updates the UI to reflect changes in the directory from external sources
            //This has to happen after IsElevated is initialized
            Task.Factory.StartNew(DirectoryWatcher);
            RaisePropertyChanged(null);
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Must run on the UI thread because it touches controls. The selected row is restored by
        /// index, not by item, so it can point at a different package after the data changes.
        /// </summary>
        private void UpdateUI()
        {
            //Save the state of the UI
            var focusedElement = System.Windows.Input.FocusManager.GetFocusedElement(this);
            int selectedRow = appDirectories.SelectedIndex;
            org.CopyToUI();
            appDirectories.SelectedIndex = selectedRow;
            if (focusedElement != null)
            {
                appDirectories.Focus();
            }
        }

        /// <summary>
        /// Performed continuously while the program is running. 
        /// </summary>
        private void DirectoryWatcher()
        {
            // The loop ends once Application.Current is null at shutdown. It polls once a second
            // and dispatches only when UpdateData reports a change.
            while (Application.Current != null)
            {
                if (org.UpdateData(IsElevated))
                {
                    //Call the updates on the BG thread
                    Application.Current.Dispatcher.Invoke(UpdateUI);
                }
                //Refresh rate
                Thread.Sleep(1000);
            }
        }

        private void WorkTask(string command)
        {
            //workerActive is claimed under the queue's lock by whoever starts this worker
            Message = "";   //Empty out any previous messages
            RaisePropertyChanged("Message");

            //Debugging
            ConsoleText = "> " + command;

            Process process = new Process();
            process.StartInfo.FileName = "powershell.exe";
            process.StartInfo.Arguments = command;
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.CreateNoWindow = true;
            process.StartInfo.RedirectStandardOutput = true;
            process.Start();
            RaisePropertyChanged("StatusImageGif");

            // Output is read on this worker thread. Each line goes through the ConsoleText setter
            // and its 30-line limit.
            while (!process.HasExited)
            {
                //Debugging
                System.IO.StreamReader reader = process.StandardOutput;
                while (!reader.EndOfStream)
                {
                    string newLine = reader.ReadLine();
                    ConsoleText = newLine;
                }

                Thread.Sleep(100);
            }

            // The exit code is stored before workerActive is released, so StatusImageGif reports
            // the result rather than the loading state.
            this.lastExitCode = process.ExitCode;
            if (process.ExitCode == 0)
            {
                Message = "Success: " + command;
                MessageColor = "Black";
            }
            else
            {
                Message = "Error: " + command;
                MessageColor = "Red";
            }
            string nextCommand = null;
            // Handing over to the next command happens under the same lock LinkClicked uses.
            // workerActive only drops to false when the queue is empty, so exactly one worker runs
            // at a time.
            lock (commandQueue)
            {
                // The count is taken before Dequeue, so it includes the command about to start.
                // Example: two waiting shows "2", matching LinkClicked's "queued + running" count.
                QueueLength = commandQueue.Count > 0 ? commandQueue.Count.ToString() : "";
                if (commandQueue.Count > 0)
                    nextCommand = commandQueue.Dequeue();   //The worker stays claimed for the next command
                else
                    workerActive = false; //This has to go after setting to Success/Error or else the workerIndicator won't reflect that state properly
            }

            RaisePropertyChanged("Message");
            RaisePropertyChanged("MessageColor");
            RaisePropertyChanged("StatusImageGif");
            RaisePropertyChanged("QueueLength");

            if (nextCommand != null)
            {
                // The next command runs on a new task with workerActive still true.
                Task.Factory.StartNew(() => WorkTask(nextCommand));
            }
        }

        private void WindowInitialized(object sender, EventArgs e)
        {
            //Recall the window size from the user's settings file
            this.Width = ApplicationSettings.WindowSize.Width;
            this.Height = ApplicationSettings.WindowSize.Height;

            //Same for the application's location
            this.Left = ApplicationSettings.WindowLocation.X;
            this.Top = ApplicationSettings.WindowLocation.Y;

            //All of our text bound data can be restored here (doesn't need a control to store it)
            PackageRoot = ApplicationSettings.PackageRoot;

            //Handle any operations which effect the visuals so the proper state will be preloaded
            DisplayConsole = ApplicationSettings.DisplayConsole;
            // Applies the restored DisplayConsole value to the column width at startup. The
            // handler ignores its arguments, so null is fine.
            DisplayConsoleClick(this, null);
        }

        /// <summary>
        /// When maximized or minimized, RestoreBounds is saved so the next start opens at the
        /// normal size.
        /// </summary>
        private void WindowClosing(object sender, CancelEventArgs e)
        {
            //Save the window size in the user's settings file
            if (this.WindowState == WindowState.Normal)
                ApplicationSettings.WindowSize = new Size(this.Width, this.Height);
            else
                ApplicationSettings.WindowSize = new Size(this.RestoreBounds.Width, this.RestoreBounds.Height);

            //Same for the application's location
            ApplicationSettings.WindowLocation = new Point(this.Left, this.Top);


            ApplicationSettings.PackageRoot = PackageRoot;
            ApplicationSettings.DisplayConsole = DisplayConsole;

            ApplicationSettings.SaveSettings();
            
            //Additionally close the about window if it is open so the app doesn't hang on close
            foreach (Window w in Application.Current.Windows)

                if (w is AboutWindow || w is SettingsWindow)
                    w.Close();
        }

        //Notify bindings of a changed property, a null name refreshes all of them
        private void RaisePropertyChanged(string propName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));
        }

        /// <summary>
        /// Wraps a value as a single-quoted PowerShell literal, where nothing inside is expanded.
        /// Every single-quote form PowerShell accepts, including the typographic ones, is doubled.
        /// Double quotes get a backslash so powershell.exe's command-line parsing keeps them. A
        /// null value becomes ''. Example: O'Neil becomes 'O''Neil'.
        /// </summary>
        private static string QuoteArgument(string value)
        {
            //Wrap a value as a literal PowerShell string so it can't alter the command
            if (value == null) value = "";
            return "'" + value.Replace("'", "''")
                              .Replace("\u2018", "\u2018\u2018")
                              .Replace("\u2019", "\u2019\u2019")
                              .Replace("\u201A", "\u201A\u201A")
                              .Replace("\u201B", "\u201B\u201B")
                              .Replace("\"", "\\\"") + "'";
        }

        private void LinkClicked(object sender, RoutedEventArgs e)
        {
            //Get the application which the user right clicked on, as well as their selection from the context menu
            Hyperlink link = sender as Hyperlink;
            AppVApplicationInfo app = link.DataContext as AppVApplicationInfo;
            string param = link.CommandParameter as string;

            // Any exception from building or starting a command becomes a red message instead of
            // escaping the click handler.
            try    //because we're running our own powershell and we need to handle any exceptions there
            {
                string command = null;   //Command to run in powershell
                string explore = null;
                string launch = null;   //Executable to launch as a standalone
                string debug = null;   //Command when launching a debug cmd

                //Build the powershell command they are asking for
                switch (param)
                {
                    case "Load":
                        command = "Add-AppvClientPackage " + QuoteArgument(app.PackagePath);
                        break;

                    case "Remove":
                        // The package object flows through the pipeline, so later cmdlets need no
                        // -Name. When the package is published both globally and to the user, the
                        // second Unpublish acts on the piped package.
                        if ((app.IsPublishedGlobally || app.IsPublishedToUser) && ApplicationSettings.UnpublishBeforeRemove)
                        {
                            command = "";
                            if (app.IsPublishedGlobally)
                                command += "Unpublish-AppvClientPackage -Name " + QuoteArgument(app.Name) + " -Global | ";
                            if (app.IsPublishedToUser)
                                command += ((app.IsPublishedGlobally) ? "Unpublish-AppvClientPackage | " : "Unpublish-AppvClientPackage -Name " + QuoteArgument(app.Name) + " | ");
                            command += "Remove-AppvClientPackage";
                        }
                        else
                            command += "Remove-AppvClientPackage -Name " + QuoteArgument(app.Name);
                        break;

                    case "RepairToUser":
                        command = "Repair-AppvClientPackage -Name " + QuoteArgument(app.Name);
                        break;

                    case "RepairGlobally":
                        command = "Repair-AppvClientPackage -Name " + QuoteArgument(app.Name) + " -Global";
                        break;

                    case "PublishToUser":
                        // A package that isn't loaded is added from its path first, and the result
                        // is piped into Publish.
                        command = (app.IsLoaded)
                            ? "Publish-AppvClientPackage -Name " + QuoteArgument(app.Name)
                            : "Add-AppvClientPackage " + QuoteArgument(app.PackagePath) + " | Publish-AppvClientPackage";
                        break;

                    case "UnpublishToUser":
                        command = "Unpublish-AppvClientPackage -Name " + QuoteArgument(app.Name);
                        break;

                    case "PublishGlobally":
                        command = (app.IsLoaded)
                            ? "Publish-AppvClientPackage -Name " + QuoteArgument(app.Name) + " -Global"
                            : "Add-AppvClientPackage " + QuoteArgument(app.PackagePath) + " | Publish-AppvClientPackage -Global";
                        break;

                    case "UnpublishGlobally":
                        command = "Unpublish-AppvClientPackage -Name " + QuoteArgument(app.Name) + " -Global";
                        break;

                    case "OpenAppDirectory":
                        explore = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)
                            + @"\App-V\" + app.PackageId + @"\" + app.VersionId + @"\Root\VFS";
                        break;

                    case "IntegrationGlobal":
                        explore = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)
                            + @"\Microsoft\AppV\Client\Integration\" + app.PackageId + @"\Root\VFS";
                        break;

                    case "IntegrationUser":
                        explore = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)
                            + @"\Microsoft\AppV\Client\Integration\" + app.PackageId + @"\Root\VFS";
                        break;

                    case "DebugCmd":
                        // Passed to cmd.exe so the shell starts inside this package version's
                        // virtual environment.
                        debug = "/appvve:" + app.PackageId + "_" + app.VersionId;
                        break;
                    case "LaunchShortcut":
                        // A single shortcut whose file is missing does nothing and shows no
                        // message.
                        if (app.Shortcuts.Count == 1)   //If there is one shortcut, just launch it
                        {
                            launch = BuildExecutablePath(app, app.Shortcuts[0]);

                            if (File.Exists(launch))
                            {
                                // Takes the text after the last backslash. With no backslash,
                                // LastIndexOf gives -1, so the whole path is used.
                                string shortcutName = app.Shortcuts[0].TargetPath.Substring(app.Shortcuts[0].TargetPath.LastIndexOf(@"\") + 1);
                                Message = "Launching " + shortcutName;
                                MessageColor = "Black";
                                lastExitCode = 0;
                                RaisePropertyChanged("Message");
                                RaisePropertyChanged("MessageColor");
                                RaisePropertyChanged("StatusImageGif");
                            }
                            else
                                launch = null;
                        }
                        else    //otherwise, build a list of options as a context menu
                        {
                            // Any shortcut count other than one opens the menu. Zero shortcuts
                            // gives an empty menu.
                            TextBlock textBlock = (link.Parent as TextBlock);

                            BuildContextMenu(textBlock.ContextMenu, app);
                            textBlock.ContextMenu.IsOpen = true;
                        }
                        break;
                }

                //Check if the user actually selected a meaningful path
                if (command != null)
                {
                    // Enqueue and the worker claim share one lock, so a worker finishing at the
                    // same moment can't leave this command stranded.
                    lock (commandQueue)
                    {
                        commandQueue.Enqueue(command);

                        // The shown length counts the running command too. Example: one running
                        // plus two queued shows "3".
                        QueueLength = (commandQueue.Count + ((workerActive) ? 1 : 0)).ToString();
                        RaisePropertyChanged("QueueLength");

                        // Only the caller that finds no worker starts one. Others leave their
                        // command for WorkTask to pick up.
                        if (!workerActive)
                        {
                            workerActive = true;
                            String nextCommand = commandQueue.Dequeue();
                            Task.Factory.StartNew(() => WorkTask(nextCommand));
                        }
                    }
                }
                else if (explore != null)
                {
                    Process.Start(explore);
                }
                else if (debug != null || launch != null)
                {
                    // Only the debug case reaches here without a launch path, so cmd.exe is the
                    // host for the /appvve switch.
                    if (launch == null)
                        launch = @"c:\windows\system32\cmd.exe";
                    StartChildProcess(launch, debug);
                }
            }
            catch (Exception ex)
            {
                Message = "Exception: " + ex.Message;
                MessageColor = "Red";
                RaisePropertyChanged("Message");
                RaisePropertyChanged("MessageColor");
            }
        }

        /// <summary>
        /// Example: "[{AppVPackageRoot}]\bin\a.exe" maps to
        /// ...\&lt;PackageId&gt;\&lt;VersionId&gt;\Root\bin\a.exe. Any other token, as in
        /// "[{Token}]\a.exe", maps to ...\Root\VFS\Token\a.exe.
        /// </summary>
        private string BuildExecutablePath(AppVApplicationInfo app, ShortcutInfo shortcut)
        {
            //Build the path to the executable of a shortcut.
            string path = "";

            if (shortcut.TargetPath.StartsWith("[{AppVPackageRoot}]"))
            {
                path = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)
                        + @"\App-V\" + app.PackageId + @"\" + app.VersionId + @"\Root\"
                        + shortcut.TargetPath;
                path = path.Replace(@"[{AppVPackageRoot}]\", "");
            }
            else
            {
                path = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)
                        + @"\App-V\" + app.PackageId + @"\" + app.VersionId + @"\Root\VFS\"
                        + shortcut.TargetPath;
                path = path.Replace(@"[{", "").Replace(@"}]", "");
            }

            return path;
        }

        private void DisplayConsoleClick(object sender, RoutedEventArgs e)
        {
            //Enable or disable the column in the main window
            if (DisplayConsole)
            {
                consoleColumn.Width = new GridLength(1.0, GridUnitType.Star);
            }
            else
            {
                consoleColumn.Width = new GridLength(0.0);
            }
        }

        private void AboutClicked(object sender, RoutedEventArgs e)
        {
            //Only allow one copy of the window to be opened
            foreach (Window w in Application.Current.Windows)
                if (w is AboutWindow)
                {
                    w.Activate();
                    return;
                }

            AboutWindow a = new AboutWindow();
            a.Show();
        }

        private void SettingsClicked(object sender, RoutedEventArgs e)
        {
            //Only allow one copy of the window to be opened
            foreach (Window w in Application.Current.Windows)
                if (w is SettingsWindow)
                {
                    w.Activate();
                    return;
                }

            SettingsWindow a = new SettingsWindow();
            a.Show();
        }

        private void ContextMenuClicked(object sender, RoutedEventArgs e)
        {
            //Get the application which the user right clicked on, as well as their selection from the context menu
            ShortcutInfo shortcut = (sender as MenuItem).CommandParameter as ShortcutInfo;

            // The package is looked up again by the shortcut's PackageId, because a menu item
            // carries only the ShortcutInfo.
            AppVApplicationInfo app = org.getAppVInfo(shortcut.PackageId);
            string launch = BuildExecutablePath(app, shortcut);

            if (File.Exists(launch))
            {
                string appName = launch.Substring(launch.LastIndexOf(@"\") + 1);
                Message = "Launching " + appName;
                MessageColor = "Black";
                lastExitCode = 0;

                RaisePropertyChanged("Message");
                RaisePropertyChanged("MessageColor");

                StartChildProcess(launch, null);
            }
        }

        private void StartChildProcess(string launchPath, string parameter)
        {
            // When running elevated, children are started as the desktop user unless the setting
            // is off. Both branches use Program Files as the working directory.
            if (IsElevated && ApplicationSettings.LaunchChildrenAsNonAdmin)
            {
                RunAsDesktopUser.RunApplication(launchPath, parameter, Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));
            }
            else
            {
                ProcessStartInfo startInfo = new System.Diagnostics.ProcessStartInfo(launchPath, parameter);
                startInfo.WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                System.Diagnostics.Process.Start(startInfo);
            }
        }

        private void BuildContextMenu(System.Windows.Controls.ContextMenu cm, AppVApplicationInfo app)
        {
            //Build a context menu of all the options for launching an app.
            cm.Items.Clear();

            foreach (ShortcutInfo shortcut in app.Shortcuts)
            {
                System.Windows.Controls.MenuItem item = new System.Windows.Controls.MenuItem();
                item.Header = shortcut.Name;
                item.CommandParameter = shortcut;
                item.Click += ContextMenuClicked;
                cm.Items.Add(item);
            }
        }

        private void LaunchMenuOpening(object sender, System.Windows.Controls.ContextMenuEventArgs e)
        {
            //Populate the context menu with the app's shortcuts when it is opened by a right-click on the column
            System.Windows.Controls.TextBlock textBlock = sender as System.Windows.Controls.TextBlock;
            BuildContextMenu(textBlock.ContextMenu, textBlock.DataContext as AppVApplicationInfo);
        }

        private void CopyExecute(object sender, ExecutedRoutedEventArgs e)
        {
            //Copy the details of the current package to the clipboard
            AppVApplicationInfo app = (sender as DataGrid).CurrentItem as AppVApplicationInfo;
            if (app != null)
            {
                Clipboard.SetText("Name: " + app.Name + "\r\nPath: " + app.PackagePath + "\r\nPackage ID: " + app.PackageId + "\r\nVersion ID: " + app.VersionId + "\r\n");
            }
            // Marking the command handled stops the grid's default copy from overwriting the
            // clipboard.
            e.Handled = true;
        }
    }
}
