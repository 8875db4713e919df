/*
 * Tests UnitList file reading and DataReaderPort running against the simulated unit in PLCComm,
 * plus the static output threshold rule. Each instance works in its own temporary main directory.
 * The port's dataReceived event feeds a blocking queue, and the tests take frames from it with a
 * time limit. Dispose stops whatever port a test started.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using dct;
using dmslib;
using Xunit;

namespace cm2.Tests
{
    public class UnitsTests : IDisposable
    {
        /// <summary>
        /// A new GUID folder per instance; xUnit builds one instance per test, so tests never share
        /// unit files.
        /// </summary>
        private readonly MainData mainData = new MainData { mainDirectoryPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")) };
        /// <summary>
        /// An empty dictionary makes Translate return every key unchanged.
        /// </summary>
        private readonly LngDictionary dictionary = new LngDictionary(new Hashtable());
        private readonly BlockingCollection<double[]> received = new BlockingCollection<double[]>();
        private DataReaderPort port;

        private string UnitsFile(string name)
        {
            // CreateDirectory also succeeds when the folder already exists, so this can be called
            // repeatedly.
            return Path.Combine(Directory.CreateDirectory(Path.Combine(mainData.mainDirectoryPath, mainData.unitsFolder)).FullName, name);
        }

        /// <summary>A port on the stand-in unit, started as the unit field starts it, with the given channel file.</summary>
        private DataReaderPort StartPort(params string[] channelLines)
        {
            // The channel file is named after unit id "1". Each line is
            // name;kind;number;offset;filter, as the smoothing test below bears out.
            File.WriteAllLines(UnitsFile("1.txt"), channelLines);
            port = new DataReaderPort(new UnitListType { id = "1", connectionType = "Usb" }, mainData, dictionary);
            port.dataReceived += (p, data) => received.Add(data);
            port.Start();
            return port;
        }

        private double[] Next()
        {
            double[] data;
            // Fails the test with a message if no frame arrives within five seconds.
            Assert.True(received.TryTake(out data, 5000), "no data from the unit");
            return data;
        }

        private double[] NextAfter(Action action)
        {
            // Waiting for one frame first makes sure the port is running before the action.
            Next();
            action();
            // This drains frames read before the action took effect. TryTake without a timeout
            // returns at once when the queue is empty. A frame already in flight may still follow,
            // so the callers check ranges.
            while (received.TryTake(out _)) { }
            return Next();
        }

        public void Dispose()
        {
            port?.Stop();
        }

        [Fact]
        public void UnitListReadsTheFileSortedAndReportsAMissingOne()
        {
            File.WriteAllLines(UnitsFile("UnitList.txt"), new[] { "10;Mixer;CPCOM;COM3", "", "2;Dryer;Usb" });
            var units = new List<UnitListType>();
            var unitList = new UnitList();

            // Success is reported as the string "true"; the missing file below gives anything
            // else. The blank line is skipped.
            Assert.Equal("true", unitList.ReadFromFile(UnitsFile("UnitList.txt"), units, dictionary));
            unitList.SortByID(units);

            // The ids are sorted numerically: a text sort would put "10" before "2".
            Assert.Equal(new[] { "2", "10" }, units.ConvertAll(u => u.id));
            Assert.Equal("COM3", units[1].comPortName);
            Assert.Equal(UnitList.Connections.CPCOM, UnitList.GetConnection(units[1].connectionType));
            Assert.NotEqual("true", unitList.ReadFromFile(UnitsFile("missing.txt"), units, dictionary));
        }

        [Fact]
        public void StartConnectsSetsTheUidAndDeliversValuesWithOffsetAndFilter()
        {
            // Both channels read input 3. The second adds an offset of 100 and filters over 4
            // frames.
            StartPort("Raw;Input;3;0;0", "Smooth;Input;3;100;4");

            var frames = new List<double[]>();
            for (int i = 0; i < 5; i++)
                frames.Add(Next());

            Assert.Equal(DataReaderPort.Statuses.OK, port.DataPortInfo.Status);
            Assert.Equal(port.unit.uid, port.DataPortInfo.MACAddress);
            Assert.False(string.IsNullOrEmpty(port.unit.uid));
            // The fifth smoothed value must equal the mean of the last four raw values plus 100,
            // to six decimals.
            double average = (frames[1][0] + frames[2][0] + frames[3][0] + frames[4][0]) / 4;
            Assert.Equal(average + 100, frames[4][1], 6);
        }

        [Fact]
        public void GetDataSaysWhetherTheFrameIsNew()
        {
            StartPort("Raw;Input;1;0;0");
            Next();

            // Two reads of the same frame: only the first is flagged new, and both give the same
            // row id and values.
            port.GetData(out double[] first, out string sysId, out bool isNew);
            port.GetData(out double[] again, out string sameSysId, out bool isNewAgain);

            Assert.True(port.CheckIfDataAvailable());
            Assert.True(isNew);
            Assert.False(isNewAgain);
            Assert.Equal(sysId, sameSysId);
            Assert.Equal(first, again);
        }

        [Fact]
        public void TotalsAndLatchChangeWhatIsDeliveredNext()
        {
            // input 1 stays within 5..15, so a sum of it grows by at most 15 a frame
            StartPort("Sum;Total;1;0;0", "Counter;DMHTotal;2;0;0", "Frames;Virtual;0;0;0", "Peak;Latch;1;100;0");

            // Input 1 is 5 to 15, so after at most two late frames Sum is 1000 to 1030. Counter
            // and Frames count one per frame, so they are at most 2 over.
            double[] set = NextAfter(() => { port.SetTotal("Sum", 1000); port.SetTotal("Counter", 500); port.SetTotal("Frames", 7); });
            Assert.InRange(set[0], 1000, 1030);
            Assert.InRange(set[1], 500, 502);
            Assert.InRange(set[2], 7, 9);

            // The reset brings every total back near zero, with the same two-frame allowance.
            double[] reset = NextAfter(port.ResetTotals);
            Assert.InRange(reset[0], 0, 30);
            Assert.InRange(reset[1], 0, 2);
            Assert.InRange(reset[2], 0, 2);

            // The latch still shows a peak taken while the offset was 100 (105 to 115). Only
            // ResetLatch brings it down to the current input.
            port.dataReaderChannelList.channelListAll[3].Offset = 0;
            Assert.InRange(Next()[3], 105, 115);
            Assert.InRange(NextAfter(() => port.ResetLatch("Peak"))[3], 5, 15);
        }

        [Fact]
        public void PauseStopsTheTotals()
        {
            StartPort("Frames;Virtual;0;0;0");
            // The value is taken from a frame after Pause. One more frame is skipped, and the next
            // must match, so the virtual total no longer counts.
            double before = NextAfter(port.Pause)[0];
            Next();
            Assert.Equal(before, Next()[0]);
        }

        [Fact]
        public void SetOutputFollowsTheThresholdsOfItsWorkMode()
        {
            var source = new List<ChannelListType> { new ChannelListType { name = "Level" } };
            var output = new ChannelListType { OutputSrcChannel = "Level", OutputMinThreshold = 10, OutputMaxThreshold = 20 };
            Func<ChannelListType.OutputWorkModes, double, int> outValue = (mode, value) =>
            {
                output.WorkMode = mode;
                source[0].Value = value;
                // SetOutput is called with the whole channel list; the output finds its source by
                // the name in OutputSrcChannel.
                DataReaderPort.SetOutput(output, source);
                return output.OutValue;
            };

            // With thresholds 10 and 20: MinThreshold is on below 10, MaxThreshold above 20, and
            // MinMaxThreshold outside 10 to 20.
            Assert.Equal(1, outValue(ChannelListType.OutputWorkModes.MinThreshold, 5));
            Assert.Equal(0, outValue(ChannelListType.OutputWorkModes.MinThreshold, 25));
            Assert.Equal(1, outValue(ChannelListType.OutputWorkModes.MaxThreshold, 25));
            Assert.Equal(0, outValue(ChannelListType.OutputWorkModes.MaxThreshold, 15));
            Assert.Equal(0, outValue(ChannelListType.OutputWorkModes.MinMaxThreshold, 15));
            Assert.Equal(1, outValue(ChannelListType.OutputWorkModes.MinMaxThreshold, 5));
            Assert.Equal(1, outValue(ChannelListType.OutputWorkModes.MinMaxThreshold, 25));
        }
    }
}
