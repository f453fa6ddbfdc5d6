/*
 * Tests the cache header helpers in Utility. A header made by GetMemHeaderStr must parse back with
 * code 0, the same count and a save time near now. Each malformed header maps to its own negative
 * code. ParseDateTime is expected to give DateTime.MinValue for text it cannot read.
 */
using System;
using Xunit;

namespace DorroVio.Tests
{
    public class UtilityTests
    {
        [Fact]
        public void HeaderReadsBack()
        {
            int iCount;
            DateTime dtSaveTime;
            Assert.Equal(0, Utility.ParseMemHeaderStr(Utility.GetMemHeaderStr(5), out iCount, out dtSaveTime));
            Assert.Equal(5, iCount);
            Assert.InRange((DateTime.Now - dtSaveTime).TotalSeconds, 0, 5);
        }

        [Theory]
        [InlineData("Counts=5", -1)]
        [InlineData("Counts,LastTime=2026/01/01 00:00:00", -2)]
        [InlineData("Counts=5,LastTime", -3)]
        [InlineData("Count=5,LastTime=2026/01/01 00:00:00", -4)]
        public void MalformedHeaderGivesNegativeCode(string sHeader, int iExpected)
        {
            int iCount;
            DateTime dtSaveTime;
            Assert.Equal(iExpected, Utility.ParseMemHeaderStr(sHeader, out iCount, out dtSaveTime));
        }

        [Fact]
        public void UnreadableTimeGivesMinValue()
        {
            // Dashes instead of the slashes of the header format make the text unreadable.
            Assert.Equal(DateTime.MinValue, Utility.ParseDateTime("2026-01-01 00:00:00"));
        }
    }
}
