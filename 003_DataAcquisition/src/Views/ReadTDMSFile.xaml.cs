/*
 * Displays a TDMS file through the shared Instance window. OpenFile reads every group and channel
 * at once, turns each channel's values into strings, and keeps them in the channel's tree item
 * Tag, so selecting an item only binds that array to the values list. A failed read is logged and
 * shown in a message box, and the items added before the failure stay in the tree.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DataAcquisition.Helpers;
using NationalInstruments.Tdms;

namespace DataAcquisition.Views
{
    /// <summary>Shows a recorded TDMS file: its groups, their channels, and a channel's values.</summary>
    public partial class ReadTDMSFile : Window
    {
        private static ReadTDMSFile _instance;

        /// <summary>The one viewer window; a closed one is replaced by a new one.</summary>
        public static ReadTDMSFile Instance => _instance ??= new ReadTDMSFile();

        public ReadTDMSFile()
        {
            InitializeComponent();
            // Clears the shared reference only if it still points here, so a stale window closing
            // cannot drop a newer one. The next Instance call then builds a new window, since a
            // closed WPF window cannot be shown again.
            Closed += (s, e) => { if (ReferenceEquals(_instance, this)) _instance = null; };
        }

        /// <summary>Reads the whole file and lists its groups and channels; the values show on selection.</summary>
        public void OpenFile(string path)
        {
            GroupsTree.Items.Clear();
            ValuesList.ItemsSource = null;
            FileText.Text = path;
            try
            {
                using var file = new TdmsFile(path, new TdmsFileOptions { Access = TdmsFileAccess.Read });
                file.Open();
                foreach (TdmsChannelGroup group in file.GetChannelGroups().Cast<TdmsChannelGroup>())
                {
                    var groupItem = new TreeViewItem { Header = group.Name, IsExpanded = true };
                    foreach (TdmsChannel channel in group.GetChannels().Cast<TdmsChannel>())
                    {
                        // DateTime channels show milliseconds; every other type is read as double
                        // and shown with six significant digits, e.g. 0.123456789 becomes
                        // "0.123457".
                        string[] values = channel.DataType == TdmsDataType.DateTime
                            ? channel.GetData<DateTime>().Select(t => t.ToString("yyyy-MM-dd HH:mm:ss.fff")).ToArray()
                            : channel.GetData<double>().Select(v => v.ToString("G6")).ToArray();
                        groupItem.Items.Add(new TreeViewItem { Header = $"{channel.Name} ({values.Length})", Tag = values });
                    }
                    GroupsTree.Items.Add(groupItem);
                }
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("ReadTDMSFile", ex, $"Lecture {path}");
                MessageBox.Show(this, $"Unable to read {path}:\n{ex.Message}", "TDMS file", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void GroupsTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // Group items carry no Tag, so selecting a group empties the values list.
            ValuesList.ItemsSource = (e.NewValue as TreeViewItem)?.Tag as string[];
        }
    }
}
