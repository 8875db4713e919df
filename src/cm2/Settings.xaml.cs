/*
 * Builds a settings window whose tabs list one row control per channel from the data reader's
 * channel lists: totals, outputs, per-input filter and offset calibration, and virtual channels.
 * Window_Loaded fills every list once, hides the totals, outputs and virtual tabs when their lists
 * are empty, and then picks the first visible tab. For device-backed totals and outputs it first
 * reads the channel's configuration from the device and adds a row only when that read succeeds. A
 * one-second timer refreshes each output row's ON/OFF state; it starts only when output rows exist
 * and stops when the window closes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using PLCComm.DataPort;
using dct;
using dmslib;
using System.ComponentModel;

namespace cm
{
    public partial class Settings : System.Windows.Window
    {
        private MainData mainData=null;
        private LngDictionary dictionary=null;
        private DataReaderPort dataReaderPort=null;

        /// <summary>
        /// DispatcherTimer raises Tick on the window's UI thread, so the tick handler can update
        /// the output rows directly.
        /// </summary>
        private DispatcherTimer timer1 = new DispatcherTimer();

        public Settings(MainData mainData, LngDictionary dictionary, DataReaderPort dataReaderPort)
        {
            timer1.Tick += new EventHandler(timer1_Timer);
            timer1.Interval = TimeSpan.FromMilliseconds(1000);

            this.mainData = mainData;
            this.dictionary = dictionary;
            this.dataReaderPort = dataReaderPort;
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (dataReaderPort.dataReaderChannelList.channelListTotals.Count > 0) {
                foreach (ChannelListType channel in dataReaderPort.dataReaderChannelList.channelListTotals) {
                    // Device-backed totals get their configuration read from the device first;
                    // other totals get a row with a null configuration.
                    if (channel.IsDMHTotal) {
                        ChannelConfig channelConfig;
                        // When the read fails nothing is added, so that channel has no row in the
                        // tab.
                        if (dataReaderPort.dataObject.dataPort.Read_ChannelConfig_WithoutNameAndUnit(channel.DMHChannelNumber, 1000, out channelConfig)) {
                            ucSetTotalField u = new ucSetTotalField(mainData, dataReaderPort, channel, channelConfig);
                            lvTotals.Items.Add(u);
                        }
                        else {
                        }
                    }
                    else {
                        ucSetTotalField u = new ucSetTotalField(mainData, dataReaderPort, channel, null);
                        lvTotals.Items.Add(u);
                    }
                }
            }
            else {
                tiTotals.Visibility = Visibility.Hidden;
            }
            if (dataReaderPort.dataReaderChannelList.channelListOutputs.Count > 0) {
                foreach (ChannelListType channel in dataReaderPort.dataReaderChannelList.channelListOutputs) {
                    if (channel.IsDMHOutput) {
                        OutputChannelConfig channelConfig;
                        if (dataReaderPort.dataObject.dataPort.Read_OutputChannelConfig(channel.DMHOutputChannelNumber, 1000, out channelConfig)) {
                            // The thresholds and work mode are copied onto the channel before the
                            // row is created, because ucOutputSetPointField's constructor reads
                            // them from the channel to fill and enable its text boxes.
                            channel.OutputMinThreshold = channelConfig.MinValue;
                            channel.OutputMaxThreshold = channelConfig.MaxValue;
                            // Maps the device's numeric mode onto the enum member with the same
                            // integer value; if none matches, WorkMode keeps whatever value it
                            // already had.
                            foreach (ChannelListType.OutputWorkModes mode in Enum.GetValues(typeof(ChannelListType.OutputWorkModes))) {
                                if ((int)mode == channelConfig.Mode) {
                                    channel.WorkMode = mode;
                                    break;
                                }
                            }
                            ucOutputSetPointField u = new ucOutputSetPointField(mainData, dataReaderPort, channel, channelConfig);
                            lvOutputs.Items.Add(u);
                        }
                        else {
                        }
                    }
                    else {
                        ucOutputSetPointField u = new ucOutputSetPointField(mainData, dataReaderPort, channel, null);
                        lvOutputs.Items.Add(u);
                    }
                }
                // The timer runs only when at least one row was added, which also means
                // channelListOutputs is non-empty when timer1_Timer reads its first element.
                if (lvOutputs.Items.Count > 0)
                    timer1.Start();
            }
            else {
                tiOutputs.Visibility = Visibility.Hidden;
            }

            // The input tabs are never hidden, so the channel settings and calibration tabs stay
            // visible even when channelListInputs is empty.
            foreach (ChannelListType channel in dataReaderPort.dataReaderChannelList.channelListInputs) {
                ucChannelSettingsField u = new ucChannelSettingsField(mainData, dataReaderPort, channel);
                lvChannelSettings.Items.Add(u);
            }

            foreach (ChannelListType channel in dataReaderPort.dataReaderChannelList.channelListInputs) {
                ucCalibrateOfssetField u = new ucCalibrateOfssetField(mainData, dataReaderPort, channel);
                lvCalibrateOffset.Items.Add(u);
            }

            // Virtual channels reuse the total row, with no device configuration.
            if (dataReaderPort.dataReaderChannelList.channelListVirtualChannels.Count > 0) {
                foreach (ChannelListType channel in dataReaderPort.dataReaderChannelList.channelListVirtualChannels) {
                    ucSetTotalField u = new ucSetTotalField(mainData, dataReaderPort, channel, null);
                    lvVirtualChannels.Items.Add(u);
                }
            }
            else {
                tiVirtual.Visibility = Visibility.Hidden;
            }

            // Tab preference is totals, then outputs, then channel settings, which is a tab that
            // is never hidden.
            if (tiTotals.Visibility == Visibility.Visible)
                tcTabs.SelectedItem = tiTotals;
            else {
                if (tiOutputs.Visibility == Visibility.Visible)
                    tcTabs.SelectedItem = tiOutputs;
                else
                    tcTabs.SelectedItem = tiChannelSettings;
            }
        }

        private void timer1_Timer(object sender, EventArgs e) {
            // The first output channel decides the mode for the whole list: if it is
            // device-backed, one state read from the device feeds all rows; otherwise each row
            // shows its own channel's OutValue.
            if (dataReaderPort.dataReaderChannelList.channelListOutputs[0].IsDMHOutput) {
                // When no port exists or it is disconnected, the read is skipped and the labels
                // keep their previous state.
                if (dataReaderPort.dataObject.dataPort != null) {
                    if (dataReaderPort.dataObject.dataPort.IsConnected) {
                        OutputsState dataBytes;
                        if (dataReaderPort.dataObject.dataPort.Read_OutputsState(1, 1000, out dataBytes)) {
                            foreach (ucOutputSetPointField u in lvOutputs.Items) {
                                u.RefreshOutputState(dataBytes.data);
                            }
                        }
                    }
                }
            }
            else {
                foreach (ucOutputSetPointField u in lvOutputs.Items) {
                    u.RefreshOutputState();
                }
            }
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e) {
            // Stopping here keeps further ticks from refreshing the rows after the window has
            // closed.
            timer1.Stop();
        }
    }
}
