/*
 * Configures an Updater from "key=value" command-line arguments and local fallbacks, starts it by
 * button or autostart, and mirrors its events in two progress bars, two status texts and two
 * version displays. The Updater raises UpdateNotification and UpdateProgressChanged on its
 * background worker thread, so each control change here goes through that control's
 * Dispatcher.BeginInvoke. When the matching step events arrive, the window reads the Updater's
 * RemoteVersionInfo and UpdateResult, so those values must be set before the events fire.
 */
using System.Windows;
using System.Windows.Controls;
using System;
using System.Threading;

namespace RenbeTor.Updater
{
    /// <summary>
    /// Interaktionslogik für UpdateWindow.xaml
    /// </summary>
    public partial class UpdateWindow : Window
    {
        #region DependencyProperties

        /// <summary>
        /// The default is null and there is a change callback. Assigning null while the value is
        /// already null raises no callback, so the Updater's LocalVersionInfo then stays unset.
        /// </summary>
        public static readonly DependencyProperty LocalVersionProperty = DependencyProperty.Register("LocalVersion", typeof(Version), typeof(UpdateWindow), new UIPropertyMetadata(null, OnLocalVersionPropertyChanged));

        public Version LocalVersion
        {
            get { return (Version)GetValue(LocalVersionProperty); }
            set { SetValue(LocalVersionProperty, value); }
        }

        /// <summary>
        /// Forwards each new value to the local version display and to the Updater, which needs
        /// LocalVersionInfo before its check step. The Updater must therefore exist before
        /// LocalVersion is first assigned.
        /// </summary>
        private static void OnLocalVersionPropertyChanged(DependencyObject source, DependencyPropertyChangedEventArgs args)
        {
            var that = source as UpdateWindow;

            var newVersion = args.NewValue as Version;

            that.vicLocal.Dispatcher.BeginInvoke(new Action(() => that.vicLocal.Version = newVersion), null);
                        
            that.Updater.LocalVersionInfo = newVersion;
        }
        #endregion

        private Updater Updater { get; set; }

        public UpdateWindow()
        {
            InitializeComponent();
            // Created before the argument loop because assigning LocalVersion below runs the
            // change callback, which dereferences Updater.
            Updater = new Updater();
            // Handlers are attached before a possible autostart so that the first Start step event
            // is not missed.
            Updater.UpdateNotification += new UpdateNotificationEventHandler(OnUpdateNotification);
            Updater.UpdateProgressChanged += new UpdateProgressChangedEventHandler(OnUpdateProgressChanged);

            bool autostart = false;

            // check command line params
            foreach (var arg in Environment.GetCommandLineArgs())
            {
                // Only arguments with exactly one '=' are used. The key is lowercased and the
                // value keeps its case: "AppName=Foo" sets AppName to "Foo", while "a=b=c" splits
                // into three parts and is ignored.
                if (arg.Contains("="))
                {
                    var split = arg.Split('=');
                    if (split.Length == 2)
                    {
                        var option = split[0].ToLower();
                        if(option.Equals(Updater.ParameterPrefix_Autostart))
                        {
                            // bool.TryParse accepts "true" or "false" in any letter case; any
                            // other value leaves autostart false.
                            bool.TryParse(split[1], out autostart);
                        }
                        if (option.Equals(Updater.ParameterPrefix_AppName))
                        {
                            Updater.AppName = split[1];
                        }
                        if (option.Equals(Updater.ParameterPrefix_RemotePath))
                        {
                            Updater.RemoteVersionInfoFileName = split[1];
                        }
                        if (option.Equals(Updater.ParameterPrefix_Version))
                        {
                            // new Version throws on a malformed value such as "1.x", which ends
                            // the constructor with that exception.
                            LocalVersion = new Version(split[1]);
                        }
                    }
                }
            }

            // Values from arguments take priority. Each one is filled from the located executable
            // or the default remote path only when no argument set it. If no executable is found,
            // GetLocalVersion returns null and the update later stops with LocalVersionInfoNotSet.
            if (LocalVersion == null) LocalVersion = Updater.GetLocalVersion();
            if (Updater.AppName == null) Updater.AppName = Updater.GetAppName();
            if (Updater.RemoteVersionInfoFileName == null) Updater.RemoteVersionInfoFileName = Updater.GetRemotePath() + Updater.AppName + ".txt";

            if (!string.IsNullOrEmpty(Updater.AppName))
                Title = string.Format(Properties.Resources.str_Updating, Updater.AppName);

            SetStepProgressBar(0);
            SetTotalProgressBar(0);

            if (autostart)
            {
                Updater.StartUpdate();
            }
        }

