/*
 * Runs the plugin without a room and checks that loading reads the config, that destroying the
 * plugin stops the charge, and the squat rules with their config switches.
 */
using Xunit;

public class SingleplayerTests : PluginTest
{
    [Fact]
    public void LoadingReadsTheConfigFileAndDestroyRemovesThePatch()
    {
        Load("[General]\nStamina Cost = 25\n");
        Assert.Contains("BatterySquat 1.1.4 loaded. cost=25 stamina, bars=1", Log.ToString());

        UnityEngine.Object.Destroy(Game.Plugin);
        Play(0f, "grab", "crouch");
        Assert.Equal(100f, Game.Player.EnergyCurrent);
        Assert.Equal(0f, Game.Battery.batteryLife);
    }

    [Fact]
    public void SquatHoldingABatteryItemSpendsTheCostAndChargesOncePerCrouch()
    {
        Load("[General]\nBars Per Squat = 2\n");
        // Repeated crouch commands make one squat: 10 stamina and two bars, which is 200/6, about
        // 33.3 percent, and standing first allows the next squat.
        Play(0f, "grab", "crouch", "crouch", "crouch");
        Assert.Equal(90f, Game.Player.EnergyCurrent);
        Assert.Equal(200f / 6, Game.Battery.batteryLife, 3);

        Play(0f, "stand", "crouch");
        Assert.Equal(80f, Game.Player.EnergyCurrent);
        Assert.Equal(400f / 6, Game.Battery.batteryLife, 3);
    }

    [Theory]
    [InlineData("[General]\nEnabled = false", 100f, 0f, true, 100f, 0f)]
    [InlineData("", 5f, 0f, true, 5f, 0f)]
    [InlineData("[General]\nRequire Enough Stamina = false", 5f, 0f, true, 0f, 100f / 6)]
    [InlineData("", 100f, 100f, true, 100f, 100f)]
    [InlineData("", 100f, 0f, false, 100f, 0f)]
    public void SquatRules(string config, float stamina, float battery, bool holding, float staminaAfter, float batteryAfter)
    {
        Load(config);
        Game.Player.EnergyCurrent = stamina;
        Game.Battery.batteryLife = battery;
        Play(0f, holding ? "grab" : "drop", "crouch");
        Assert.Equal(staminaAfter, Game.Player.EnergyCurrent, 3);
        Assert.Equal(batteryAfter, Game.Battery.batteryLife, 3);
    }
}
