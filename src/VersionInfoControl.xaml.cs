/*
 * A WPF user control shows the four parts of a Version in separate text elements; setting the
 * Version dependency property fires a change callback that rewrites all four, showing "?" when the
 * value is null.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace RenbeTor.Updater {
    public partial class VersionControl : UserControl {
        #region Getters & Setters

        /// <summary>
        /// required, version reference from e.g. RenbeTorwork, server etc
        /// </summary>
        public Version Version {
            get => (Version)GetValue(VersionProperty); 
            set => SetValue(VersionProperty, value); 
        }
        public static readonly DependencyProperty VersionProperty =
            DependencyProperty.Register("Version", typeof(Version), typeof(VersionControl), 
                new UIPropertyMetadata(null, new PropertyChangedCallback(OnVersionPropertyChanged)));

        #endregion

        public VersionControl() {
            InitializeComponent();
        }

        /// <summary>
        /// This runs only when the value changes, so the null default alone leaves the texts as the
        /// markup sets them.
        /// </summary>
        private static void OnVersionPropertyChanged(DependencyObject source, DependencyPropertyChangedEventArgs args) {
            (source as VersionControl).setVersionInfo();
        }
        private void setVersionInfo() {
            if (Version != null) {
                Major.Text    = Version.Major.ToString();
                Minor.Text    = Version.Minor.ToString();
                // Build and Revision are -1 when the Version lacks them, e.g. new Version(1, 2)
                // shows 1, 2, -1, -1.
                Build.Text    = Version.Build.ToString();
                Revision.Text = Version.Revision.ToString();
            } else {
                Major.Text    = "?";
                Minor.Text    = "?";
                Build.Text    = "?";
                Revision.Text = "?";
            }
        }
    }
}
