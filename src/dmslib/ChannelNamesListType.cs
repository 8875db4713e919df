namespace dmslib
{
    /// <summary>
    /// A row of a job's channel-name table: one recorded channel of a unit.
    /// </summary>
    public class ChannelNamesListType
    {
        public string UnitId = "";
        /// <summary>From 1: the channel's data column is C + ChannelIndex.</summary>
        public int ChannelIndex;
        public string Name = "";
        public string NameTranslated = "";
        public ChannelListType.Kinds Kind = ChannelListType.Kinds.Input;
    }
}
