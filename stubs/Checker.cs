// Stand-in for the DMS licence check, which can't be had here. It always refuses:
// the control module then runs its own demo mode (one unit, ten minutes of recording, no cloud).
using System;

namespace dmslib
{
    public static class Checker
    {
        public enum Options { SingleDataReader, MultiDataReader, CloudSettings }

        public class Statuses
        {
            public bool warning1;
            public bool warning2;
            public DateTime expDate;
        }

        public static bool Access(MainData mainData, string licensePath, Options option, out Statuses status)
        {
            status = new Statuses();
            return false;
        }
    }

    /// <summary>Stand-in beside Checker: the program only makes one.</summary>
    public class Cryptor
    {
    }
}
