/*
 * Checks LicenceInfo.Parse: a six-field line gives the default "unknown" record, and a seven-field
 * line fills every field, its last 1 or 0 giving Allowed.
 */
using CrossDisk;
using Xunit;

namespace CrossDisk.Tests;

public class LicenceInfoTests
{
    [Fact]
    public void ParseReadsAFullLineAndCallsAShortOneUnknown()
    {
        Assert.Equal(new LicenceInfo("unknown", 0, 0, "", "", 0, false), LicenceInfo.Parse("trial\t5\t100\tK\tN\t7"));
        Assert.Equal(new LicenceInfo("licensed", 0, 100, "KEY-1", "Ann", 200, true),
            LicenceInfo.Parse("licensed\t0\t100\tKEY-1\tAnn\t200\t1"));
        Assert.False(LicenceInfo.Parse("trial\t3\t100\t\t\t0\t0").Allowed);
    }
}
