/*
 * Tests motion-card configuration through services built by ModuleHost.Start, each run over its
 * own new temporary configuration folder. The first class saves and reloads cards, tests
 * connections, lists card types, applies axis parameters, reads configuration-centre step status
 * and captures snapshot hashes. CardCfgItemTests checks the editable card item on its own:
 * resizing its lists, rewriting keys on a card id change, splitting the IP address, hardware
 * report guidance and analog resolution defaults. The Card and SaveCards helpers come in through
 * the static using of StartTests.
 */
using Microsoft.Extensions.DependencyInjection;
using Plugin.Platform.Motion.CfgCenter;
using Plugin.Platform.Motion.Services;
using Plugin.Platform.Motion.Wpf.ViewModels;
using SDM.Core.Hardware;
using SDM.Motion.Abstractions;
using SDM.Motion.Models;
using SDM.Motion.Runtime.Simulation;
using SDM.Plugin.SDK.Behavior;
using static Plugin.Platform.Motion.Tests.StartTests;

namespace Plugin.Platform.Motion.Tests;

public class CardConfigTests
{
    [Fact]
    public void Saved_cards_load_back_with_their_settings_and_keys_derived_from_the_card_id()
    {
        // Start without a folder uses a new GUID-named folder under the temp path, so nothing
        // saved by another test is loaded here.
        var services = ModuleHost.Start();
        var cfg = services.GetRequiredService<MotionCardCfgService>();
        // The third to fifth arguments are the axis, DI and DO counts, as the loaded counts 2, 2
        // and 1 below show.
        var first = Card("LeiSai", 0, 2, 2, 1);
        first.AxisParams[1].Name = "Z轴";
        first.AxisParams[1].MaxVelocityMmPerSec = 250;
        first.AxisParams[1].HomeMode = 3;
        first.AxisParams[1].ProfileType = VelocityProfileType.SCurve;
        first.DiChannels[1].Name = "门禁";
        first.DiChannels[1].IsActiveLow = false;
        first.AiChannels[0].RangeMin = -5;
        first.AiChannels[0].RangeMax = 5;
        first.AiChannels[0].Unit = "mA";
        var second = Card("TcpSimulate", 1, 3, 0, 0, "127.0.0.1:15060");

        cfg.SaveCardDefinitions(new[] { first, second });
        var loaded = cfg.LoadCardDefinitions();

        // The expected names Card0 and Card1 match the card ids 0 and 1.
        Assert.Equal(new[] { "Card0", "Card1" }, loaded.Select(card => card.Name));
        Assert.Equal((2, 2, 1, 1, 1), (loaded[0].AxisCount, loaded[0].DiCount, loaded[0].DoCount, loaded[0].AdCount, loaded[0].DaCount));
        // The address saved with the second card comes back split into separate host and port
        // text, next to its axis count of 3.
        Assert.Equal(("127.0.0.1", "15060", 3), (loaded[1].IpHost, loaded[1].IpPort, loaded[1].AxisCount));
        var axis = loaded[0].AxisParams[1];
        Assert.Equal(("Z轴", 250.0, 3, VelocityProfileType.SCurve), (axis.Name, axis.MaxVelocityMmPerSec, axis.HomeMode, axis.ProfileType));
        // DI channel 0 was never edited and must load back as active-low, while channel 1's edited
        // false value survives the save.
        Assert.Equal(("门禁", false, true), (loaded[0].DiChannels[1].Name, loaded[0].DiChannels[1].IsActiveLow, loaded[0].DiChannels[0].IsActiveLow));
        // ResolutionBits is never set in this test yet must read 16 on the LeiSai card; the analog
        // default test in CardCfgItemTests checks that rule.
        Assert.Equal((-5.0, 5.0, "mA", 16), (loaded[0].AiChannels[0].RangeMin, loaded[0].AiChannels[0].RangeMax, loaded[0].AiChannels[0].Unit, loaded[0].AiChannels[0].ResolutionBits));
        // The IMotionCardCfg contract reads the same saved folder. Its keys come from
        // HardwareResourceKeys for the card id and index, e.g. card 1 axis 2 and card 0 DI 1.
        var saved = services.GetRequiredService<IMotionCardCfg>().LoadCardDefinitions()[1];
        Assert.Equal(HardwareResourceKeys.Card(1), saved.Key);
        Assert.Equal(HardwareResourceKeys.Axis(1, 2), saved.Axis[2].Key);
        Assert.Equal(HardwareResourceKeys.Di(0, 1), services.GetRequiredService<IMotionCardCfg>().LoadCardDefinitions()[0].Di[1].Key);
    }

