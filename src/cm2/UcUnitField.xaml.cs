/*
 * A WPF control that stands for one unit. It builds a DataReaderPort for that unit, shows the
 * port's status, counters, connection details and latest event, and lets the user pick a serial
 * port and tick the unit. The port's events only record state in fields: a received flag, the last
 * event and a log capped at 50 lines. RefreshDataPortInfo turns that state into labels, colours
 * and a progress strip on each call. SetDisplayMode switches between the unit-selection layout and
 * the recording layouts. Start, Pause and Stop pass through to the port, GetData counts valid and
 * repeated reads, and selection changes are raised through selectionChanged.
 */
using dct;
using dmslib;
using PLCComm;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace cm
{
    /// <summary>
    /// Interaction logic for UcUnitField.xaml
    /// </summary>
    public partial class ucUnitField : UserControl
    {
        /// <summary>
        /// SelectingUnits shows the connect checkbox and, for non-USB units, the port combo box.
        /// Recording and RecordingPreview show the settings button and a connection label instead.
        /// Recording also changes the status wording and the Ready colour in RefreshDataPortInfo.
        /// </summary>
        public enum DisplayModes
        {
            SelectingUnits = 0,
            RecordingPreview = 1,
            Recording = 2
        }
        /// <summary>
        /// Compared with previousDisplayMode in RefreshDataPortInfo, so a mode change forces the
        /// status label to be rewritten even when the port status stays the same.
        /// </summary>
        private DisplayModes displayMode = DisplayModes.SelectingUnits;
        private DisplayModes previousDisplayMode = DisplayModes.SelectingUnits;

        MainData mainData;
        LngDictionary dictionary;

        public UnitListType unit;
        public DataReaderPort dataPort;
        public DataReaderPort.DataPortInfoType dataPortInfo;
        /// <summary>
        /// Rolling log of port log messages, each prefixed with the local time; it never holds more
        /// than 50 entries.
        /// </summary>
        public List<string> messages = new List<string>();

        /// <summary>
        /// Counts of valid and non-valid reads made through GetData. They are shown as "received /
        /// repeated" in lblCounter and zeroed by ResetAll.
        /// </summary>
        uint receivedCounter = 0;
        uint repeatedCounter = 0;
        /// <summary>
        /// Last status rendered into lblStatus. Because it starts at Error, the first refresh
        /// rewrites the label for any other status or for any mode other than SelectingUnits.
        /// </summary>
        DataReaderPort.Statuses dataPortPreviousStatus = DataReaderPort.Statuses.Error;
        /// <summary>
        /// When not blank, channelListsReady stores the names of the port's DMH total input
        /// channels in the database under this job.
        /// </summary>
        public string JobIdentifier { get; set; }

        /// <summary>
        /// Raised with this control's port when the unit is ticked or unticked and when a refresh
        /// renders Ready. The constructor attaches a handler, so the event has a subscriber
        /// whenever it is raised here.
        /// </summary>
        public delegate void SelectionChanged(DataReaderPort port);
        public event SelectionChanged selectionChanged;

        /// <summary>
        /// Captured when the control is created and used as the owner of the modal settings dialog.
        /// </summary>
        Window window = Application.Current.MainWindow;

        /// <summary>
        /// InitializeComponent must run before lblName and SetDisplayMode, because both touch XAML
        /// elements. dataPortInfo caches the port's info object, and every refresh reads through
        /// that cached reference.
        /// </summary>
        public ucUnitField(UnitListType unit, MainData mainData, LngDictionary dictionary, DisplayModes displayMode)
        {
            this.unit = unit;
            this.mainData = mainData;
            this.dictionary = dictionary;

            InitializeComponent();

            // Each control owns its own port, built from the same unit, data and dictionary
            // objects.
            dataPort = new DataReaderPort(unit, mainData, dictionary);
            dataPortInfo = dataPort.DataPortInfo;
            lblName.Content = unit.nameTranslation + " (" + unit.id + ")";

            SetDisplayMode(displayMode);

            // Handlers are attached after SetDisplayMode. Any of them may run on a non-UI thread;
            // only channelListsReady touches UI elements, and it goes through the Dispatcher.
            dataPort.dataReceived += dataPort_dataReceived;
            dataPort.logMessage += dataPort_logMessage;
            dataPort.DataPortInfo.dataPortInfoChanged += DataPortInfo_dataPortInfoChanged;
            dataPort.channelListsReady += dataPort_channelListsReady;
            dataPort.receivedData += DataPort_receivedData;

            selectionChanged += ucUnitField_selectionChanged;
        }

        /// <summary>
        /// Most recent event or diagnostic message from the port, converted to an EventLogger
        /// entry. Each new message replaces it, and RefreshDataPortInfo renders it into tbEvents.
        /// </summary>
        private EventLogger.EventType lastEvent = null;
        /// <summary>
        /// Only EventOrDiagnosticMessage payloads are handled; any other incoming object is
        /// ignored. Nothing is drawn here, because the UI update waits for the next refresh.
        /// </summary>
        private void DataPort_receivedData(DataReaderPort port, object incomingData)
        {
            if (incomingData is PLCComm.DataPort.EventOrDiagnosticMessage)
            {
                PLCComm.DataPort.EventOrDiagnosticMessage eodm = incomingData as PLCComm.DataPort.EventOrDiagnosticMessage;
                EventLogger.EventType et = new EventLogger.EventType();
                // Datetime keeps the PC receive time, which the 3-second greying rule in
                // RefreshDataPortInfo measures against. SenderDateTimeUTC keeps the PLC time,
                // which is the one displayed.
                et.Datetime = eodm.dateAndTimePC;
                // Message text is chosen by the dictionary's five-character language code.
                et.Text = eodm.GetMessageOrDefault(dictionary.inFiveCHarLanguage);
                et.SenderDateTimeUTC = eodm.dateAndTimePLC;
                et.SenderEventID = (int)eodm.id;
                et.TypeOfEventInt = (int)eodm.eventType;
                et.EventStateInt = (int)eodm.eventState;
                et.MessageCode = eodm.messageCode;
                et.SenderName = port.unit.nameTranslation;
                et.SenderUID = port.unit.uid;
                et.IsReadOnly = true;
                lastEvent = et;
            }
        }

        private void ucUnitField_selectionChanged(DataReaderPort port)
        {
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            RefreshDataPortInfo();
        }

        /// <summary>
        /// Sets the mode and the matching visibility only; the status label follows on the next
        /// RefreshDataPortInfo, which sees the mode change. USB units in SelectingUnits show the
        /// label instead of the combo.
        /// </summary>
        public void SetDisplayMode(DisplayModes displayMode)
        {
            this.displayMode = displayMode;

            if (displayMode == DisplayModes.SelectingUnits)
            {
                ShowConnectCheckBox = true;
                ShowSettingsButton = false;

                UnitList.Connections connection = UnitList.GetConnection(unit.connectionType);
                if (connection==UnitList.Connections.Usb)
                {
                    cbConnection.Visibility = Visibility.Collapsed;
                    lblConnection.Visibility = Visibility.Visible;
                }
                else
                {
                    // Rebuilds the combo from the current serial ports, probing each one other
                    // than the selected item for up to 100 ms.
                    RefrechCbConnection();
                    // Selects the entry whose text equals the unit's stored port name. If none
                    // matches, any selection RefrechCbConnection kept stays in place.
                    foreach (ComboBoxItem item in cbConnection.Items)
                    {
                        string cbItemConName = item.Content as string;
                        if (cbItemConName == unit.comPortName)
                        {
                            cbConnection.SelectedItem = item;
                            break;
                        }
                    }
                    cbConnection.Visibility = Visibility.Visible;
                    lblConnection.Visibility = Visibility.Collapsed;
                }
            }
            else if (displayMode == DisplayModes.Recording || displayMode == DisplayModes.RecordingPreview)
            {
                ShowConnectCheckBox = false;
                ShowSettingsButton = true;
                cbConnection.Visibility = Visibility.Collapsed;
                lblConnection.Visibility = Visibility.Visible;
            }
        }
        
        #region data port

        /// <summary>
        /// Set by the data event. RefreshDataPortInfo clears it when the progress strip finishes in
        /// Recording mode, or at once in other modes.
        /// </summary>
        private bool dataReceivedFlag = false;
        private bool dataRepeatedFlag = false;

        /// <summary>
        /// Only raises the flag; the values themselves are fetched through GetData.
        /// </summary>
        private void dataPort_dataReceived(DataReaderPort port, double[] data)
        {
            dataReceivedFlag = true;
        }

        private void dataPort_logMessage(DataReaderPort port, string message)
        {
            messages.Add(DateTime.Now.ToLongTimeString() + ": " + message);
            // Caps the log at 50 lines by dropping the oldest entry.
            if (messages.Count > 50) messages.RemoveAt(0);
        }

        private void DataPortInfo_dataPortInfoChanged(DataReaderPort.DataPortInfoType sender)
        {

        }

        /// <summary>
        /// Invoke is synchronous, so the port's raising thread waits until the UI work below is
        /// done. The settings button is enabled whenever channel lists arrive, matching Stop, which
        /// disables it.
        /// </summary>
        private void dataPort_channelListsReady(DataReaderPort port)
        {
            // port is shared with UI so we have to use Dispatcher to access UI
            this.Dispatcher.Invoke(
                new Action(() => {
                    btnSettings.IsEnabled = true;

                    if (dataPort.dataReaderChannelList.channelListInputs.Count > 0)
                    {
                        // Writes nothing when there are no input channels or no job identifier.
                        // Each input channel marked IsDMHTotal is stored under the key job, unit
                        // id and channel name.
                        if (!string.IsNullOrWhiteSpace(JobIdentifier))
                        {
                            DB db = new DB(mainData);
                            foreach (var channel in dataPort.dataReaderChannelList.channelListInputs)
                            {
                                if (channel.IsDMHTotal)
                                    db.UpdateInChannelNamesTable(JobIdentifier, unit.id, channel.name, channel);
                            }
                        }
                    }
                }),
                null);

        }

        private void UpdateChannelList()
        {
        }
        #endregion

        #region other methods

        /// <summary>
        /// Runs in three parts. The status label is rewritten only when the status or display mode
        /// changed since the last rendered call. The colour rectangle, detail labels, event line
        /// and connect grid are redrawn on every call. In Recording mode, each call also advances
        /// the progress strip by elapsed time.
        /// </summary>
        public void RefreshDataPortInfo()
        {
            if (dataPortInfo.Status != dataPortPreviousStatus || previousDisplayMode != displayMode)
            {
                if (dataPortInfo.Status == DataReaderPort.Statuses.Init)
                {
                    lblStatus.Content = dictionary.Translate("Init");
                }
                else if (dataPortInfo.Status == DataReaderPort.Statuses.NotAvailable)
                {
                    lblStatus.Content = dictionary.Translate("notAvailable");
                }
                else if (dataPortInfo.Status == DataReaderPort.Statuses.Ready)
                {
                    // A port already Started when it turns Ready shows the control and marks the
                    // unit selected and ticked.
                    if (dataPort.dataPortState == DataReaderPort.DataPortStates.Started)
                    {
                        ShowControl = true;
                        unit.isSelected = true;
                        cbConnect.IsChecked = true;
                    }
                    // Raised on each change into Ready, and on a mode change while Ready, whether
                    // or not the port has started.
                    selectionChanged(dataPort);

                    // Recording uses the short "OK"/"error" wording; the other modes use
                    // "ready_status"/"notReady_status".
                    if(displayMode == DisplayModes.Recording)
                    lblStatus.Content = dictionary.Translate("OK");
                    else
                    lblStatus.Content = dictionary.Translate("ready_status");
                }
                else if (dataPortInfo.Status == DataReaderPort.Statuses.Warning)
                {
                    lblStatus.Content = dictionary.Translate("warning");
                }
                else if (dataPortInfo.Status == DataReaderPort.Statuses.Error)
                {
                    if (displayMode == DisplayModes.Recording)
                        lblStatus.Content = dictionary.Translate("error");
                    else
                    lblStatus.Content = dictionary.Translate("notReady_status");
                }
                // Stored only when the label was rewritten, so the next call compares against what
                // is on screen.
                dataPortPreviousStatus = dataPortInfo.Status;
                previousDisplayMode = displayMode;
            }

            // Colour map: Init is transparent, NotAvailable and Error are red, Warning is yellow,
            // and Ready is green except in Recording mode, where it is transparent.
            if (dataPortInfo.Status == DataReaderPort.Statuses.Init)
            {
                RectangleShowState(Brushes.Transparent);
            }
            else if (dataPortInfo.Status == DataReaderPort.Statuses.NotAvailable)
            {
                RectangleShowState(Brushes.Red);
            }
            else if (dataPortInfo.Status == DataReaderPort.Statuses.Ready)
            {
                if (displayMode == DisplayModes.Recording)
                    RectangleShowState(Brushes.Transparent);
                else
                    RectangleShowState(Brushes.Green);
            }
            else if (dataPortInfo.Status == DataReaderPort.Statuses.Warning)
            {
                RectangleShowState(Brushes.Yellow);
            }
            else if (dataPortInfo.Status == DataReaderPort.Statuses.Error)
            {
                RectangleShowState(Brushes.Red);
                
            }

            lblConnection.Content = dataPortInfo.ConnectionName;
            lblCounter.Content = receivedCounter.ToString() + " / " + repeatedCounter.ToString();
            lblChannelListDetails.Content = dataPortInfo.ChannelListInfo;
            lblConnectionState.Content = dataPortInfo.ConnectionState;
            lblIncomingData.Content = dataPortInfo.IncomingData + " / " + dataPortInfo.IncomingDataInterval;
            lblMAC.Content = dataPortInfo.MACAddress;
            lblMAC2.Content = dataPortInfo.MACAddress;

            // Builds "time: text (type/state)". The time appears only when the PLC timestamp is
            // not the default DateTime. The translated type/state suffix is left off for
            // ActivitySchedule, NoType or NoState.
            string txt = "";
            if(lastEvent != null)
            {
                if(lastEvent.SenderDateTimeUTC != default(DateTime))
                    txt += lastEvent.SenderDateTimeUTC.ToLongTimeString() + ": ";
                txt += lastEvent.Text;
                if(lastEvent.TypeOfEvent != EventLogger.EventType.Types.ActivitySchedule && lastEvent.TypeOfEvent != EventLogger.EventType.Types.NoType &&
                    lastEvent.EventState != EventLogger.EventType.States.NoState)
                    txt += " (" + dictionary.Translate(lastEvent.TypeOfEvent.ToString()) + "/" + dictionary.Translate(lastEvent.EventState.ToString()) + ")";
                // Shift start is dark orange, shift end and breakdown end are green, breakdown
                // start is red, and everything else is black.
                if (lastEvent.TypeOfEvent == EventLogger.EventType.Types.ActivityShift && lastEvent.EventState == EventLogger.EventType.States.Start) tbEvents.Foreground = Brushes.DarkOrange;
                else if (lastEvent.TypeOfEvent == EventLogger.EventType.Types.ActivityShift && lastEvent.EventState == EventLogger.EventType.States.End) tbEvents.Foreground = Brushes.Green;
                else if (lastEvent.TypeOfEvent == EventLogger.EventType.Types.Breakdown && lastEvent.EventState == EventLogger.EventType.States.Start) tbEvents.Foreground = Brushes.Red;
                else if (lastEvent.TypeOfEvent == EventLogger.EventType.Types.Breakdown && lastEvent.EventState == EventLogger.EventType.States.End) tbEvents.Foreground = Brushes.Green;
                else tbEvents.Foreground = Brushes.Black;

                // Overrides the colour once the PC receive time is more than 3 seconds old. For
                // example, an event received at 10:00:00 and refreshed at 10:00:04 turns gray.
                if (((DateTime.Now - lastEvent.Datetime).TotalSeconds > 3)) tbEvents.Foreground = Brushes.Gray;
            }
            tbEvents.Text = txt;
            // The second event text box mirrors the first in both text and colour.
            tbEvents2.Text = tbEvents.Text;
            tbEvents2.Foreground = tbEvents.Foreground;

            EnableGdConnect();

            // The first refresh after data arrives records the start time and passes 0, which
            // resets the strip. Later refreshes pass half the elapsed milliseconds. At 150 ms, 75
            // gives a 75-wide bar growing from the left. At 300 ms, 150 gives a right-aligned bar
            // of width 50. At 400 ms or more, the call returns false, both flags clear, and the
            // next data restarts the cycle.
            if (dataReceivedFlag)
            {
                if (displayMode == DisplayModes.Recording)
                {
                    DateTime now = DateTime.Now;
                    int diffMs = 0;
                    if (!animationInProgress)
                    {
                        animationaPreviousDt = now;
                        animationInProgress = true;
                    }
                    else
                        diffMs = (int)(now - animationaPreviousDt).TotalMilliseconds / 2;  // 2 - refresh time is ~ 2ms

                    // A negative difference, such as after the clock moves back, restarts timing
                    // from now.
                    if (diffMs < 0)
                    {
                        diffMs = 0;
                        animationaPreviousDt = now;
                    }

                    if (!RectangleStartAnimation2(Brushes.Green, diffMs))
                    {
                        dataReceivedFlag = false;
                        animationInProgress = false;
                    }
                }
                else
                    dataReceivedFlag = false;
            }
            else
            {
                // While no data is pending, the start time follows the clock.
                animationaPreviousDt = DateTime.Now;
            }

            if (dataRepeatedFlag)
            {
            }
        }

        /// <summary>
        /// Keeps the last ShowMore value, because the property has no getter. Rectangle_MouseDown_1
        /// toggles from it.
        /// </summary>
        private bool showMore = false;
        /// <summary>
        /// This and the two following properties are set-only; false collapses the element rather
        /// than hiding it.
        /// </summary>
        public bool ShowControl
        {
            set
            {
                if (value)
                    this.Visibility = Visibility.Visible;
                else
                    this.Visibility = Visibility.Collapsed;
            }
        }

        public bool ShowConnectCheckBox
        {
            set
            {
                if (value)
                    this.gdConnect.Visibility = Visibility.Visible;
                else
                    this.gdConnect.Visibility = Visibility.Collapsed;
            }
        }

        public bool ShowSettingsButton
        {
            set
            {
                if (value)
                    this.gdSettings.Visibility = Visibility.Visible;
                else
                    this.gdSettings.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Which details border opens depends on the mode at the moment of setting. Hiding
        /// collapses both, so a mode change while open leaves the same border showing.
        /// </summary>
        public bool ShowMore
        {
            set
            {
                if (value)
                {
                    if(displayMode == DisplayModes.SelectingUnits)
                        bdMore.Visibility = Visibility.Visible;
                    else
                        bdMore2.Visibility = Visibility.Visible;
                }
                else
                {
                    bdMore.Visibility = Visibility.Collapsed;
                    bdMore2.Visibility = Visibility.Collapsed;
                }

                showMore = value;
            }
        }

        #endregion

        #region animations

        /// <summary>
        /// Reference time for RectangleStartAnimation2's elapsed-time frames. animationInProgress
        /// marks whether a strip cycle has started.
        /// </summary>
        private DateTime animationaPreviousDt = DateTime.Now;
        private bool animationInProgress = false;
        /// <summary>
        /// Fixes the status rectangle at 100 by 16 each time its colour is set.
        /// </summary>
        private void RectangleShowState(Brush brush)
        {
            Rectangle rect = rctStatus;
            rect.Fill = brush;
            rect.Height = 16;
            rect.Width = 100;
        }
        /// <summary>
        /// Draws one frame of rctProgress from a step value and returns whether more frames remain.
        /// 0 resets it to a left-aligned zero width with a 2 px bottom margin. 1 to 99 sets the
        /// width to the step. 100 to 199 right-aligns it with width 200 minus the step. 200 or more
        /// empties it and returns false. The local below hides the field of the same name; the
        /// caller updates the field from the result.
        /// </summary>
        private bool RectangleStartAnimation2(Brush brush, int differenceMs)
        {
            // rectangle style, width etc should be defined in WPF to reduce amount of code, but ShiftMonitor is using different style

            bool animationInProgress = true;

            Rectangle rect = rctProgress;
            rect.Fill = brush;

            if (differenceMs == 0)
            {
                rect.HorizontalAlignment = HorizontalAlignment.Left;
                rect.VerticalAlignment = VerticalAlignment.Bottom;
                rect.Margin = new Thickness(0, 0, 0, 2);
                rect.Height = 16;
                rect.Width = 0;
            }
            else if(differenceMs < 100)
            {
                rect.Width = differenceMs; 
            }
            else if (differenceMs < 200)
            {
                int d = 200 - differenceMs;
                rect.HorizontalAlignment = HorizontalAlignment.Right;
                rect.Width = d;
            }
            else
            {
                rect.Width = 0;
                animationInProgress = false;
            }

            return animationInProgress;
        }

        /// <summary>
        /// Animates a strip on a background thread. A new Rectangle is created on the UI thread and
        /// assigned to the captured variable. Its width grows from 0 to 100 over about 200 ms, then
        /// it right-aligns and shrinks to 0 over about 200 ms, polling every 5 ms. The thread
        /// sleeps one second before ending.
        /// </summary>
        private void RectangleStartAnimation(Brush brush, bool smallRect)
        {
            // rectangle style, width etc should be defined in WPF to reduce amount of code, but ShiftMonitor is using different style

            Rectangle rect = rctProgress;

            Thread thread = new Thread(new ThreadStart(() =>
            {
                DateTime start = DateTime.Now;

                // Invoke blocks until the rectangle exists, so the loops below always see the new
                // instance.
                Dispatcher.Invoke((Action)delegate ()
                {
                    rect = new Rectangle();
                    rect.Fill = brush;
                    rect.HorizontalAlignment = HorizontalAlignment.Left;
                    rect.VerticalAlignment = VerticalAlignment.Bottom;
                    rect.Margin = new Thickness(0, 0, 0, 2);
                    if (smallRect) rect.Height = 4; else rect.Height = 16;
                    rect.Width = 0;
                });

                int difference = 0;
                start = DateTime.Now;
                while (difference < 100)
                {
                    if (rect == null) return;

                    // Half the elapsed milliseconds, capped at 100. For example, 120 ms gives a
                    // width of 60.
                    difference = (int)(DateTime.Now - start).TotalMilliseconds / 2; // 2 - refresh time is ~ 2ms
                    if (difference > 100) difference = 100;

                    // The lambda captures the variable difference, so it applies whatever value
                    // the variable holds when the dispatcher runs it.
                    this.Dispatcher.BeginInvoke((Action)delegate ()
                    {
                        rect.Width = difference;
                    });

                    Thread.Sleep(5);
                }

                this.Dispatcher.BeginInvoke((Action)delegate ()
                {
                    rect.HorizontalAlignment = HorizontalAlignment.Right;
                });

                start = DateTime.Now;
                while (difference > 0)
                {
                    if (rect == null) return;
                    // Counts down from 100. For example, 50 ms into the shrink phase gives a width
                    // of 75.
                    difference = 100 - (int)(DateTime.Now - start).TotalMilliseconds / 2;  // 2 - refresh time is ~ 2ms
                    if (difference < 0) difference = 0;

                    this.Dispatcher.BeginInvoke((Action)delegate ()
                    {
                        rect.Width = difference;
                    });

                    Thread.Sleep(5);
                }
                Thread.Sleep(1000);
            }));
            // A background thread does not keep the process alive after the main window closes.
            thread.IsBackground = true;
            thread.Start();

        }

        #endregion

        public bool CheckIfDataAvailable()
        {
            return dataPort.CheckIfDataAvailable();
        }

        /// <summary>
        /// Each read is counted as received when valid and as repeated otherwise. The label shows
        /// the new counts at the next refresh or ResetAll.
        /// </summary>
        public void GetData(out double[] data, out string channelString, out bool isValidData)
        {
            dataPort.GetData(out data, out channelString, out isValidData);
            if(isValidData)
                receivedCounter++;
            else
            {
                repeatedCounter++;
            }
        }

        #region method handling connection with unit

        /// <summary>
        /// Rebuilds the list on each opening, so newly attached ports appear and ports that cannot
        /// be opened are disabled.
        /// </summary>
        private void cbConnection_DropDownOpened(object sender, EventArgs e)
        {
            RefrechCbConnection();
        }
        /// <summary>
        /// Runs on every close, even with an unchanged selection, so the port is always stopped and
        /// restarted. With no selection, the unit is unticked and the port name becomes an empty
        /// string.
        /// </summary>
        private void cbConnection_DropDownClosed(object sender, EventArgs e)
        {
            string portName = "";

            // The port stops before its port name changes and starts again after.
            dataPort.Stop();

            if (cbConnection.SelectedIndex == -1)
            {
                cbConnect.IsChecked = false;
                unit.isSelected = false;
            }
            else
            {
                ComboBoxItem item = cbConnection.SelectedItem as ComboBoxItem;
                portName = item.Content as string;
            }

            EnableGdConnect();

            dataPort.unit.comPortName = portName;

            dataPort.Start();
        }

        /// <summary>
        /// Rebuilds the items from SerialPort.GetPortNames and keeps the previous selection by
        /// matching its text. Every other port is disabled if it cannot be opened within 100 ms.
        /// With no ports, the list ends up empty and unselected.
        /// </summary>
        private void RefrechCbConnection()
        {
            // refresch cbox
            string selectedCbItemContent = "";
            if (cbConnection.SelectedItem != null)
            {
                ComboBoxItem item = cbConnection.SelectedItem as ComboBoxItem;
                selectedCbItemContent = item.Content as string;
            }
            cbConnection.Items.Clear();

            List<string> ports = SerialPort.GetPortNames().ToList();
            if (ports.Count > 0)
            {
                // Sorted by the default culture string comparison, so "COM10" comes before "COM2".
                ports.Sort();
                foreach (string item in ports)
                {
                    ComboBoxItem cbItem = new ComboBoxItem();
                    cbItem.HorizontalContentAlignment = HorizontalAlignment.Center;
                    cbItem.VerticalContentAlignment = VerticalAlignment.Center;
                    cbItem.Height = 30;
                    cbItem.Content = item;
                    cbConnection.Items.Add(cbItem);
                    if (item == selectedCbItemContent)
                        cbConnection.SelectedItem = cbItem;

                    // if is not port taken by this unit, check if port is available and active.
                    if (item != selectedCbItemContent)
                    {
                        if (!CheckPort2(item))
                        {
                            cbItem.IsEnabled = false;
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Run check in separate task because in case of virtual ports opening the port can take over 10 seconds to complete, and we only want to wait 100 ms.
        /// </summary>
        /// <param name="portName"></param>
        /// <returns></returns>
        public bool CheckPort2(string portName)
        {
            // Returns false unless the probe task finishes with a successful open within 100 ms. A
            // slower probe keeps running in the background after false is returned. Each call can
            // block the calling thread for up to 100 ms.
            bool result = false;

            System.Threading.Tasks.Task task1 = new System.Threading.Tasks.Task(() => {
                result = CheckPort(portName);
            });

            task1.Start();
            task1.Wait(100);
            return result;
        }
        /// <summary>
        /// Opens and closes the port. Any exception from Open gives false, and finally closes it
        /// only if it actually opened.
        /// </summary>
        private bool CheckPort(string portName)
        {
            SerialPort port = new SerialPort(portName);
            try
            {
                port.Open();
                return true;
            }
            catch
            {
                return false;
            }
            finally
            {
                if (port.IsOpen)
                    port.Close();
            }
        }

        /// <summary>
        /// Only enables the grid when an item is selected; clearing the selection is handled in
        /// DropDownClosed.
        /// </summary>
        private void cbConnection_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cbConnection.SelectedItem != null)
                EnableGdConnect();
        }
        #endregion

        #region method handling checkbox near the unit (unit connection)
        /// <summary>
        /// Unticks and deselects without raising selectionChanged.
        /// </summary>
        public void UnselectUnit()
        {
            unit.isSelected = false;
            cbConnect.IsChecked = false;
        }

        /// <summary>
        /// Dims the connect grid to 0.3 and disables it when the combo is visible with no
        /// selection, or when the port is NotAvailable. In the NotAvailable case it also deselects
        /// the unit but leaves the checkbox state alone. Otherwise the grid is enabled and fully
        /// opaque.
        /// </summary>
        private void EnableGdConnect()
        {
            if (cbConnection != null)
            {
                if (cbConnection.Visibility == Visibility.Visible)
                {
                    if (cbConnection.SelectedIndex == -1)
                    {
                        gdConnect.IsEnabled = false;
                        gdConnect.Opacity = 0.3;
                        return;
                    }
                }
            }

            if (dataPortInfo.Status == DataReaderPort.Statuses.NotAvailable)
            {
                gdConnect.IsEnabled = false;
                gdConnect.Opacity = 0.3;
                unit.isSelected = false;
            }
            else
            {
                gdConnect.IsEnabled = true;
                gdConnect.Opacity = 1;
            }
        }

        /// <summary>
        /// Clicking the rectangle toggles the checkbox and the unit selection together, then raises
        /// selectionChanged.
        /// </summary>
        private void Rectangle_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (cbConnect.IsChecked.GetValueOrDefault())
            {
                cbConnect.IsChecked = false;
                unit.isSelected = false;
            }
            else
            {
                cbConnect.IsChecked = true;
                unit.isSelected = true;
            }
            selectionChanged(dataPort);
        }

        /// <summary>
        /// The checkbox has already toggled itself when Click fires, so only the unit flag follows
        /// it.
        /// </summary>
        private void cbConnect_Click(object sender, RoutedEventArgs e)
        {
            if (cbConnect.IsChecked.GetValueOrDefault())
            {
                unit.isSelected = true;
            }
            else
            {
                unit.isSelected = false;
            }
            selectionChanged(dataPort);
        }
        #endregion

        /// <summary>
        /// Zeroes both counters, updates the label at once instead of waiting for a refresh, and
        /// resets the port's totals.
        /// </summary>
        public void ResetAll()
        {
            receivedCounter = 0;
            repeatedCounter = 0;
            lblCounter.Content = receivedCounter.ToString() + " / " + repeatedCounter.ToString();
            dataPort.ResetTotals();
        }

        public void SetTotal(string channelName, double newValue)
        {
            dataPort.SetTotal(channelName, newValue);
        }

        public void ResetLatch(string channelName)
        {
            dataPort.ResetLatch(channelName);
        }

        private void btnSettings_Click(object sender, RoutedEventArgs e)
        {
            // Modal dialog on the port, owned by the main window captured at construction.
            Settings settings = new Settings(mainData, dictionary, dataPort);
            settings.Owner = window;
            settings.ShowDialog();
        }

        public void Start()
        {
            dataPort.Start();
        }
        /// <summary>
        /// Switching to RecordingPreview makes the next refresh rewrite the status label with the
        /// non-recording wording.
        /// </summary>
        public void Pause()
        {
            dataPort.Pause();
            SetDisplayMode(DisplayModes.RecordingPreview);
        }

        public void Stop()
        {
            dataPort.Stop();
            // Disabled until channelListsReady fires again.
            btnSettings.IsEnabled = false;
        }

        private void Rectangle_MouseDown_1(object sender, MouseButtonEventArgs e)
        {
            // Toggles the details border from the remembered showMore value.
            ShowMore = !showMore;
        }
    }
}
