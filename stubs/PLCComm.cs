// Stand-in for the measuring unit and its protocol library PLCComm, which can't be had here.
// A simulated unit in this process, at the address it is opened on: its inputs move with time, its totals
// count a frame at a time, its outputs follow their thresholds (or what the program writes to them), and it
// reports an event when it starts. Nothing is sent to a device.
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace PLCComm
{
    /// <summary>The library's objects for one unit.</summary>
    public class DataObject
    {
        public DataPort.Port dataPort;
    }
}

namespace PLCComm.DataPort
{
    public enum EventTypes { NoType, ActivitySchedule, ActivityShift, Breakdown }
    public enum EventStates { NoState, Start, End }

    public class ChannelConfig
    {
        public int Number;
    }

    public class OutputChannelConfig
    {
        public int Number;
        public float MinValue;
        public float MaxValue;
        /// <summary>0: on below MinValue, 1: on above MaxValue, 2: on outside MinValue..MaxValue.</summary>
        public int Mode;
    }

    public class OutputsState
    {
        /// <summary>1 where output (index + 1) is on.</summary>
        public byte[] data;
    }

    public class DataFrame
    {
        public uint id;
        public double[] inputs;
        public double[] totals;
        public byte[] outputs;
    }

    public class EventOrDiagnosticMessage
    {
        public uint id;
        public EventTypes eventType;
        public EventStates eventState;
        public int messageCode;
        public DateTime dateAndTimePLC;
        public DateTime dateAndTimePC;
        public Dictionary<string, string> messages = new Dictionary<string, string>();

        public string GetMessageOrDefault(string language)
        {
            string text;
            if (messages.TryGetValue(language ?? "", out text) || messages.TryGetValue("en-GB", out text))
                return text;
            return "";
        }
    }

    /// <summary>
    /// The simulated unit: 8 inputs, 4 totals and 4 outputs, a new frame every 200 ms.
    /// </summary>
    public class Port
    {
        private const int INPUTS = 8, TOTALS = 4, OUTPUTS = 4, FRAME_MS = 200;
        private readonly string address;
        private readonly Stopwatch clock = new Stopwatch();
        private readonly double[] totalBase = new double[TOTALS];
        private readonly uint[] totalBaseFrame = new uint[TOTALS];
        private readonly OutputChannelConfig[] outputConfigs = new OutputChannelConfig[OUTPUTS];
        private readonly int[] outputsWritten = new int[OUTPUTS];
        private readonly Queue<EventOrDiagnosticMessage> events = new Queue<EventOrDiagnosticMessage>();
        public bool IsConnected;
        public string MACAddress = "";

        public Port(string address)
        {
            this.address = address;
            for (int i = 0; i < OUTPUTS; i++)
            {
                outputConfigs[i] = new OutputChannelConfig { Number = i + 1, Mode = 1, MaxValue = 10 * (i + 1) };
                outputsWritten[i] = -1;
            }
        }

        public bool Open(int timeoutMs)
        {
            IsConnected = !string.IsNullOrWhiteSpace(address);
            if (!IsConnected)
                return false;
            byte[] mac = BitConverter.GetBytes(address.GetHashCode());
            MACAddress = string.Format("02:00:{0:X2}:{1:X2}:{2:X2}:{3:X2}", mac[0], mac[1], mac[2], mac[3]);
            clock.Restart();
            lock (events)
                events.Enqueue(new EventOrDiagnosticMessage { id = 1, messageCode = 1, dateAndTimePLC = DateTime.UtcNow, dateAndTimePC = DateTime.Now,
                    messages = { { "en-GB", "Unit started" } } });
            return true;
        }

        public void Close()
        {
            IsConnected = false;
        }

        private uint FrameId
        {
            get { return (uint)(clock.ElapsedMilliseconds / FRAME_MS); }
        }

        private static double Input(int number, uint frame)
        {
            return 10 * number + 5 * Math.Sin(2 * Math.PI * frame * FRAME_MS / 60000 + number);
        }

        private byte OutputState(int number, uint frame)
        {
            if (outputsWritten[number - 1] >= 0)
                return (byte)outputsWritten[number - 1];
            OutputChannelConfig config = outputConfigs[number - 1];
            double value = Input(number, frame);
            bool on = config.Mode == 0 ? value < config.MinValue : config.Mode == 1 ? value > config.MaxValue : value < config.MinValue || value > config.MaxValue;
            return (byte)(on ? 1 : 0);
        }

        public bool Read_Data(int timeoutMs, out DataFrame frame)
        {
            frame = null;
            if (!IsConnected)
                return false;
            lock (outputConfigs)
            {
                uint id = FrameId;
                frame = new DataFrame { id = id, inputs = new double[INPUTS], totals = new double[TOTALS], outputs = new byte[OUTPUTS] };
                for (int i = 0; i < INPUTS; i++)
                    frame.inputs[i] = Input(i + 1, id);
                for (int i = 0; i < TOTALS; i++)
                    frame.totals[i] = totalBase[i] + (id - totalBaseFrame[i]);
                for (int i = 0; i < OUTPUTS; i++)
                    frame.outputs[i] = OutputState(i + 1, id);
            }
            return true;
        }

        public bool Read_Event(out EventOrDiagnosticMessage message)
        {
            lock (events)
            {
                message = events.Count > 0 ? events.Dequeue() : null;
                return message != null;
            }
        }

        public bool Write_Total(int number, double value, int timeoutMs)
        {
            if (!IsConnected || number < 1 || number > TOTALS)
                return false;
            lock (outputConfigs)
            {
                totalBase[number - 1] = value;
                totalBaseFrame[number - 1] = FrameId;
            }
            return true;
        }

        public bool Write_Output(int number, bool on, int timeoutMs)
        {
            if (!IsConnected || number < 1 || number > OUTPUTS)
                return false;
            outputsWritten[number - 1] = on ? 1 : 0;
            return true;
        }

        public bool Read_ChannelConfig_WithoutNameAndUnit(int number, int timeoutMs, out ChannelConfig config)
        {
            config = IsConnected && number >= 1 && number <= TOTALS ? new ChannelConfig { Number = number } : null;
            return config != null;
        }

        public bool Read_OutputChannelConfig(int number, int timeoutMs, out OutputChannelConfig config)
        {
            config = null;
            if (!IsConnected || number < 1 || number > OUTPUTS)
                return false;
            OutputChannelConfig c = outputConfigs[number - 1];
            config = new OutputChannelConfig { Number = number, MinValue = c.MinValue, MaxValue = c.MaxValue, Mode = c.Mode };
            return true;
        }

        public bool Send_OutputChannelConfig(OutputChannelConfig config, int timeoutMs)
        {
            if (!IsConnected || config.Number < 1 || config.Number > OUTPUTS)
                return false;
            lock (outputConfigs)
                outputConfigs[config.Number - 1] = new OutputChannelConfig { Number = config.Number, MinValue = config.MinValue, MaxValue = config.MaxValue, Mode = config.Mode };
            return true;
        }

        public bool Read_OutputsState(int unit, int timeoutMs, out OutputsState state)
        {
            state = null;
            if (!IsConnected)
                return false;
            uint id = FrameId;
            state = new OutputsState { data = new byte[OUTPUTS] };
            lock (outputConfigs)
                for (int i = 0; i < OUTPUTS; i++)
                    state.data[i] = OutputState(i + 1, id);
            return true;
        }
    }
}
