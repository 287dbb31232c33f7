/*
 * Tests the axis editing and jogging parts of the motion plug-in. An AxisItemViewModel row built
 * from an AxisParam must map back through AxisParamMapper unchanged. Jog starts and stops go
 * through AxisJogController against a SimulatedAxis. The axis resource panel provider must accept
 * only axis resources that have a non-blank path. DistinctParam fills many fields so that a
 * dropped or swapped field shows up in the round-trip comparison.
 */
using System.Text.Json;
using Plugin.Platform.Motion.Services;
using Plugin.Platform.Motion.Wpf.ViewModels;
using SDM.Motion.Enums;
using SDM.Motion.Models;
using SDM.Motion.Runtime.Simulation;

namespace Plugin.Platform.Motion.Tests;

public class AxisControlTests
{
    /// <summary>
    /// The values are set so that swapping two fields, e.g. acceleration 900 and deceleration 800,
    /// or dropping one, changes the JSON text compared in the first test.
    /// </summary>
    private static AxisParam DistinctParam() => new()
    {
        Index = 5, Name = "X轴", Type = 1, IsEnabled = true, PulsePerMm = 2000, PulseInputMode = 2, PulseOutputMode = 3,
        StartingVelocity = 4, MaxVelocityMmPerSec = 150, AccelerationMmPerSec2 = 900, DecelerationMmPerSec2 = 800,
        ProfileType = VelocityProfileType.TransitionTime, MaxJerk = 5000, TransitionTimeMs = 60, HomeDirection = 1, HomeMode = 2,
        HomeVelocityMmPerSec = 12, HomeAccelerationMmPerSec2 = 70, HomeOffsetMm = 1.5, StopMode = 1, HardLimitEnable = true,
        HardLimitLogic = true, SoftLimitPositiveMm = 300, SoftLimitNegativeMm = -10, EnableSoftLimit = true, AlarmEnable = true,
        AlarmLogic = true, EnableInPositionCheck = true, InPositionWindowMm = 0.02, InPositionSettleMs = 40
    };

    [Fact]
    public void Axis_row_shows_every_mapped_parameter_and_its_home_modes_follow_the_mode()
    {
        var param = DistinctParam();

        var row = new AxisItemViewModel(param, cardId: 1);

        // Comparing the serialized JSON checks every serialized property at once and does not rely
        // on AxisParam equality. Building the row with cardId 1 must not change any of those
        // properties.
        Assert.Equal(JsonSerializer.Serialize(param), JsonSerializer.Serialize(AxisParamMapper.CreateParamFromViewModel(row)));
        // The options must include the parameter's HomeMode of 2, and the direction options must
        // be exactly 0 then 1.
        Assert.Contains(row.HomeModeOptions, option => option.Value == 2);
        Assert.Equal(new[] { 0, 1 }, row.HomeDirectionOptions.Select(option => option.Value));

        // Setting a mode such as 42 must leave exactly one option with that value. The count check
        // catches a second entry being added.
        row.HomeMode = 42;

        Assert.Contains(row.HomeModeOptions, option => option.Value == 42);
        Assert.Equal(1, row.HomeModeOptions.Count(option => option.Value == 42));
    }

    [Fact]
    public void Row_edits_reach_the_parameter_without_changing_its_index()
    {
        var row = new AxisItemViewModel(DistinctParam(), cardId: 0);
        // This is created before the edits, so it still holds the original Index 5 and name, which
        // the assertion below confirms.
        var created = AxisParamMapper.CreateParamFromViewModel(row);
        var stored = new AxisParam { Index = 9 };

        row.Name = "Y轴";
        row.MaxVelocityMmPerSec = 75;
        // The target has Index 9. The edited name and velocity 75 must be copied, and so must the
        // unedited HomeMode 2, while Index 9 stays.
        AxisParamMapper.ApplyViewModelToParamPreservingIndex(row, stored);

        Assert.Equal((5, "X轴"), (created.Index, created.Name));
        Assert.Equal((9, "Y轴", 75.0, 2), (stored.Index, stored.Name, stored.MaxVelocityMmPerSec, stored.HomeMode));
    }

    [Fact]
    public async Task Jog_takes_its_direction_from_the_button_and_runs_until_stopped()
    {
        var axis = new SimulatedAxis("Card0.Axis0", "X轴", 0, 0, new AxisParam());
        await axis.EnableAsync();

        // The speed's magnitude and the button's direction set the result: -10 with the positive
        // button gives +10, and 10 with the negative button gives -10.
        Assert.Equal(10.0, AxisJogController.SignedVelocityMmPerSec(-10, positive: true));
        Assert.Equal(-10.0, AxisJogController.SignedVelocityMmPerSec(10, positive: false));

        // A speed of 50 with the negative button gives -50, so the position must fall below its
        // start at 0.
        var started = await AxisJogController.StartDirectAsync(axis, AxisJogController.SignedVelocityMmPerSec(50, false), CancellationToken.None);
        await Task.Delay(60);
        // Status and position are read only after Refresh, following the delay that lets the
        // simulated move advance.
        axis.Refresh();

        Assert.True(started.Success);
        Assert.True(axis.Status.HasFlag(MotionStatus.Moving));
        Assert.True(axis.PositionMm < 0);

        // The position read right after the stop must equal the one read after a further 30 ms and
        // Refresh. This shows the axis has halted rather than still moving.
        await AxisJogController.StopDirectAsync(axis, CancellationToken.None);
        var stoppedAt = axis.PositionMm;
        await Task.Delay(30);
        axis.Refresh();

        Assert.True(axis.IsIdle);
        Assert.Equal(stoppedAt, axis.PositionMm);
    }

    [Fact]
    public async Task Jog_does_not_start_on_a_disabled_axis()
    {
        var axis = new SimulatedAxis("Card0.Axis0", "X轴", 0, 0, new AxisParam());

        // EnableAsync is not called here, so the start must report failure and the axis must stay
        // idle.
        var started = await AxisJogController.StartDirectAsync(axis, 10, CancellationToken.None);

        Assert.False(started.Success);
        Assert.True(axis.IsIdle);
    }

    /// <summary>
    /// A path with resource id Axis is handled; a blank path is not, even with Axis; a DI resource
    /// is not. The panel factory throws, so CanHandle must decide without creating any content.
    /// </summary>
    [Theory]
    [InlineData("Card0.Axis1", "Axis", true)]
    [InlineData(" ", "Axis", false)]
    [InlineData("Card0.DI1", "DI", false)]
    public void Resource_panel_handles_only_axis_resources_with_a_path(string path, string resourceId, bool handled)
        => Assert.Equal(handled, new AxisResourceContextPanelProvider(() => throw new InvalidOperationException()).CanHandle(path, resourceId));
}
