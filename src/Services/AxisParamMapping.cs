using SDM.Core.Cfg.Options;
using SDM.Motion.Models;

namespace Plugin.Platform.Motion.Services
{
    /// <summary>
    /// This class copies axis settings between the stored parameter and the runtime axis options,
    /// field by field, like <see cref="AxisParamMapper"/>. Index is never copied, so each target keeps
    /// its own axis index.
    /// </summary>
    internal static class AxisParamMapping
    {
        /// <summary>
        /// Copies the parameters pairwise up to the shorter list; names only when asked.
        /// </summary>
        public static void CopyParams(IReadOnlyList<AxisParam> source, IList<AxisParam> target, bool copyName)
        {
            for (int index = 0; index < source.Count && index < target.Count; index++)
            {
                if (copyName)
                {
                    target[index].Name = source[index].Name;
                }

                CopyFields(source[index], target[index]);
            }
        }

        /// <summary>
        /// Name is not copied in this direction; the caller keeps the parameter's name when the
        /// options carry a blank one.
        /// </summary>
        public static void ApplyOptionsToParam(MotionAxisOptions source, AxisParam target)
            => CopyFields(source, target);

        /// <summary>
        /// Name is copied with the parameters; the caller sets the options' Key.
        /// </summary>
        public static void ApplyParamToOptions(AxisParam source, MotionAxisOptions target)
        {
            target.Name = source.Name;
            CopyFields(source, target);
        }

        private static void CopyFields(AxisParam source, AxisParam target)
        {
            target.Type = source.Type;
            target.IsEnabled = source.IsEnabled;
            target.PulsePerMm = source.PulsePerMm;
            target.PulseInputMode = source.PulseInputMode;
            target.PulseOutputMode = source.PulseOutputMode;
            target.StartingVelocity = source.StartingVelocity;
            target.MaxVelocityMmPerSec = source.MaxVelocityMmPerSec;
            target.AccelerationMmPerSec2 = source.AccelerationMmPerSec2;
            target.DecelerationMmPerSec2 = source.DecelerationMmPerSec2;
            target.ProfileType = source.ProfileType;
            target.MaxJerk = source.MaxJerk;
            target.TransitionTimeMs = source.TransitionTimeMs;
            target.HomeDirection = source.HomeDirection;
            target.HomeMode = source.HomeMode;
            target.HomeVelocityMmPerSec = source.HomeVelocityMmPerSec;
            target.HomeAccelerationMmPerSec2 = source.HomeAccelerationMmPerSec2;
            target.HomeOffsetMm = source.HomeOffsetMm;
            target.StopMode = source.StopMode;
            target.HardLimitEnable = source.HardLimitEnable;
            target.HardLimitLogic = source.HardLimitLogic;
            target.SoftLimitPositiveMm = source.SoftLimitPositiveMm;
            target.SoftLimitNegativeMm = source.SoftLimitNegativeMm;
            target.EnableSoftLimit = source.EnableSoftLimit;
            target.AlarmEnable = source.AlarmEnable;
            target.AlarmLogic = source.AlarmLogic;
            target.EnableInPositionCheck = source.EnableInPositionCheck;
            target.InPositionWindowMm = source.InPositionWindowMm;
            target.InPositionSettleMs = source.InPositionSettleMs;
        }
    }
}
