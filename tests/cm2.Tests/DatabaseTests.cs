/*
 * Checks, without a database server, the text that the DB helpers build and the duplicate test for
 * logged events. The tests cover the identifier and table name derived from a time and a unit id,
 * number formatting in insert rows, and the batch of statements for a new job. Each test builds
 * its input in memory and compares the resulting strings or booleans.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using dmslib;
using Xunit;

namespace cm2.Tests
{
    public class DatabaseTests
    {
        /// <summary>
        /// The 456 milliseconds matter: the identifier below is expected to end in the single digit
        /// 4, so only tenths are kept, cut rather than rounded.
        /// </summary>
        private static readonly DateTime time = new DateTime(2024, 3, 5, 14, 7, 9, 456);

        [Fact]
        public void IdentifierAndDataTableNameFollowTheTimeAndTheUnit()
        {
            Assert.Equal("202403051407094", DB.GetIdentifier(time));
            // The data table name is the identifier, an underscore and the unit id.
            Assert.Equal("202403051407094_7", DB.GetDataTableName("202403051407094", "7"));
        }

        [Fact]
        public void InsertQueryWritesPointDecimalsUnderACommaCulture()
        {
            CultureInfo culture = CultureInfo.CurrentCulture;
            try
            {
                // de-DE writes 1,5 for one and a half, so this checks that row text keeps points
                // whatever the thread's culture.
                CultureInfo.CurrentCulture = new CultureInfo("de-DE");
                string data = DB.PrepareDataString(time, new[] { 1.5, -0.25, 3 });
                // The time is quoted and written with milliseconds, and whole values carry no
                // decimals, so 3 stays "3".
                Assert.Equal("'2024-03-05 14:07:09.456',1.5,-0.25,3", data);
                Assert.Equal("INSERT INTO [J_7] VALUES (N'S1'," + data + ")", new DB("", new MainData()).PrepareInsertQuery("J_7", "S1", data));
            }
            finally
            {
                // Restored in finally so a failing assertion cannot leave German formatting on the
                // thread for later tests.
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void CreateAllTablesBuildsTheJobRowTheUnitsAndOneDataTablePerUnit()
        {
            var units = new List<UnitListType> { new UnitListType { id = "1", name = "A" }, new UnitListType { id = "2", name = "B" } };
            var channels = new List<List<ChannelListType>>
            {
                new List<ChannelListType> { new ChannelListType { name = "x" }, new ChannelListType { name = "y", Kind = ChannelListType.Kinds.DMHTotal } },
                new List<ChannelListType> { new ChannelListType { name = "z" } }
            };

            // The channel lists line up with the units by position: the first list belongs to unit
            // "1", the second to unit "2".
            List<string> statements = DB.GetCreateAllTablesStatements("J", units, channels, "Bob's job", 2);

            Assert.Contains(statements, s => s.StartsWith("IF OBJECT_ID(N'[JobList]', N'U') IS NULL CREATE TABLE [JobList]"));
            // The apostrophe in the job name is expected doubled, as SQL string literals need, and
            // the 2 follows the name.
            Assert.Contains(statements, s => s.StartsWith("INSERT INTO [JobList]") && s.Contains("N'J',N'Bob''s job',2,"));
            Assert.Equal(2, statements.Count(s => s.StartsWith("INSERT INTO [J_Units]")));
            // Each unit row ends with the name of that unit's data table, here J_2.
            Assert.Contains("INSERT INTO [J_Units] VALUES (N'2',N'B',N'',N'',N'',N'J_2')", statements);
            // Three rows, one per channel: two for unit 1 and one for unit 2.
            Assert.Equal(3, statements.Count(s => s.StartsWith("INSERT INTO [J_ChannelNames]")));
            // The row gives the unit id, the channel's 1-based position (y is second), its name,
            // an empty text and the kind's enum name.
            Assert.Contains("INSERT INTO [J_ChannelNames] VALUES (N'1',2,N'y',N'',N'DMHTotal')", statements);
            // Each data table has the row id, a millisecond time and one float column per channel,
            // C1 to Cn in channel order.
            Assert.Contains("CREATE TABLE [J_1] (SysId nvarchar(32), RecordTime datetime2(3), C1 float, C2 float)", statements);
            Assert.Contains("CREATE TABLE [J_2] (SysId nvarchar(32), RecordTime datetime2(3), C1 float)", statements);
        }

        [Fact]
        public void AnEventExistsOnlyWithTheSameSenderIdAndTime()
        {
            var list = new List<EventLogger.EventType> { new EventLogger.EventType { SenderUID = "M1", SenderEventID = 4, SenderDateTimeUTC = time } };

            // A different Text still counts as the same event, because the match uses only sender
            // UID, event id and time.
            Assert.True(EventLogger.CheckIfEventExists(new EventLogger.EventType { SenderUID = "M1", SenderEventID = 4, SenderDateTimeUTC = time, Text = "other" }, list));
            Assert.False(EventLogger.CheckIfEventExists(new EventLogger.EventType { SenderUID = "M2", SenderEventID = 4, SenderDateTimeUTC = time }, list));
            Assert.False(EventLogger.CheckIfEventExists(new EventLogger.EventType { SenderUID = "M1", SenderEventID = 5, SenderDateTimeUTC = time }, list));
            // One second apart is enough to make the events distinct.
            Assert.False(EventLogger.CheckIfEventExists(new EventLogger.EventType { SenderUID = "M1", SenderEventID = 4, SenderDateTimeUTC = time.AddSeconds(1) }, list));
        }
    }
}
