/*
 * Captures the Motion configuration snapshot from the active machine definition, using the
 * version's content hash in both hash positions, the fixed string "2.0", and an empty string
 * array.
 */
using System;
using SDM.Machine.Configuration;
using SDM.Plugin.SDK.Behavior;
using SDM.Plugin.SDK.Registration;

namespace Plugin.Platform.Motion.Services;

[Singleton<IConfigurationSnapshotProvider>]
internal sealed class MotionConfigurationSnapshotProvider(IActiveMachineDefinition definition)
    : IConfigurationSnapshotProvider
{
    public ConfigurationSnapshotDomain Domain => ConfigurationSnapshotDomain.Motion;

    public ConfigurationSnapshotCandidate Capture()
    {
        string packageHash = definition.Version.ContentHash;
        return new(
            new(Domain, packageHash, packageHash, "2.0"),
            Array.Empty<string>());
    }
}
