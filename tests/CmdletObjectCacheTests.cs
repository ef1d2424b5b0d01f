/*
 * Exercises CmdletObjectCache through its iCmdletClass interface by running small PowerShell
 * scripts as commands. Each test builds a fresh cache with Create and then checks how
 * getInstanceMapping names objects, how getValue reads one property of the Nth object, and how
 * hasInstancesChanged, timeouts and the refresh and rebuild intervals behave. The property name
 * "#" stands for an object's one-based position. The timing tests sleep longer than the configured
 * intervals, so they depend on real elapsed time.
 */
using System;
using System.IO;
using System.Management.Automation.Runspaces;
using System.Runtime.InteropServices;
using System.Threading;
using informant_cmdlet;
using Xunit;

public class CmdletObjectCacheTests
{
    // The pause keeps the output open after the last object, so its end is waited for and read.
    const string Letters = "'a','bb','ccc'; Start-Sleep -Milliseconds 100";

    /// <summary>
    /// The defaults are long (60000 ms intervals, 10000 ms timeout), so nothing expires during a
    /// test unless the test lowers one of them. Every cache is returned only after init has run.
    /// </summary>
    static iCmdletClass Create(uint queryKeepAlive = 60000, uint getInstanceTimeSpan = 60000,
                               uint minimumQueryRate = 60000, uint cmdletQueryTimeout = 10000,
                               string scriptAddIn = "")
    {
        iCmdletClass cache = new CmdletObjectCache();
        cache.init(queryKeepAlive, getInstanceTimeSpan, minimumQueryRate, cmdletQueryTimeout, scriptAddIn);
        return cache;
    }

    [Fact]
    public void InitAddsSnapInModuleWhoseCommandsCanBeQueried()
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        string module = Path.Combine(dir, "Things.psm1");
        // The module defines one function that emits two objects, so the test shows that a snap-in
        // path makes its commands available to queries.
        File.WriteAllText(module, "function Get-Thing { [pscustomobject]@{Name='x'; Size=5}; [pscustomobject]@{Name='y'; Size=7} }");
        iCmdletClass cache = Create(scriptAddIn: module);

        cache.getInstanceMapping("Get-Thing", "Name", out string[] names, out int[] indexes);