    [Fact]
    public async Task Test_connection_reports_elapsed_time_and_hardware_counts_or_the_error_code()
    {
        var cfg = ModuleHost.Start().GetRequiredService<MotionCardCfgService>();

        // Only this card is given an address; the ZMotion card below has none and must fail.
        var success = await cfg.TestConnectionAsync(Card("TcpSimulate", 0, 1, 1, 1, "127.0.0.1:15060"));
        var failure = await cfg.TestConnectionAsync(Card("ZMotion", 1, 1, 1, 1));

        var capacity = cfg.GetDriverDefaultCapacity("TcpSimulate");
        Assert.True(success.Success);
        // On success the message must carry the elapsed time as digits followed by ms in
        // parentheses.
        Assert.Matches(@"\(\d+ms\)", success.Message);
        // The reported counts must equal the driver's default capacity for TcpSimulate, whatever
        // counts the test card was built with.
        Assert.Equal((capacity.AxisCount, capacity.DiCount, capacity.DoCount, capacity.AdCount, capacity.DaCount),
            (success.AxisCount, success.DiCount, success.DoCount, success.AdCount, success.DaCount));
        Assert.False(failure.Success);
        // On failure the message must end with SimulatedMotionCard.HostNotFound as text.
        Assert.EndsWith(SimulatedMotionCard.HostNotFound.ToString(), failure.Message);
    }

    [Fact]
    public void Fallback_simulator_is_shown_as_generic_simulation_and_other_types_keep_their_names()
    {
        var descriptors = ModuleHost.Start().GetRequiredService<MotionCardCfgService>().GetCardTypeDescriptors();

        // Single also requires exactly one descriptor of the fallback type, and no other type may
        // reuse its display name.
        Assert.Equal("通用仿真", descriptors.Single(d => d.CardType == "TcpSimulate").DisplayName);
        Assert.All(descriptors.Where(d => d.CardType != "TcpSimulate"), d => Assert.NotEqual("通用仿真", d.DisplayName));
    }

    [Fact]
    public void Axis_params_are_copied_applied_to_the_active_card_and_persisted_with_or_without_it()
    {
        var services = ModuleHost.Start();
        var cfg = services.GetRequiredService<MotionCardCfgService>();
        var card = Card("LeiSai", 0, 2, 0, 0);
        cfg.SaveCardDefinitions(new[] { card });
        // The active card is built from the saved definitions and cast to the simulated card so
        // its axes' Parameters can be read.
        var active = (SimulatedMotionCard)cfg.CreateActiveMotionCard();
        // The edit carries Index 7. Applying it must keep the card's own index 0 while copying the
        // name and the velocity 120.
        var edited = new List<AxisParam> { new() { Index = 7, Name = "X轴", MaxVelocityMmPerSec = 120 } };

        // With the active card passed, the values must reach the card item, the running axis and
        // the saved definitions.
        cfg.ApplyAxisParamsAndSave(new[] { card }, card, edited, active);

        Assert.Equal(("X轴", 0, 120.0), (card.AxisParams[0].Name, card.AxisParams[0].Index, card.AxisParams[0].MaxVelocityMmPerSec));
        Assert.Equal(120.0, active.Axes[0].Parameters.MaxVelocityMmPerSec);
        Assert.Equal("X轴", cfg.LoadCardDefinitions()[0].AxisParams[0].Name);

        edited[0].MaxVelocityMmPerSec = 80;
        // Without the active card, the new velocity 80 is saved, but the running axis keeps 120.
        cfg.ApplyAxisParamsAndSave(new[] { card }, card, edited);

        Assert.Equal(80.0, cfg.LoadCardDefinitions()[0].AxisParams[0].MaxVelocityMmPerSec);
        Assert.Equal(120.0, active.Axes[0].Parameters.MaxVelocityMmPerSec);
    }

    [Fact]
    public void Step_status_counts_saved_cards_and_digital_channels_or_reports_not_configured()
    {
        var services = ModuleHost.Start();
        var status = services.GetRequiredService<MotionCfgStepStatusProvider>();

        // With nothing saved yet, both steps must report not configured.
        Assert.False(status.GetStatus("Motion.CardConfig").IsConfigured);
        Assert.False(status.GetStatus("Motion.IOMonitor").IsConfigured);

        SaveCards(services, Card("LeiSai", 0, 2, 3, 2), Card("LeiSai", 1, 1, 0, 4));

        // CardConfig counts the saved cards, which is 2. IOMonitor counts DI plus DO channels: 3 +
        // 2 on the first card and 0 + 4 on the second, which is 9.
        Assert.Equal((true, 2), (status.GetStatus("Motion.CardConfig").IsConfigured, status.GetStatus("Motion.CardConfig").Count));
        Assert.Equal((true, 9), (status.GetStatus("Motion.IOMonitor").IsConfigured, status.GetStatus("Motion.IOMonitor").Count));
    }

    [Fact]
    public void Snapshot_hash_changes_when_the_configuration_is_saved()
    {
        var services = ModuleHost.Start();
        var snapshots = services.GetRequiredService<IConfigurationSnapshotProvider>();
        // The capture is taken before any save, so the assertion below shows that saving one card
        // must change ContentHash. PackageHash is expected to equal ContentHash.
        var before = snapshots.Capture().Entry;

        SaveCards(services, Card("LeiSai", 0, 1, 0, 0));
        var after = snapshots.Capture().Entry;

        Assert.Equal(ConfigurationSnapshotDomain.Motion, after.Domain);
        Assert.NotEqual(before.ContentHash, after.ContentHash);
        Assert.Equal(after.PackageHash, after.ContentHash);
    }
}

