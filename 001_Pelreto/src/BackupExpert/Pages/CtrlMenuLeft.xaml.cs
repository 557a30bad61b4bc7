/*
 * Shows the left navigation menu, re-raises each menu button's Click as an internal event of its
 * own, and marks the entry that belongs to the page hosting the menu. The hosting page subscribes
 * to the events it needs and does the navigation itself, because the handlers here only forward
 * sender and arguments. Initialize runs once the page exists: it compares the page's type with the
 * page type tied to each entry and gives the match the selected look. The rate entry is collapsed
 * when the app reports that it has been rated, and HideRateButton lets the host collapse it later.
 */
namespace Pelreto.BackupExpert.Pages
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media;

    public sealed partial class CtrlMenuLeft : UserControl
    {
        /// <summary>
        /// Each event carries the clicked button's own sender and arguments. With no subscriber a
        /// click does nothing, because the handlers below invoke it with ?.
        /// </summary>
        internal event RoutedEventHandler BtnSourcesClicked;
        internal event RoutedEventHandler BtnTasksClicked;
        internal event RoutedEventHandler BtnListsClicked;
        internal event RoutedEventHandler BtnFtpConnectionsClicked;
        internal event RoutedEventHandler BtnS3BucketsClicked;
        internal event RoutedEventHandler BtnAzureStoragesClicked;
        internal event RoutedEventHandler BtnSftpServersClicked;
        internal event RoutedEventHandler BtnEmailAccountsClicked;
        internal event RoutedEventHandler BtnRestoreClicked;
        internal event RoutedEventHandler BtnSettingsClicked;
        internal event RoutedEventHandler BtnHelpClicked;
        internal event RoutedEventHandler BtnRateClicked;
        internal event RoutedEventHandler BtnExitClicked;
        private void BtnSources_Click(object sender, RoutedEventArgs e)
        {
            BtnSourcesClicked?.Invoke(sender, e);
        }
        private void BtnTasks_Click(object sender, RoutedEventArgs e)
        {
            BtnTasksClicked?.Invoke(sender, e);
        }
        private void BtnLists_Click(object sender, RoutedEventArgs e)
        {
            BtnListsClicked?.Invoke(sender, e);
        }
        private void BtnFtpConnections_Click(object sender, RoutedEventArgs e)
        {
            BtnFtpConnectionsClicked?.Invoke(sender, e);
        }
        private void BtnS3Buckets_Click(object sender, RoutedEventArgs e)
        {
            BtnS3BucketsClicked?.Invoke(sender, e);
        }
        private void BtnAzureStorages_Click(object sender, RoutedEventArgs e)
        {
            BtnAzureStoragesClicked?.Invoke(sender, e);
        }
        private void BtnSftpServers_Click(object sender, RoutedEventArgs e)
        {
            BtnSftpServersClicked?.Invoke(sender, e);
        }
        private void BtnEmailAccounts_Click(object sender, RoutedEventArgs e)
        {
            BtnEmailAccountsClicked?.Invoke(sender, e);
        }
        private void BtnRestore_Click(object sender, RoutedEventArgs e)
        {
            BtnRestoreClicked?.Invoke(sender, e);
        }
        private void BtnSettings_Click(object sender, RoutedEventArgs e)
        {
            BtnSettingsClicked?.Invoke(sender, e);
        }
        private void BtnHelp_Click(object sender, RoutedEventArgs e)
        {
            BtnHelpClicked?.Invoke(sender, e);
        }
        private void BtnRate_Click(object sender, RoutedEventArgs e)
        {
            BtnRateClicked?.Invoke(sender, e);
        }
        private void BtnExit_Click(object sender, RoutedEventArgs e)
        {
            BtnExitClicked?.Invoke(sender, e);
        }
        public CtrlMenuLeft()
        {
            this.InitializeComponent();
        }
        internal void Initialize(Page pageParent)
        {
            // Entries are matched by page type, so several may map to one page, as both log
            // entries do with PageLogs. Entries passed null, such as targets, rate and exit, are
            // never marked.
            this.InitMenuItem(pageParent, this.brdSources, typeof(PageAllSources));
            this.InitMenuItem(pageParent, this.brdEditSource, typeof(PageEditSource));
            this.InitMenuItem(pageParent, this.brdTasks, typeof(PageAllTasks));
            this.InitMenuItem(pageParent, this.brdEditTask, typeof(PageEditTask));
            this.InitMenuItem(pageParent, this.brdLogsTask, typeof(PageLogs));
            this.InitMenuItem(pageParent, this.brdPreDefLists, typeof(PageAllLists));
            this.InitMenuItem(pageParent, this.brdEditList, typeof(PageEditList));
            this.InitMenuItem(pageParent, this.brdTargets, null);
            this.InitMenuItem(pageParent, this.brdFtpConnections, typeof(PageAllFtpConnections));
            this.InitMenuItem(pageParent, this.brdSftpServers, typeof(PageAllSftpServers));
            this.InitMenuItem(pageParent, this.brdS3Buckets, typeof(PageAllS3Buckets));
            this.InitMenuItem(pageParent, this.brdAzureStorages, typeof(PageAllAzureStorages));
            this.InitMenuItem(pageParent, this.brdEmailAccounts, typeof(PageAllEmailAccounts));
            this.InitMenuItem(pageParent, this.brdRestore, typeof(PageRestore));
            this.InitMenuItem(pageParent, this.brdSettings, typeof(PageSettings));
            this.InitMenuItem(pageParent, this.brdLogsApp, typeof(PageLogs));
            this.InitMenuItem(pageParent, this.brdHelp, typeof(PageHelp));
            this.InitMenuItem(pageParent, this.brdRate, null);
            this.InitMenuItem(pageParent, this.brdExit, null);
            // Only the Key of the pair returned by the rating check decides this. It is read once
            // here, so a rating made later shows only through HideRateButton.
            if (Pelreto.Shared.Ratings.HasTheAppBeenRated().Key) {
                this.brdRate.Visibility = Visibility.Collapsed;
            }
        }
        private void InitMenuItem(Page pageParent, Border border, Type target)
        {
            // IsAssignableFrom holds when target is the page's type or derives from it, so a
            // PageRestore host marks only the entry given typeof(PageRestore). A null target is
            // ruled out first.
            bool isCurrentPage = target != null && pageParent.GetType().IsAssignableFrom(target);
            if (isCurrentPage) {
                // Both log entries carry PageLogs, so the page's IsForTask flag narrows the match:
                // true keeps only the task log entry, and false keeps only the app log entry.
                var pgl = pageParent as PageLogs;
                if (pgl != null) {
                    isCurrentPage = ((pgl.IsForTask && ReferenceEquals(border, this.brdLogsTask)) || ((!pgl.IsForTask) && ReferenceEquals(border, this.brdLogsApp)));
                }
            }
            // Only the matching entry is changed here, and the other entries keep the look they
            // already have. It is made visible too, so the current entry shows even if it was
            // collapsed.
            if (isCurrentPage) {
                border.Background = (Brush)BakExResources.Get(BakExResourceId.Brush_Back_HeaderSelect);
                border.Visibility = Visibility.Visible;
                var cHBtn = border.Child as CtrlHyperlinkButton;
                if (cHBtn != null) {
                    cHBtn.FontWeight = FontWeights.Bold;
                }
            }
        }
        internal void HideRateButton()
        {
            this.brdRate.Visibility = Visibility.Collapsed;
        }
    }
}