        Assert.Equal(new[] { "x", "y" }, names);
        Assert.Equal(7, cache.getValue("Get-Thing", "Size", indexes[1]));
    }

    [Fact]
    public void SnapInThatLoadsNothingFailsTheQuery()
    {
        iCmdletClass cache = Create(scriptAddIn: "NoSuchModule");

        // Create returns without throwing, so the failure to load the module only appears on the
        // first query.
        Assert.Throws<RunspaceOpenModuleLoadException>(() => cache.getValue(Letters, "#", 1));
    }

    [Fact]
    public void GetInstanceMappingListsEachObjectWithOneBasedIndexes()
    {
        iCmdletClass cache = Create();

        cache.getInstanceMapping(Letters, "#", out string[] names, out int[] indexes);

        // With "#" the names are the positions themselves, and the indexes are those same
        // one-based numbers.
        Assert.Equal(new[] { "1", "2", "3" }, names);
        Assert.Equal(new[] { 1, 2, 3 }, indexes);
    }

    [Fact]
    public void GetInstanceMappingListsNullNamesAndReportsATimeoutInsteadOfAShortMapping()
    {
        iCmdletClass cache = Create(cmdletQueryTimeout: 500);
        string nulls = "[pscustomobject]@{N='a'}, [pscustomobject]@{N=$null}, [pscustomobject]@{N='c'}";
        string slow = "1; Start-Sleep -Milliseconds 1500; 2";

        cache.getInstanceMapping(nulls, "N", out string[] names, out int[] indexes);
        // A null name property still gets an entry, as an empty string, so the middle object keeps
        // its place.
        Assert.Equal(new[] { "a", "", "c" }, names);
        // The first object arrives at once, but the 1500 ms pause passes the 500 ms timeout. The
        // call throws rather than returning a mapping that holds only "1".
        COMException ex = Assert.Throws<COMException>(() => cache.getInstanceMapping(slow, "#", out names, out indexes));
        Assert.Equal(unchecked((int)0x80041069), ex.HResult);
        // No mapping was completed for the slow command, so it still counts as changed.
        Assert.True(cache.hasInstancesChanged(slow));
    }

    [Fact]
    public void GetValueReadsThePropertyOfObjectN()
    {
        iCmdletClass cache = Create();

        Assert.Equal(2, cache.getValue(Letters, "Length", 2));
        Assert.Equal(3, cache.getValue(Letters, "#", 3));
    }

    [Fact]
    public void GetValueKeepsPrimitiveDateTimeDecimalAndNullAndGivesOthersAsString()
    {
        iCmdletClass cache = Create();
        string command = "[pscustomobject]@{I=5; D=[datetime]'2020-01-02'; M=1.5d; N=$null; T=[timespan]::FromSeconds(90)}";

        Assert.Equal(5, cache.getValue(command, "I", 1));
        Assert.Equal(new DateTime(2020, 1, 2), cache.getValue(command, "D", 1));
        Assert.Equal(1.5m, cache.getValue(command, "M", 1));
        Assert.Null(cache.getValue(command, "N", 1));
        // A TimeSpan is not one of the kept types, so 90 seconds comes back as its string form.
        Assert.Equal("00:01:30", cache.getValue(command, "T", 1));
    }

    [Fact]
    public void GetValueFailsOnUnknownPropertyAndPastTheLastObject()
    {
        iCmdletClass cache = Create();

        COMException invalid = Assert.Throws<COMException>(() => cache.getValue(Letters, "Nope", 1));
        Assert.Equal(unchecked((int)0x80041031), invalid.HResult);
        COMException end = Assert.Throws<COMException>(() => cache.getValue(Letters, "#", 4));
        // Asking for object 4 of three objects fails with HResult 1, which is distinct from the
        // unknown-property code.
        Assert.Equal(1, end.HResult);
    }

    [Fact]
    public void GetValueTimesOutWhenNoObjectComesInTime()
    {
        iCmdletClass cache = Create(cmdletQueryTimeout: 100);

        COMException ex = Assert.Throws<COMException>(() => cache.getValue("Start-Sleep -Milliseconds 1500; 1", "#", 1));
        Assert.Equal(unchecked((int)0x80041069), ex.HResult);
    }

    [Fact]
    public void GetValueRefreshesOnlyAfterMinimumQueryRate()
    {
        string file = Path.GetTempFileName();
        File.WriteAllText(file, "1");
        string command = "Get-Item '" + file + "'";
        iCmdletClass refreshing = Create(minimumQueryRate: 0);
        iCmdletClass throttled = Create();
        Assert.Equal(1L, refreshing.getValue(command, "Length", 1));
        Assert.Equal(1L, throttled.getValue(command, "Length", 1));

        File.AppendAllText(file, "234");
        Thread.Sleep(20);

        // With minimumQueryRate 0 this cache queries again and sees the file's four bytes. The
        // default 60000 ms cache below keeps the old length of 1.
        Assert.Equal(4L, refreshing.getValue(command, "Length", 1));
        Assert.Equal(1L, throttled.getValue(command, "Length", 1));
    }

    [Fact]
    public void GetValueBuildsTheCacheAgainAfterGetInstanceTimeSpan()
    {
        iCmdletClass cache = Create(getInstanceTimeSpan: 200);
        string command = "[pscustomobject]@{Ticks=[DateTime]::Now.Ticks}";

        object first = cache.getValue(command, "Ticks", 1);
        // The 400 ms sleep exceeds the 200 ms getInstanceTimeSpan, so the next getValue builds the
        // cache again and reads a newer tick count.
        Thread.Sleep(400);

        Assert.NotEqual(first, cache.getValue(command, "Ticks", 1));
    }

    [Fact]
    public void HasInstancesChangedUntilMappedAndAgainOnceTheCacheIsBuiltAgain()
    {
        iCmdletClass cache = Create(queryKeepAlive: 200);

        Assert.True(cache.hasInstancesChanged(Letters));
        cache.getInstanceMapping(Letters, "#", out string[] names, out int[] indexes);
        Assert.False(cache.hasInstancesChanged(Letters));
        // After queryKeepAlive has passed, getValue builds the cache again, and that makes the
        // command count as changed once more.
        Thread.Sleep(400);
        cache.getValue(Letters, "Length", 1);
        Assert.True(cache.hasInstancesChanged(Letters));
    }
}
