/*
 * Tests of the motion plugin's startup and shutdown. Each runtime test builds services with
 * ModuleHost.Start, saves card definitions through MotionCardCfgService and then drives the
 * ISdmRuntimeParticipant lifecycle, checking the VariableEditor, MotionRtIntegration and
 * IMotionRuntimeService against the capacities those cards declare. The last two tests cover
 * MotionModule.OnInitialized registering localization resources and the fallback behaviour of
 * MotionRuntimeText.
 */
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Plugin.Platform.Motion.Resources;
using Plugin.Platform.Motion.Services;
using Plugin.Platform.Motion.Wpf.ViewModels;
using Prism.Ioc;
using SDM.Hosting;
using SDM.Motion.Abstractions;
using SDM.Motion.Runtime.Simulation;
using SDM.Plugin.SDK;
using SDM.UI.Foundation.Localization;

namespace Plugin.Platform.Motion.Tests;

public class StartTests
{
    internal static void SaveCards(IServiceProvider services, params CardCfgItem[] cards)
        => services.GetRequiredService<MotionCardCfgService>().SaveCardDefinitions(cards);

    /// <summary>
    /// Builds a card named after its id. The two trailing 1s give each card one analog input and
    /// one analog output, which is why two cards add up to 2 AI and 2 AO in the first test.
    /// </summary>
    internal static CardCfgItem Card(string type, int id, int axes, int di, int doCount, string ip = "")
    {
        var card = new CardCfgItem { CardType = type, Name = $"Card{id}", CardId = id, IpAddress = ip };
        card.ApplyEngineeringCapacity(axes, di, doCount, 1, 1);
        return card;
    }

    [Fact]
    public async Task Participant_registers_prefix_variables_bindings_and_drivers_then_removes_them_on_stop()
    {
        var services = ModuleHost.Start();
        // The axis counts add up to 2 + 3 = 5, which the AxisCount assertion below expects. Card
        // order also fixes the expected order of RegisteredDrivers.
        SaveCards(services, Card("TcpSimulate", 0, 2, 2, 2, "127.0.0.1:15060"), Card("LeiSai", 1, 3, 1, 1));
        var participant = services.GetRequiredService<ISdmRuntimeParticipant>();

        await participant.InitializeAsync(CancellationToken.None);
        await participant.StartAsync(CancellationToken.None);

        var editor = services.GetRequiredService<VariableEditor>();
        var integration = services.GetRequiredService<MotionRtIntegration>();
        Assert.Equal("Plugin.Platform.Motion", editor.Prefixes[integration.VariablePrefix]);
        // 5 axes, 3 DI, 3 DO, 2 AI and 2 AO across the two cards.
        Assert.Equal(15, editor.Variables.Count);
        Assert.All(editor.Variables.Keys, name => Assert.StartsWith(integration.VariablePrefix + ".", name));
        Assert.Equal(10, editor.Bindings.Count);
        Assert.Equal(new[] { "TcpSimulate", "LeiSai" }, integration.RegisteredDrivers);
        Assert.Equal(5, services.GetRequiredService<IMotionRuntimeService>().AxisCount);

        // Stopping must undo everything that starting registered: variables, bindings and the
        // runtime's initialized state.
        await participant.StopAsync(CancellationToken.None);

        Assert.Empty(editor.Variables);
        Assert.Empty(editor.Bindings);
        Assert.False(services.GetRequiredService<IMotionRuntimeService>().IsInitialized);
    }

    [Fact]
    public async Task Participant_start_fails_with_the_runtime_error_when_a_card_cannot_initialize()
    {
        var services = ModuleHost.Start();
        // This single ZMotion card is expected to fail initialization with
        // SimulatedMotionCard.HostNotFound, so StartAsync should throw.
        SaveCards(services, Card("ZMotion", 0, 1, 1, 1));
        var participant = services.GetRequiredService<ISdmRuntimeParticipant>();

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => participant.StartAsync(CancellationToken.None));

        // The exception message must carry the runtime's own InitializationError text, not just a
        // generic failure.
        Assert.Contains(services.GetRequiredService<IMotionRuntimeService>().InitializationError!, error.Message);
        Assert.Contains(SimulatedMotionCard.HostNotFound.ToString(), error.Message);
        // A failed start leaves no variables registered.
        Assert.Empty(services.GetRequiredService<VariableEditor>().Variables);
    }

    [Fact]
    public void OnInitialized_registers_the_motion_resources_and_skips_without_localization()
    {
        var localization = new RecordingLocalization();
        var services = new ServiceCollection().AddSingleton<ILocalizationService>(localization);

        new MotionModule().OnInitialized(new ContainerProvider(services.BuildServiceProvider()));
        // This second call has no ILocalizationService and must not throw. Assert.Single below
        // shows that only the first call registered resources.
        new MotionModule().OnInitialized(new ContainerProvider(new ServiceCollection().BuildServiceProvider()));

        Assert.Equal(("Motion", typeof(MotionModule).Assembly), Assert.Single(localization.Registered));

        var hostLocalization = new LocalizationService();
        new MotionModule().OnInitialized(new ContainerProvider(
            new ServiceCollection().AddSingleton<ILocalizationService>(hostLocalization).BuildServiceProvider()));
        // With the real LocalizationService, the key resolves from the module's resources, so the
        // result differs from the key passed as the default.
        Assert.Equal("命令安全互锁临时旁路", hostLocalization.GetText("Motion.SafetyBypass.Title", "Motion.SafetyBypass.Title"));
    }

    [Fact]
    public void Runtime_text_returns_the_fallback_for_an_unknown_key()
        => Assert.Equal("默认文本", new MotionRuntimeText().Translate("Motion.Tests.UnknownKey", "默认文本"));

    /// <summary>
    /// A test double that records each resource registration and returns the default value for
    /// every lookup.
    /// </summary>
    private sealed class RecordingLocalization : ILocalizationService
    {
        public List<(string, Assembly)> Registered { get; } = new();

        public string GetText(string key, string defaultValue) => defaultValue;

        public void RegisterResourceProviders(string module, Assembly assembly) => Registered.Add((module, assembly));
    }
}
