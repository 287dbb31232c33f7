/*
 * Copies axis settings between the editable AxisItemViewModel and the AxisParam model in both
 * directions. ApplyViewModelToParam writes Name and every motion, homing, stop, limit, alarm and
 * in-position field, but never Index. For that reason CreateParamFromViewModel sets Index itself,
 * and the PreservingIndex variant can simply delegate. ApplyParamToViewModel copies the same
 * fields except Name, so a view model's name is never overwritten from the model.
 */
using Plugin.Platform.Motion.Wpf.ViewModels;
using SDM.Motion.Models;

namespace Plugin.Platform.Motion.Services
{
    internal static class AxisParamMapper
    {
        /// <summary>
        /// A field added to both types is copied only if it is listed here and, for the reverse
        /// direction, in ApplyParamToViewModel, so the two lists have to stay in step.
        /// </summary>
        public static void ApplyViewModelToParam(AxisItemViewModel source, AxisParam target)
        {
            target.Name = source.Name;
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

        /// <summary>
        /// Leaves Name and Index on the view model unchanged and refreshes only the configuration
        /// fields from the model.
        /// </summary>
        public static void ApplyParamToViewModel(AxisParam source, AxisItemViewModel target)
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

        /// <summary>
        /// Index is set in the initializer because ApplyViewModelToParam never writes it; a view
        /// model with Index 2 yields a param with Index 2 plus every copied field.
        /// </summary>
        public static AxisParam CreateParamFromViewModel(AxisItemViewModel source)
        {
            var target = new AxisParam
            {
                Index = source.Index
            };

            ApplyViewModelToParam(source, target);
            return target;
        }

        /// <summary>
        /// Same as ApplyViewModelToParam. The target's Index survives because that method never
        /// assigns it: a target with Index 4 keeps 4 whatever the source's Index is.
        /// </summary>
        public static void ApplyViewModelToParamPreservingIndex(AxisItemViewModel source, AxisParam target)
            => ApplyViewModelToParam(source, target);
    }
}
