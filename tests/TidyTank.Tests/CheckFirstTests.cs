namespace TidyTank.Tests;

public class CheckFirstTests
{
    static TankRow Row(params TankMember[] members) => new()
    {
        Id = "devbuilds#4", Label = "target", Path = "/code/app/target", Tier = SafetyTier.Ask, Realistic = 3_400_000_000,
        What = "Build output.", WhatHappens = "It goes to the Recycle Bin.", HowBack = "Build the project again.", Members = members,
    };

    [Fact]
    public void ADryRunSaysNothingIsDeletedAndARealCleanSaysWhatHappens()
    {
        var dry = CheckFirst.For(Row(), dryRun: true);
        var real = CheckFirst.For(Row(), dryRun: false);

        Assert.Contains("nothing will be deleted", dry.Body);
        Assert.DoesNotContain("Recycle Bin", dry.Body);
        Assert.EndsWith("It goes to the Recycle Bin.", real.Body);
        Assert.DoesNotContain("nothing will be deleted", real.Body);
        Assert.NotEqual(dry.Clean, real.Clean);
        Assert.Equal(("target", "Build output. It comes back: Build the project again."), (real.Name, real.Why));
    }

    [Fact]
    public void TheLinesListTheMembersElseTheBarePath()
    {
        Assert.Equal(["    3.4 GB  /code/app/target"], CheckFirst.For(Row(), dryRun: false).Lines);
        var lines = CheckFirst.For(Row(new TankMember("a", "/code/app/target/a", 2_000), new TankMember("b", "", 500)), dryRun: false).Lines;
        Assert.Equal(["    2.0 KB  /code/app/target/a", "     500 B  b"], lines);
    }
}
