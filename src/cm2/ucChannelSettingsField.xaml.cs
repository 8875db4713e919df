/*
 * Lets the user pick the filter setting for one input channel from a combo box and writes each new
 * choice straight back to the channel.
 */
using dct;
using dmslib;
using System.Windows.Controls;
using System.Linq;
using System.Windows.Threading;
using System.Windows;

namespace cm
{
    public partial class ucChannelSettingsField : UserControl
    {
        MainData mainData = null;
        DataReaderPort dataReaderPort = null;
        ChannelListType channel = null;
        int[] filterValues = { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10 };

        public ucChannelSettingsField(MainData mainData, DataReaderPort dataReaderPort, ChannelListType channel) {
            this.mainData = mainData;
            this.dataReaderPort = dataReaderPort;
            this.channel = channel;
            InitializeComponent();
            tbChannelName.Text = channel.nameTranslated;
            foreach (int value in filterValues)
                cbFilter.Items.Add(value);
            // Values 0 through 10 are always offered; when FilterChannelList is larger the list
            // extends up to it, so 15 gives 0 through 15.
            for (int i = filterValues.Last() + 1; i <= channel.FilterChannelList; i++)
                cbFilter.Items.Add(i);
            cbFilter.SelectedItem = channel.Filter;
            // The handler is attached after the initial selection is set, so setting that
            // selection does not write back to the channel.
            cbFilter.SelectionChanged += CbFilter_SelectionChanged;
        }

        private void CbFilter_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            channel.Filter = (int)cbFilter.SelectedItem;
        }
    }
}
