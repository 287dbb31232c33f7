using SDM.Motion.Abstractions;

namespace Plugin.Platform.Motion.Services
{
    /// <summary>
    /// 连续点动：直接在轴对象上启动与停止。
    /// </summary>
    internal static class AxisJogController
    {
        /// <summary>The start of a continuous jog.</summary>
        public readonly record struct JogStartResult(bool Success);

        /// <summary>
        /// The direction comes from the button alone; the speed's own sign is ignored.
        /// </summary>
        public static double SignedVelocityMmPerSec(double speedMmPerSec, bool positive)
            => positive ? Math.Abs(speedMmPerSec) : -Math.Abs(speedMmPerSec);

        /// <summary>
        /// Starts the axis moving at the signed velocity; it runs until <see cref="StopDirectAsync"/>.
        /// </summary>
        public static async Task<JogStartResult> StartDirectAsync(IMotionAxis axis, double signedVelocityMmPerSec, CancellationToken ct)
            => new(await axis.JogAsync(signedVelocityMmPerSec, ct).ConfigureAwait(false));

        public static Task StopDirectAsync(IMotionAxis axis, CancellationToken ct)
            => axis.StopAsync(ct);
    }
}
