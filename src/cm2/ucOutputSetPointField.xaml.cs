/*
 * Edits the minimum and maximum thresholds of one output channel and shows whether the output is
 * ON or OFF. The channel's work mode decides which threshold boxes are filled and enabled, and
 * validation and saving use the same rule. Saving a device-backed output writes the values into
 * its device configuration and sends it; other outputs keep the values on the channel object. Each
 * second, the settings window's timer calls one of the two RefreshOutputState overloads.
 */
using dct;
using dmslib;
using PLCComm.DataPort;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows;

namespace cm
{
    public partial class ucOutputSetPointField : UserControl
    {
        MainData mainData = null;
        DataReaderPort dataReaderPort = null;
        ChannelListType channel = null;
        private DataExportOptionsType dataFormatOptions = null;
        /// <summary>
        /// Device configuration read by the settings window; it is null for outputs that are not
        /// device-backed.
        /// </summary>
        OutputChannelConfig channelConfig;

        public ucOutputSetPointField(MainData mainData, DataReaderPort dataReaderPort, ChannelListType channel, OutputChannelConfig channelConfig) {
            this.mainData = mainData;
            dataFormatOptions = new DataExportOptionsType(mainData, DataExportOptionsType.SettingsType.Programs);
            this.dataReaderPort = dataReaderPort;
            this.channel = channel;
            this.channelConfig = channelConfig;
            InitializeComponent();
            tbChannelName.Text = channel.nameTranslated;
            // MinThreshold and MinMaxThreshold use the minimum box, and MaxThreshold and
            // MinMaxThreshold use the maximum box; a box outside the current mode stays empty and
            // disabled.
            if (channel.WorkMode == ChannelListType.OutputWorkModes.MinThreshold || channel.WorkMode == ChannelListType.OutputWorkModes.MinMaxThreshold)
                tbMinValue.Text = ConvertDouble.ToDouble(channel.OutputMinThreshold, dataFormatOptions.DigitsPrograms).ToString();
            else
                tbMinValue.IsEnabled = false;
            if (channel.WorkMode == ChannelListType.OutputWorkModes.MaxThreshold || channel.WorkMode == ChannelListType.OutputWorkModes.MinMaxThreshold)
                tbMaxValue.Text = ConvertDouble.ToDouble(channel.OutputMaxThreshold, dataFormatOptions.DigitsPrograms).ToString();
            else
                tbMaxValue.IsEnabled = false;
        }
        public void RefreshOutputState() {
            // Used for outputs that are not device-backed; only an OutValue of exactly 1 counts as
            // ON.
            if (channel.OutValue == 1) {
                lblCurrentValue.Content = "ON";
                lblCurrentValue.Foreground = Brushes.Green;
            }
            else {
                lblCurrentValue.Content = "OFF";
                lblCurrentValue.Foreground = Brushes.Red;
            }
        }
        public void RefreshOutputState(byte[] data) {
            if (channel.IsDMHOutput) {
                // The channel number is 1-based, so output 3 reads data[2]; when the number is
                // past the end of the array the label is left unchanged.
                if (channel.DMHOutputChannelNumber - 1 < data.Length) {
                    if (data[channel.DMHOutputChannelNumber - 1] == 1) {
                        lblCurrentValue.Content = "ON";
                        lblCurrentValue.Foreground = Brushes.Green;
                    }
                    else {
                        lblCurrentValue.Content = "OFF";
                        lblCurrentValue.Foreground = Brushes.Red;
                    }
                }
            }
        }

        private bool CheckData() {
            // Both boxes are checked before returning, so every invalid field is marked red at
            // once, not just the first.
            bool err = false;
            if (channel.WorkMode == ChannelListType.OutputWorkModes.MinThreshold || channel.WorkMode == ChannelListType.OutputWorkModes.MinMaxThreshold) {
                double newValue;
                if (ConvertDouble.TryConvertToDouble(tbMinValue.Text, out newValue)) {
                    tbMinValue.Foreground = Brushes.Black;
                }
                else {
                    tbMinValue.Foreground = Brushes.Red;
                    err = true;
                }
            }
            if (channel.WorkMode == ChannelListType.OutputWorkModes.MaxThreshold || channel.WorkMode == ChannelListType.OutputWorkModes.MinMaxThreshold) {
                double newValue;
                if (ConvertDouble.TryConvertToDouble(tbMaxValue.Text, out newValue)) {
                    tbMaxValue.Foreground = Brushes.Black;
                }
                else {
                    tbMaxValue.Foreground = Brushes.Red;
                    err = true;
                }
            }

            return !err;
        }

        private void btnSave_Click(object sender, RoutedEventArgs e) {
            if (CheckData()) {
                if (channel.IsDMHOutput) {
                    if (channelConfig != null) {
                        // The -1 starting values are placeholders; a threshold outside the current
                        // mode is never written, so the configuration keeps the value it already
                        // held there.
                        double minValue = -1, maxValue = -1;

                        if (channel.WorkMode == ChannelListType.OutputWorkModes.MinThreshold || channel.WorkMode == ChannelListType.OutputWorkModes.MinMaxThreshold) {
                            if (!ConvertDouble.TryConvertToDouble(tbMinValue.Text, out minValue))
                                return;

                            // The device configuration holds single-precision values, so the typed
                            // number is narrowed to float before sending.
                            channelConfig.MinValue = (float)minValue;
                        }
                        if (channel.WorkMode == ChannelListType.OutputWorkModes.MaxThreshold || channel.WorkMode == ChannelListType.OutputWorkModes.MinMaxThreshold) {
                            if (!ConvertDouble.TryConvertToDouble(tbMaxValue.Text, out maxValue))
                                return;

                            channelConfig.MaxValue = (float)maxValue;
                        }
                        // The whole configuration object is sent in one call, including the mode
                        // and any threshold left unchanged.
                        dataReaderPort.dataObject.dataPort.Send_OutputChannelConfig(channelConfig, 1000);
                    }
                }
                else {
                    double minValue = -1, maxValue = -1;

                    if (channel.WorkMode == ChannelListType.OutputWorkModes.MinThreshold || channel.WorkMode == ChannelListType.OutputWorkModes.MinMaxThreshold) {
                        if (!ConvertDouble.TryConvertToDouble(tbMinValue.Text, out minValue))
                            return;

                        // For outputs that are not device-backed the threshold is only stored on
                        // the channel object, and nothing is sent to a device here.
                        channel.OutputMinThreshold = minValue;
                    }
                    if (channel.WorkMode == ChannelListType.OutputWorkModes.MaxThreshold || channel.WorkMode == ChannelListType.OutputWorkModes.MinMaxThreshold) {
                        if (!ConvertDouble.TryConvertToDouble(tbMaxValue.Text, out maxValue))
                            return;

                        channel.OutputMaxThreshold = maxValue;
                    }
                }
            }
        }
    }
}