public class CardCfgItemTests
{
    [Fact]
    public void Resizing_axes_and_channels_keeps_the_edited_entries()
    {
        // The counts in the initializer create the lists that the next lines edit.
        var card = new CardCfgItem { AxisCount = 2, DiCount = 2 };
        card.AxisParams[1].Name = "Y轴";
        card.DiChannels[0].Name = "急停";

        // Growing from 2 to 4 axes keeps the edited name at index 1, adds the default names Axis2
        // and Axis3, and gives 4 keys. Shrinking DI from 2 to 1 keeps the first channel, which is
        // the edited one.
        card.AxisCount = 4;
        card.DiCount = 1;

        Assert.Equal(new[] { "Axis0", "Y轴", "Axis2", "Axis3" }, card.AxisParams.Select(a => a.Name));
        Assert.Equal(new[] { 0, 1, 2, 3 }, card.AxisParams.Select(a => a.Index));
        Assert.Equal(4, card.AxisKeys.Count);
        Assert.Equal("急停", Assert.Single(card.DiChannels).Name);
    }

    [Fact]
    public void Changing_the_card_id_rewrites_every_key()
    {
        var card = new CardCfgItem { AxisCount = 2, DiCount = 1, DoCount = 1, AdCount = 1, DaCount = 1 };

        // After the change, the card key, every axis key and every channel key must name card 3;
        // the last assertion ties Io with DI to Di.
        card.CardId = 3;

        Assert.Equal(HardwareResourceKeys.Card(3), card.Key);
        Assert.Equal(new[] { HardwareResourceKeys.Axis(3, 0), HardwareResourceKeys.Axis(3, 1) }, card.AxisKeys);
        Assert.Equal(
            new[] { HardwareResourceKeys.Di(3, 0), HardwareResourceKeys.Do(3, 0), HardwareResourceKeys.Ai(3, 0), HardwareResourceKeys.Ao(3, 0) },
            new[] { card.DiChannels[0].Key, card.DoChannels[0].Key, card.AiChannels[0].Key, card.AoChannels[0].Key });
        Assert.Equal(HardwareResourceKeys.Io("DI", 3, 0), HardwareResourceKeys.Di(3, 0));
    }

    /// <summary>
    /// A numeric port splits off at the colon. Without one, or with a non-numeric part such as
    /// main, the whole trimmed text is the host and the port is empty. IpAddress then reads back as
    /// host:port or as the host alone.
    /// </summary>
    [Theory]
    [InlineData("127.0.0.1:502", "127.0.0.1", "502")]
    [InlineData(" localhost ", "localhost", "")]
    [InlineData("card:main", "card:main", "")]
    public void IpAddress_splits_into_host_and_numeric_port(string address, string host, string port)
    {
        var card = new CardCfgItem { IpAddress = address };

        Assert.Equal((host, port), (card.IpHost, card.IpPort));
        Assert.Equal(port.Length > 0 ? $"{host}:{port}" : host, card.IpAddress);
    }

    [Fact]
    public void A_hardware_report_below_the_engineering_capacity_gives_the_over_hardware_guidance()
    {
        var card = new CardCfgItem { AxisCount = 8, DiCount = 16 };

        // The report gives 4 axes against the 8 configured, so engineering is over hardware. The
        // second report gives 8 axes and 32 DI against 16 DI, so it is not over but is a mismatch.
        // Applying the report copies its counts into the item and clears the mismatch.
        card.SetHardwareReport(4, 16, 0, 0, 0);
        Assert.True(card.IsEngineeringOverHardware);
        Assert.Contains("大于硬件报告", card.GuidanceText);

        card.SetHardwareReport(8, 32, 0, 0, 0);
        Assert.False(card.IsEngineeringOverHardware);
        Assert.True(card.HasCapacityMismatch);
        Assert.Contains("不一致", card.GuidanceText);

        card.ApplyHardwareReportToEngineering();
        Assert.Equal((8, 32, false), (card.AxisCount, card.DiCount, card.HasCapacityMismatch));
    }

    [Fact]
    public void LeiSai_analog_channels_default_to_16_bits()
    {
        var simulated = new CardCfgItem { CardType = "TcpSimulate", AdCount = 1, DaCount = 1, DiCount = 1 };
        var leiSai = new CardCfgItem { CardType = "LeiSai_ECAT", AdCount = 2 };

        // A TcpSimulate card leaves analog resolution at 0, while LeiSai_ECAT gives 16.
        Assert.Equal(0, simulated.AiChannels[0].ResolutionBits);
        Assert.All(leiSai.AiChannels, channel => Assert.Equal(16, channel.ResolutionBits));

        // Switching an existing card to LeiSai must update its AI and AO channels to 16 bits while
        // the DI channel stays at 0.
        simulated.CardType = "LeiSai";
        Assert.Equal((16, 16, 0), (simulated.AiChannels[0].ResolutionBits, simulated.AoChannels[0].ResolutionBits, simulated.DiChannels[0].ResolutionBits));
    }
}