        private void SetTotalProgressBar(int value)
        {
            pbTotal.Dispatcher.BeginInvoke(new Action(() => pbTotal.Value = value), null);
        }
        private void SetStepProgressBar(int value)
        {
            pbStep.Dispatcher.BeginInvoke(new Action(() => pbStep.Value = value), null);
        }
        private void SetStepProgressBarIsIndeterminate(bool isIndeterminate)
        {
            pbStep.Dispatcher.BeginInvoke(new Action(() => pbStep.IsIndeterminate = isIndeterminate), null);
        }
        private void ShowTotalMessage(string message)
        {
            tbTotalStatus.Dispatcher.BeginInvoke(new Action(() => tbTotalStatus.Text = message), null);
        }
        private void ShowStepMessage(string message)
        {
            tbStepStatus.Dispatcher.BeginInvoke(new Action(() => tbStepStatus.Text = message), null);
        }


        private void OnbtnStartClicked(object sender, RoutedEventArgs e)
        {
            Updater.StartUpdate();
        }

        private void OnbtnCancelClicked(object sender, RoutedEventArgs e)
        {
            Updater.CancelUpdate();
        }

        private void OnbtnQuitClicked(object sender, RoutedEventArgs e)
        {
            // Cancelling first stops a running download and flags the worker before the window
            // closes.
            Updater.CancelUpdate();
            Close();
        }

        private void OnUpdateNotification(object sender, UpdateMessageNotificationEventArgs args)
        {
            ShowStepMessage(args.Notification);
        }
        /// <summary>
        /// Runs on the thread that raised the event, not the UI thread. The total bar shows (step +
        /// 1) / TotalSteps; a step whose integer value is 0 or above TotalSteps shows 0. Example:
        /// with TotalSteps 7 and a step of value 2, (2 + 1) / 7 * 100 = 42.86, truncated to 42.
        /// </summary>
        private void OnUpdateProgressChanged(object sender, UpdateProgressChangedEventArgs args)
        {
            float totalPercent = 0f;
            if (args.TotalSteps > 0 && (int)args.CurrentStep > 0 && (int)args.CurrentStep <= args.TotalSteps)
                totalPercent = (float)((int)args.CurrentStep + 1) / args.TotalSteps * 100f;

            SetTotalProgressBar((int)totalPercent);
            SetStepProgressBar(args.CurrentStepProgress);

            // The label shows the step number one-based next to the step count.
            ShowTotalMessage(string.Format(Properties.Resources.str_Steps, (int)args.CurrentStep + 1, args.TotalSteps));

            // first step running
            if (args.CurrentStep == UpdateSteps.Start)
            {
                // While a run is active only Cancel is enabled; Start is re-enabled at Finished
                // unless the update succeeded.
                btnStart.Dispatcher.BeginInvoke(new Action(() => btnStart.IsEnabled = false), null);
                btnCancel.Dispatcher.BeginInvoke(new Action(() => btnCancel.IsEnabled = true), null);
                SetStepProgressBarIsIndeterminate(true);
            }

            // version info is available
            if (args.CurrentStep == UpdateSteps.CheckForNewVersion && args.CurrentStepProgress == 100)
            {
                // show version of remote, if version check was successful
                vicRemote.Dispatcher.BeginInvoke(new Action(() => { vicRemote.Version = Updater.RemoteVersionInfo; }), null);
            }
            // download step running
            if (args.CurrentStep  == UpdateSteps.DownloadUpdate && args.CurrentStepProgress == 0)
            {
                // The update download reports byte progress as percentages, so the bar becomes
                // determinate when that step starts.
                SetStepProgressBarIsIndeterminate(false);
            }
            // last step running
            if (args.CurrentStep == UpdateSteps.InstallUpdate)
            {
                SetStepProgressBarIsIndeterminate(true);
            }
            // finished
            if (args.CurrentStep == UpdateSteps.Finished)
            {
                // disable cancel
                btnCancel.Dispatcher.BeginInvoke(new Action(() => btnCancel.IsEnabled = false), null);

                // The worker assigns UpdateResult in its finally block before it raises this
                // Finished event, so the value is final here. At this point it holds only
                // UpdateSuccessful or UpdateCancelled.
                if (Updater.UpdateResult == Results.UpdateSuccessful)
                {
                    ShowStepMessage(Properties.Resources.str_ClosingUpdater);
                    // The pause blocks the thread that raised the event, which is the worker. The
                    // closing message therefore stays visible for two seconds before the window
                    // closes.
                    Thread.Sleep(2000);
                    this.Dispatcher.BeginInvoke(new Action(() => this.Close()), null);
                }
                else
                {
                    btnStart.Dispatcher.BeginInvoke(new Action(() => btnStart.IsEnabled = true), null);
                }

                SetStepProgressBarIsIndeterminate(false);
            }
        }
    }
}
