namespace dmslib
{
    /// <summary>
    /// One channel of a unit, a line of the unit's channel file in the units folder.
    /// </summary>
    public class ChannelListType
    {
        /// <summary>
        /// Input: an input of the unit. Latch: an input holding its highest value until reset.
        /// Total: the program's sum of an input. DMHTotal: a total kept in the unit.
        /// Virtual: the program's count of the unit's frames. Output: an output the program switches.
        /// DMHOutput: an output the unit switches itself.
        /// </summary>
        public enum Kinds { Input, Latch, Total, DMHTotal, Virtual, Output, DMHOutput }

        /// <summary>Numbered as the unit's OutputChannelConfig.Mode.</summary>
        public enum OutputWorkModes { MinThreshold = 0, MaxThreshold = 1, MinMaxThreshold = 2 }

        public string name = "";
        public string nameTranslated = "";
        public Kinds Kind = Kinds.Input;
        /// <summary>The unit's input an Input or a Latch reads and a Total sums, from 1.</summary>
        public int Number;
        public int DMHChannelNumber;
        public int DMHOutputChannelNumber;
        public double OffsetFromFile;
        public double Offset;
        /// <summary>Frames averaged, as the channel file gives it; Filter starts at it.</summary>
        public int FilterChannelList;
        public int Filter;
        public OutputWorkModes WorkMode = OutputWorkModes.MaxThreshold;
        public double OutputMinThreshold;
        public double OutputMaxThreshold;
        /// <summary>The unit and channel whose value switches an Output.</summary>
        public string OutputSrcUnit = "";
        public string OutputSrcChannel = "";
        /// <summary>1 where the output is on.</summary>
        public int OutValue;
        /// <summary>The value last delivered.</summary>
        public double Value;

        public bool IsDMHTotal
        {
            get { return Kind == Kinds.DMHTotal; }
        }

        public bool IsDMHOutput
        {
            get { return Kind == Kinds.DMHOutput; }
        }
    }
}
