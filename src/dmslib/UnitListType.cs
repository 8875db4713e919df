namespace dmslib
{
    /// <summary>
    /// One measuring unit, a line of the units folder's UnitList.txt.
    /// </summary>
    public class UnitListType
    {
        public string id = "";
        public string name = "";
        public string nameTranslation = "";
        /// <summary>The unit's MAC address, read when it connects.</summary>
        public string uid = "";
        public string connectionType = "";
        public string comPortName = "";
        public bool isSelected = false;
    }
}
