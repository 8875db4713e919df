/*
 * Reads one unit in the background and keeps its latest channel values. Start takes a new run
 * number and starts a thread that first waits for the earlier reader thread, then loads the
 * channel file, opens the PLCComm port and polls every 100 ms. Events go out through receivedData.
 * A frame with a new id is turned by ReadFrame into values in channelListDAS order and raised
 * through dataReceived; a repeated id raises dataRepeated with a copy of the last values. Stop
 * ends the loop by changing the run number. dataLock guards the channel list, last values, frame
 * id and filter buffers, which the reader thread shares with callers of GetData, SetTotal,
 * ResetTotals and ResetLatch.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using dct;
using PLCComm;
using PLCComm.DataPort;

namespace dmslib
{
    /// <summary>
    /// Reads one unit through PLCComm: its channel list, its connection, its frames, totals and outputs.
    /// </summary>
    public class DataReaderPort
    {
        /// <summary>
        /// OK and ERROR have the same values as Ready and Error, so either name compares equal to
        /// its pair.
        /// </summary>
        public enum Statuses { Init, NotAvailable, Ready, Warning, Error, OK = Ready, ERROR = Error }
        /// <summary>
        /// Paused keeps the reader running; only the counting of Total and Virtual channels checks
        /// for Started.
        /// </summary>
        public enum DataPortStates { Stopped, Started, Paused }

        /// <summary>
        /// The same channel objects sit in channelListAll and in every role list that fits their
        /// kind, so a change to a channel's Value shows in all of them; a DMHTotal, for example, is
        /// in both the inputs and the totals lists.
        /// </summary>
        public class DataReaderChannelListType
        {
            public List<ChannelListType> channelListAll = new List<ChannelListType>();
            public List<ChannelListType> channelListInputs = new List<ChannelListType>();
            public List<ChannelListType> channelListTotals = new List<ChannelListType>();
            public List<ChannelListType> channelListOutputs = new List<ChannelListType>();
            public List<ChannelListType> channelListVirtualChannels = new List<ChannelListType>();
            /// <summary>The recorded channels in data-array order: every channel, as the channel file lists them.</summary>
            public List<ChannelListType> channelListDAS = new List<ChannelListType>();
        }

        public class DataPortInfoType
        {
            public Statuses Status = Statuses.Init;
            public string ConnectionName = "";
            public string ChannelListInfo = "";
            public string ConnectionState = "";
            /// <summary>Frames received, and milliseconds between the last two.</summary>
            public long IncomingData;
            public int IncomingDataInterval;
            public string MACAddress = "";

            public delegate void DataPortInfoChanged(DataPortInfoType sender);
            public event DataPortInfoChanged dataPortInfoChanged;

            internal void Changed()
            {
                dataPortInfoChanged?.Invoke(this);
            }
        }

        public delegate void LogMessage(DataReaderPort port, string message);
        public delegate void DataReceived(DataReaderPort port, double[] data);
        public delegate void DataRepeated(DataReaderPort port, double[] data);
        public delegate void PortEvent(DataReaderPort port);
        public delegate void ReceivedData(DataReaderPort port, object incomingData);
        public delegate void UnitUidChanged(DataReaderPort port, string newUid);
        public event LogMessage logMessage;
        public event DataReceived dataReceived;
        public event DataRepeated dataRepeated;
        public event PortEvent portConnected;
        public event ReceivedData receivedData;
        public event UnitUidChanged unitUidChanged;
        public event PortEvent channelListsReady;

        /// <summary>
        /// Every poll round waits this long, whether it brought a new frame, a repeated frame or no
        /// answer.
        /// </summary>
        private const int READ_PERIOD_MS = 100;
        /// <summary>
        /// Used as the timeout for opening the port, reading a frame and writing outputs and
        /// totals.
        /// </summary>
        private const int TIMEOUT_MS = 1000;
        /// <summary>Without a new frame for this long the port warns.</summary>
        private const int WARNING_MS = 2000;

        public UnitListType unit;
        public DataReaderChannelListType dataReaderChannelList = new DataReaderChannelListType();
        public DataObject dataObject = new DataObject();
        public DataPortInfoType DataPortInfo = new DataPortInfoType();
        public DataPortStates dataPortState = DataPortStates.Stopped;
        private MainData mainData;
        private LngDictionary dictionary;
        private readonly object dataLock = new object();
        /// <summary>
        /// Run number: each Start takes a new value and its thread loops while the value still
        /// matches; Stop increments it, so the running loop ends after its current round. It is
        /// volatile so the reader thread sees the change.
        /// </summary>
        private volatile int run = 0;
        /// <summary>
        /// The last started reader thread; the next Start's thread joins it, so a new loop begins
        /// only after the old one has left Run and closed its port.
        /// </summary>
        private Thread reader = null;
        /// <summary>
        /// Null until the first frame after a channel-list load; while null, the next frame counts
        /// as new whatever its id.
        /// </summary>
        private double[] lastValues = null;
        private uint lastFrameId;
        /// <summary>
        /// Set by ReadFrame and cleared by GetData, so GetData reports whether a frame came in
        /// since its previous call.
        /// </summary>
        private bool newFrame = false;
        /// <summary>
        /// For each channel, its last raw readings for the moving average, keyed by channel object;
        /// ReadChannelList clears them when it swaps the list.
        /// </summary>
        private readonly Dictionary<ChannelListType, Queue<double>> filterBuffers = new Dictionary<ChannelListType, Queue<double>>();

        public DataReaderPort(UnitListType unit, MainData mainData, LngDictionary dictionary)
        {
            this.unit = unit;
            this.mainData = mainData;
            this.dictionary = dictionary;
        }

        public bool IsModbusProtocol
        {
            get { return UnitList.GetConnection(unit.connectionType) == UnitList.Connections.Modbus; }
        }

        /// <summary>
        /// Connects and reads in the background; after Pause, counts the totals again.
        /// </summary>
        public void Start()
        {
            // From Paused, Start only resumes counting: the state becomes Started and the early
            // return keeps the running thread.
            if (dataPortState == DataPortStates.Paused)
                dataPortState = DataPortStates.Started;
            if (dataPortState == DataPortStates.Started)
                return;
            dataPortState = DataPortStates.Started;
            // The run number is captured before the thread starts, so the loop compares against
            // its own value.
            int thisRun = ++run;
            Thread previous = reader;
            reader = new Thread(() => { previous?.Join(); Run(thisRun); }) { IsBackground = true };
            reader.Start();
        }

        /// <summary>
        /// The totals stop; the port stays connected and goes on delivering.
        /// </summary>
        public void Pause()
        {
            if (dataPortState == DataPortStates.Started)
                dataPortState = DataPortStates.Paused;
        }

        public void Stop()
        {
            // The reader thread notices after its current round and closes the port; Stop itself
            // does not wait for it.
            run++;
            dataPortState = DataPortStates.Stopped;
            SetStatus(Statuses.Init, "Disconnected");
        }

        private void Log(string message)
        {
            logMessage?.Invoke(this, message);
        }

        private void SetStatus(Statuses status, string connectionState)
        {
            DataPortInfo.Status = status;
            DataPortInfo.ConnectionState = connectionState;
            DataPortInfo.Changed();
        }

        private void Run(int thisRun)
        {
            // An unreadable channel file ends the run with Error before any port is opened.
            string result = ReadChannelList();
            if (result != "true")
            {
                Log(result);
                dataPortState = DataPortStates.Stopped;
                SetStatus(Statuses.Error, result);
                return;
            }
            // Raised before connecting, so listeners can build their tables from the new channel
            // lists.
            channelListsReady?.Invoke(this);

            // A Usb unit opens "USB " plus its id, any other unit its COM port; an unknown
            // connection type counts as Usb.
            bool usb = UnitList.GetConnection(unit.connectionType) == UnitList.Connections.Usb;
            DataPortInfo.ConnectionName = usb ? "USB" : unit.comPortName;
            Port port = new Port(usb ? "USB " + unit.id : unit.comPortName);
            dataObject.dataPort = port;
            if (!port.Open(TIMEOUT_MS))
            {
                Log("Unit not available on '" + DataPortInfo.ConnectionName + "'");
                dataPortState = DataPortStates.Stopped;
                SetStatus(Statuses.NotAvailable, "Not available");
                return;
            }
            DataPortInfo.MACAddress = port.MACAddress;
            // The port's MAC becomes the unit's uid; unitUidChanged fires only when it differs
            // from the stored uid.
            if (unit.uid != port.MACAddress)
            {
                unit.uid = port.MACAddress;
                unitUidChanged?.Invoke(this, unit.uid);
            }
            Log("Connected on '" + DataPortInfo.ConnectionName + "', MAC " + port.MACAddress);
            SetStatus(Statuses.Ready, "Connected");
            portConnected?.Invoke(this);

            // Start of the interval measured for IncomingDataInterval and the warning; reset on
            // each new frame.
            DateTime lastFrameTime = DateTime.Now;
            while (thisRun == run)
            {
                try
                {
                    EventOrDiagnosticMessage message;
                    // All pending events are drained before the frame is read.
                    while (port.Read_Event(out message))
                        receivedData?.Invoke(this, message);
                    DataFrame frame;
                    // A timed-out read sets Error but the loop goes on; a later new frame sets
                    // Ready again.
                    if (!port.Read_Data(TIMEOUT_MS, out frame))
                        SetStatus(Statuses.Error, "No answer");
                    else if (lastValues == null || frame.id != lastFrameId)
                    {
                        // A new frame is either the first since the channel-list load or one whose
                        // id differs from the last.
                        double[] values = ReadFrame(frame, port);
                        DataPortInfo.IncomingData++;
                        // Milliseconds since the previous new frame: frames at 0 ms and 300 ms
                        // give 300.
                        DataPortInfo.IncomingDataInterval = (int)(DateTime.Now - lastFrameTime).TotalMilliseconds;
                        lastFrameTime = DateTime.Now;
                        SetStatus(Statuses.Ready, "Connected");
                        dataReceived?.Invoke(this, values);
                    }
                    else
                    {
                        // Warns once more than 2000 ms pass without a new frame, and still passes
                        // on a copy of the last values.
                        if ((DateTime.Now - lastFrameTime).TotalMilliseconds > WARNING_MS)
                            SetStatus(Statuses.Warning, "No new data");
                        double[] values;
                        lock (dataLock)
                            values = (double[])lastValues.Clone();
                        dataRepeated?.Invoke(this, values);
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions from the port or from event handlers are logged and shown as
                    // Error; the loop goes on.
                    Log(ex.Message);
                    SetStatus(Statuses.Error, ex.Message);
                }
                Thread.Sleep(READ_PERIOD_MS);
            }
            // Reached after the run number changes; exceptions inside the loop were caught there.
            port.Close();
        }

        /// <summary>
        /// The unit's channel file in the units folder, one channel a line:
        /// "name;kind;number;offset;filter" and, for outputs, ";work mode;min;max;source unit;source channel".
        /// </summary>
        private string ReadChannelList()
        {
            string path = Path.Combine(mainData.mainDirectoryPath, mainData.unitsFolder, unit.id + ".txt");
            var list = new DataReaderChannelListType();
            try
            {
                // Blank lines are skipped; a line with fewer than five fields or a bad number
                // throws, and the whole list is rejected with the path and message.
                foreach (string line in File.ReadAllLines(path).Where(l => !string.IsNullOrWhiteSpace(l)))
                {
                    string[] f = line.Split(';');
                    // The kind matches ignoring case, and offsets parse with the invariant
                    // culture, so '.' is the decimal separator.
                    var channel = new ChannelListType
                    {
                        name = f[0].Trim(),
                        nameTranslated = dictionary.Translate(f[0].Trim()),
                        Kind = (ChannelListType.Kinds)Enum.Parse(typeof(ChannelListType.Kinds), f[1].Trim(), true),
                        OffsetFromFile = double.Parse(f[3], CultureInfo.InvariantCulture),
                        FilterChannelList = int.Parse(f[4])
                    };
                    // One file number serves as input, DMH total and DMH output index; Kind
                    // decides which one ReadFrame uses.
                    channel.Number = channel.DMHChannelNumber = channel.DMHOutputChannelNumber = int.Parse(f[2]);
                    channel.Offset = channel.OffsetFromFile;
                    channel.Filter = channel.FilterChannelList;
                    if (channel.Kind == ChannelListType.Kinds.Latch)
                        channel.Value = double.NaN;
                    // Output fields are read only from lines with at least ten fields; the work
                    // mode may be a name or its number, since Enum.Parse accepts both.
                    if (f.Length > 9)
                    {
                        channel.WorkMode = (ChannelListType.OutputWorkModes)Enum.Parse(typeof(ChannelListType.OutputWorkModes), f[5].Trim(), true);
                        channel.OutputMinThreshold = double.Parse(f[6], CultureInfo.InvariantCulture);
                        channel.OutputMaxThreshold = double.Parse(f[7], CultureInfo.InvariantCulture);
                        channel.OutputSrcUnit = f[8].Trim();
                        channel.OutputSrcChannel = f[9].Trim();
                    }
                    list.channelListAll.Add(channel);
                    if (channel.Kind == ChannelListType.Kinds.Input || channel.Kind == ChannelListType.Kinds.Latch || channel.IsDMHTotal)
                        list.channelListInputs.Add(channel);
                    if (channel.Kind == ChannelListType.Kinds.Total || channel.IsDMHTotal)
                        list.channelListTotals.Add(channel);
                    if (channel.Kind == ChannelListType.Kinds.Output || channel.IsDMHOutput)
                        list.channelListOutputs.Add(channel);
                    if (channel.Kind == ChannelListType.Kinds.Virtual)
                        list.channelListVirtualChannels.Add(channel);
                }
            }
            catch (Exception ex)
            {
                return path + ": " + ex.Message;
            }
            // The data array follows the file order of all channels, so channelListDAS is the same
            // list object as channelListAll.
            list.channelListDAS = list.channelListAll;
            // The list is swapped under the lock; with lastValues null, the next frame counts as
            // new and GetData returns zeros sized to the new list until then.
            lock (dataLock)
            {
                dataReaderChannelList = list;
                lastValues = null;
                filterBuffers.Clear();
            }
            DataPortInfo.ChannelListInfo = string.Format("{0} channels: {1} inputs, {2} totals, {3} outputs, {4} virtual", list.channelListAll.Count,
                list.channelListInputs.Count, list.channelListTotals.Count, list.channelListOutputs.Count, list.channelListVirtualChannels.Count);
            // Success is the text "true"; otherwise the error text is returned, as in
            // UnitList.ReadFromFile.
            return "true";
        }

        /// <summary>
        /// A new frame: inputs get their Offset and are averaged over Filter frames, latches keep their highest value,
        /// totals and virtual channels count unless paused, outputs take their state.
        /// </summary>
        private double[] ReadFrame(DataFrame frame, Port port)
        {
            lock (dataLock)
            {
                // Read once per frame, so a Pause arriving mid-frame cannot split one frame's
                // counting.
                bool counting = dataPortState == DataPortStates.Started;
                foreach (ChannelListType channel in dataReaderChannelList.channelListAll)
                {
                    switch (channel.Kind)
                    {
                        case ChannelListType.Kinds.Input:
                        case ChannelListType.Kinds.Latch:
                        case ChannelListType.Kinds.DMHTotal:
                            // File numbers start at 1, so number 1 reads element 0. Raw readings
                            // are averaged before Offset is added: with Filter 3, readings 10, 20
                            // and 30 and Offset 0.5 give 20.5.
                            double value = Filter(channel, channel.IsDMHTotal ? frame.totals[channel.DMHChannelNumber - 1] : frame.inputs[channel.Number - 1]) + channel.Offset;
                            // A latch keeps its maximum: with Value 5, a reading of 3 leaves 5 and
                            // a reading of 7 replaces it; inputs and DMH totals always take the
                            // reading.
                            if (channel.Kind != ChannelListType.Kinds.Latch || double.IsNaN(channel.Value) || value > channel.Value)
                                channel.Value = value;
                            break;
                        case ChannelListType.Kinds.Total:
                            if (counting)
                                channel.Value += frame.inputs[channel.Number - 1];
                            break;
                        case ChannelListType.Kinds.Virtual:
                            if (counting)
                                channel.Value++;
                            break;
                        case ChannelListType.Kinds.DMHOutput:
                            channel.Value = channel.OutValue = frame.outputs[channel.DMHOutputChannelNumber - 1];
                            break;
                        case ChannelListType.Kinds.Output:
                            // Only Modbus units get OutValue written each frame; OutValue itself
                            // is set by SetOutput.
                            if (IsModbusProtocol)
                                port.Write_Output(channel.DMHOutputChannelNumber, channel.OutValue == 1, TIMEOUT_MS);
                            channel.Value = channel.OutValue;
                            break;
                    }
                }
                // One value per channel in channelListDAS order; callers receive copies.
                lastValues = dataReaderChannelList.channelListDAS.Select(c => c.Value).ToArray();
                lastFrameId = frame.id;
                newFrame = true;
                return (double[])lastValues.Clone();
            }
        }

        private double Filter(ChannelListType channel, double value)
        {
            Queue<double> buffer;
            if (!filterBuffers.TryGetValue(channel, out buffer))
                filterBuffers[channel] = buffer = new Queue<double>();
            buffer.Enqueue(value);
            // Keeps at most Filter readings, and a Filter of 0 or less acts as 1, with no
            // averaging. With Filter 3, buffer 4, 6, 8 and a new reading of 10, the buffer becomes
            // 6, 8, 10 and the average 8.
            while (buffer.Count > Math.Max(1, channel.Filter))
                buffer.Dequeue();
            return buffer.Average();
        }

        /// <summary>
        /// True once the port has delivered values.
        /// </summary>
        public bool CheckIfDataAvailable()
        {
            lock (dataLock)
                return lastValues != null;
        }

        /// <summary>
        /// The last values in data-array order (zeros before the first frame), the unit's frame number,
        /// and whether the frame is new since the last call.
        /// </summary>
        public void GetData(out double[] values, out string sysId, out bool isNew)
        {
            lock (dataLock)
            {
                // Before the first frame, a zero array as long as the channel list, so callers
                // always get the full width.
                values = lastValues != null ? (double[])lastValues.Clone() : new double[dataReaderChannelList.channelListDAS.Count];
                sysId = lastFrameId.ToString(CultureInfo.InvariantCulture);
                // Read and clear: two calls with no frame between them give true and then false.
                isNew = newFrame;
                newFrame = false;
            }
        }

        /// <summary>
        /// Sets every Total, Virtual and DMH total to zero; a DMH total is written to the unit, and
        /// its new value arrives with a later frame.
        /// </summary>
        public void ResetTotals()
        {
            lock (dataLock)
                foreach (ChannelListType channel in dataReaderChannelList.channelListAll)
                    if (channel.Kind == ChannelListType.Kinds.Total || channel.IsDMHTotal || channel.Kind == ChannelListType.Kinds.Virtual)
                        SetTotal(channel, 0);
        }

        /// <summary>
        /// A total kept in the unit is set in the unit; the program's totals and virtual channels count on from the value.
        /// </summary>
        public void SetTotal(string channelName, double value)
        {
            lock (dataLock)
            {
                // The first channel with that name is used; an unknown name is ignored.
                ChannelListType channel = dataReaderChannelList.channelListAll.Find(c => c.name == channelName);
                if (channel != null)
                    SetTotal(channel, value);
            }
        }

        private void SetTotal(ChannelListType channel, double value)
        {
            if (channel.IsDMHTotal)
            {
                // The buffer is dropped so the average does not mix readings from before the reset
                // with the unit's new total.
                filterBuffers.Remove(channel);
                // A failed write is only logged; the channel keeps reading the unit's value.
                if (dataObject.dataPort == null || !dataObject.dataPort.Write_Total(channel.DMHChannelNumber, value, TIMEOUT_MS))
                    Log("Total '" + channel.name + "' not set in the unit");
            }
            else
                channel.Value = value;
        }

        /// <summary>
        /// The latch takes the input's value again from the next frame.
        /// </summary>
        public void ResetLatch(string channelName)
        {
            lock (dataLock)
            {
                ChannelListType channel = dataReaderChannelList.channelListAll.Find(c => c.name == channelName);
                if (channel != null && channel.Kind == ChannelListType.Kinds.Latch)
                    channel.Value = double.NaN;
            }
        }

        /// <summary>
        /// Switches an output by its source channel's value against the thresholds of its work mode:
        /// on below the minimum, above the maximum, or outside both.
        /// </summary>
        public static void SetOutput(ChannelListType output, List<ChannelListType> sourceUnitChannels)
        {
            // The source is matched by name in the given list; no match leaves OutValue unchanged.
            ChannelListType source = sourceUnitChannels.Find(c => c.name == output.OutputSrcChannel);
            if (source == null)
                return;
            bool below = source.Value < output.OutputMinThreshold;
            bool above = source.Value > output.OutputMaxThreshold;
            // With MinMaxThreshold, min 10 and max 20, a source of 5 or 25 switches on and 15
            // switches off; the tests are strict, so 10 or 20 is off.
            bool on = output.WorkMode == ChannelListType.OutputWorkModes.MinThreshold ? below
                : output.WorkMode == ChannelListType.OutputWorkModes.MaxThreshold ? above : below || above;
            // Only OutValue is set here; ReadFrame writes or reports it on the next frame.
            output.OutValue = on ? 1 : 0;
        }
    }
}
