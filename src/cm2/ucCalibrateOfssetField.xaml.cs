/*
 * Shows a live reading for one input channel and lets the user shift the channel's offset so that
 * the reading matches a typed reference value. It tracks the channel's latest value from the
 * port's received and repeated data events, subscribing only while the control is loaded. On save
 * it adds the difference between the typed value and that latest value to the offset. Reset
 * restores the offset read from file.
 */
using dct;
using dmslib;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows;

namespace cm
{
    public partial class ucCalibrateOfssetField : UserControl
    {
        MainData mainData = null;
        DataReaderPort dataReaderPort = null;
        ChannelListType channel = null;
        private DataExportOptionsType dataFormatOptions=null;
        /// <summary>
        /// Last value seen for this channel; it stays 0 until the first matching data event
        /// arrives.
        /// </summary>
        double currentValue;

        public ucCalibrateOfssetField(MainData mainData, DataReaderPort dataReaderPort, ChannelListType channel) {
            this.mainData = mainData;
            dataFormatOptions = new DataExportOptionsType(mainData, DataExportOptionsType.SettingsType.Programs);
            this.dataReaderPort = dataReaderPort;
            this.channel = channel;
            InitializeComponent();
            tbChannelName.Text = channel.nameTranslated;
            // Subscribing on Loaded and removing on Unloaded ties the handlers to the control's
            // time in the visual tree, and each Loaded subscription is matched by one Unloaded
            // removal.
            Loaded += (s, e) => {
                dataReaderPort.dataReceived += new DataReaderPort.DataReceived(dataReaderPort_dataReceived);
                dataReaderPort.dataRepeated += new DataReaderPort.DataRepeated(dataReaderPort_dataRepeated);
            };
            Unloaded += (s, e) => {
                dataReaderPort.dataReceived -= dataReaderPort_dataReceived;
                dataReaderPort.dataRepeated -= dataReaderPort_dataRepeated;
            };
        }

        private void dataReaderPort_dataReceived(DataReaderPort port, double[] data) {
            // The data array is indexed in step with channelListDAS, so this channel's position in
            // that list is the index of its value; the length check skips positions the array does
            // not cover.
            for (int i = 0; i < dataReaderPort.dataReaderChannelList.channelListDAS.Count; i++) {
                if (dataReaderPort.dataReaderChannelList.channelListDAS[i] == channel) {
                    if (i < data.Length) {
                        currentValue = data[i];
                        // Invoke is synchronous, so the lambda reads i while it still holds the
                        // matched position, and the label is updated on the control's UI thread.
                        this.Dispatcher.Invoke(() => {
                            lblCurrentValue.Content = ConvertDouble.ToDouble(data[i], dataFormatOptions.DigitsPrograms);
                        });
                    }
                }
            }
        }
        private void dataReaderPort_dataRepeated(DataReaderPort port, double[] data) {
            for (int i = 0; i < dataReaderPort.dataReaderChannelList.channelListDAS.Count; i++) {
                if (dataReaderPort.dataReaderChannelList.channelListDAS[i] == channel) {
                    if (i < data.Length) {
                        currentValue = data[i];
                        this.Dispatcher.Invoke(() => {
                            lblCurrentValue.Content = ConvertDouble.ToDouble(data[i], dataFormatOptions.DigitsPrograms);
                        });
                    }
                }
            }
        }

        private bool CheckData() {
            double newValue;
            if (ConvertDouble.TryConvertToDouble(tbNewValue.Text, out newValue)) {
                tbNewValue.Foreground = Brushes.Black;
                return true;
            }
            else {
                tbNewValue.Foreground = Brushes.Red;
                return false;
            }
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            if (CheckData()) {
                double newValue;
                ConvertDouble.TryConvertToDouble(tbNewValue.Text, out newValue);
                // Example: the live value reads 10.2 and the user enters 10.0, so the offset
                // changes by -0.2.
                channel.Offset += (newValue - currentValue);
            }
        }

        private void btnReset_Click(object sender, RoutedEventArgs e) {
            channel.Offset = channel.OffsetFromFile;
        }

    }
}
