/*
 * Supplies IMotionRuntimeText by passing each key and fallback straight to Loc.T and returning its
 * result.
 */
using SDM.Motion.Abstractions;
using SDM.Plugin.SDK.Registration;
using SDM.UI.Foundation.Localization;

namespace Plugin.Platform.Motion.Resources;

[Singleton<IMotionRuntimeText>]
internal sealed class MotionRuntimeText : IMotionRuntimeText
{
    public string Translate(string key, string fallback) => Loc.T(key, fallback);
}
