/*
 * Page that lists the install tasks from MainWindow.mTaskList, with a heading that switches to
 * upgrade wording when a previous install was found.
 */
using System.Windows;
using System.Windows.Controls;

namespace CSInstaller
{
    /// <summary>
    /// Interaction logic for TaskList.xaml
    /// </summary>
    public partial class TaskList : Page , WizardPage
    {

        public TaskList()
        {
            InitializeComponent();
            if (!InstallSettings.NewInstallation)
                label.Content = "Following upgrade tasks will be executed:";
        }

        public bool CanNext()
        {
            return true;
        }

        public bool CanPrevious()
        {
            return true;
        }

        public bool OnShow()
        {
            // The source is bound each time the page is shown rather than at construction, so the
            // list current at display time is used.
            listView.ItemsSource = MainWindow.mTaskList;
            return true;
        }

        public bool OnHide()
        {
            return true;
        }

        public bool OnRetry()
        {
            return true;
        }
    }
}
