/*
 * Converts between the runtime card options (MotionCardOptions) held by IMotionCardCfg and the
 * CardCfgItem objects the UI edits. Loading, saving, connection tests and card creation are all
 * delegated to that runtime. Reads go through MapCard, which copies the scalar fields and then
 * overlays axis and channel settings onto the collections the new item already holds, up to the
 * shorter of each pair of lists. Writes go through BuildCardOptions, which rebuilds every resource
 * key from the card id and list position via HardwareResourceKeys. Runtime test results are
 * reduced to the UI result type, with a localized message where one is built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Plugin.Platform.Motion.Wpf.ViewModels;

using SDM.Core.Abstractions;
using SDM.Core.Cfg.Options;
using SDM.Core.Enums;
using SDM.Core.Hardware;
using SDM.Plugin.SDK.Registration;
using SDM.UI.Foundation.Localization;
using SDM.Motion.Abstractions;
using SDM.Motion.Models;

using RuntimeConnectionTestResult = SDM.Motion.Abstractions.MotionCardConnectionTestResult;

namespace Plugin.Platform.Motion.Services
{
    /// <summary>
    /// UI-side card type entry, filled from the runtime descriptors in GetCardTypeDescriptors.
    /// </summary>
    public sealed class CardTypeDescriptor
    {
        public string CardType { get; set; } = string.Empty;
        public string Brand { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
    }

    /// <summary>
    /// UI-side counterpart of the runtime result type of the same name (aliased as
    /// RuntimeConnectionTestResult); it carries a display message instead of elapsed time and error
    /// code.
    /// </summary>
    public sealed class MotionCardConnectionTestResult
    {
        public bool Success { get; set; }
        public string Message { get; set; } = string.Empty;
        public int AxisCount { get; set; }
        public int DiCount { get; set; }
        public int DoCount { get; set; }
        public int AdCount { get; set; }
        public int DaCount { get; set; }
    }

    /// <summary>
    /// Motion 卡配置业务服务：负责卡配置选项与 CardCfgItem 的转换，以及卡配置的持久化操作。
    /// </summary>
    [Singleton]
    public sealed class MotionCardCfgService
    {
        private readonly IMotionCardCfg _runtime;
        private readonly ILogService _logger;

        public MotionCardCfgService(IMotionCardCfg runtime, ILogService logger)
        {
            _runtime = runtime ?? throw new ArgumentNullException(nameof(runtime));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// 动态获取支持的卡类型列表，从已注册的 IMotionCard 服务中提取
        /// </summary>
        public IReadOnlyList<string> GetSupportedCardTypes() => _runtime.GetSupportedCardTypes();

        /// <summary>
        /// Copies each runtime descriptor; only an entry whose type, brand and display name all
        /// equal "TcpSimulate" gets the localized generic-simulator name.
        /// </summary>
        public IReadOnlyList<CardTypeDescriptor> GetCardTypeDescriptors() =>
            _runtime.GetCardTypeDescriptors().Select(descriptor => new CardTypeDescriptor
            {
                CardType = descriptor.CardType,
                Brand = descriptor.Brand,
                DisplayName = IsFallbackSimulator(descriptor)
                    ? Loc.T("Motion.SimGeneric", "通用仿真")
                    : descriptor.DisplayName
            }).ToArray();

        /// <summary>
        /// Each returned item is newly built by MapCard from the runtime options.
        /// </summary>
        public IReadOnlyList<CardCfgItem> LoadCardDefinitions()
            => MapCards(_runtime.LoadCardDefinitions());

        public IReadOnlyList<CardCfgItem> CreateCardDefinitions(MotionConfig motionOptions)
            => MapCards(_runtime.CreateCardDefinitions(motionOptions));

        /// <summary>
        /// The Select is lazy, so BuildCardOptions runs as the runtime enumerates the sequence.
        /// </summary>
        public void SaveCardDefinitions(IEnumerable<CardCfgItem> cards)
        {
            ArgumentNullException.ThrowIfNull(cards);
            _runtime.SaveCardDefinitions(cards.Select(BuildCardOptions));
        }

        public async Task<MotionCardConnectionTestResult> TestConnectionAsync(
            CardCfgItem card,
            CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(card);

            RuntimeConnectionTestResult result = await _runtime.TestConnectionAsync(BuildCardOptions(card), cancellationToken).ConfigureAwait(false);

            // Success reports the elapsed milliseconds; failure reports the error code, or -1 when
            // the runtime gives none, so a null ErrorCode yields "初始化失败，错误码: -1" with the default
            // text.
            string message = result.Success
                ? string.Format(Loc.T("Motion.CardConfig.ConnectSuccessWithTimeFormat", "连接成功 ({0}ms)"), result.ElapsedMilliseconds)
                : string.Format(Loc.T("Motion.CardConfig.InitFailedFormat", "初始化失败，错误码: {0}"), result.ErrorCode ?? -1);
            return ToUiResult(result, message);
        }

        /// <summary>
        /// Uses ToUiResult's default message, so Message is empty for capacity queries.
        /// </summary>
        public MotionCardConnectionTestResult GetDriverDefaultCapacity(string cardType, int cardId = 0, string? ipAddress = null)
            => ToUiResult(_runtime.GetDriverDefaultCapacity(cardType, cardId, ipAddress));

        public void ApplyAxisParamsAndSave(
            IEnumerable<CardCfgItem> cards,
            CardCfgItem card,
            IReadOnlyList<AxisParam> axisParams,
            IMotionCard? activeCard = null)
        {
            ArgumentNullException.ThrowIfNull(cards);
            ArgumentNullException.ThrowIfNull(card);
            ArgumentNullException.ThrowIfNull(axisParams);

            // Edited values, names included, go into the card's own list first, so the saved
            // configuration reflects them whether or not a card is online.
            AxisParamMapping.CopyParams(axisParams, card.AxisParams, copyName: true);
            if (activeCard != null)
            {
                // ToList hands the controller a new list rather than the card's own collection.
                activeCard.ApplyAxisParams(card.AxisParams.ToList());
                _logger.Info($"运动卡轴参数已写入控制卡: {card.Name} (Id={card.CardId})");
            }
            else
            {
                _logger.Warn($"运动卡轴参数仅保存配置，未写入在线控制卡: {card.Name} (Id={card.CardId})");
            }
            // The whole collection is saved, so the edit to card persists only if card is an
            // element of cards.
            SaveCardDefinitions(cards);
        }

        public IMotionCard CreateActiveMotionCard()
            => _runtime.CreateActiveMotionCard();

        public IReadOnlyList<IMotionCard> CreateAllMotionCards()
            => _runtime.CreateAllMotionCards();

        private static IReadOnlyList<CardCfgItem> MapCards(IReadOnlyList<MotionCardOptions> cards)
            => cards.Select(MapCard).ToArray();

        private static CardCfgItem MapCard(MotionCardOptions options)
        {
            var item = new CardCfgItem
            {
                CardType = options.CardType,
                Name = options.Name,
                CardId = options.CardId,
                IpAddress = options.IpAddress,
                AxisCount = options.AxisCount,
                DiCount = options.DiCount,
                DoCount = options.DoCount,
                AdCount = options.AdCount,
                DaCount = options.DaCount
            };

            // Only positions present in both lists are mapped; with 8 item params and 4 stored
            // axes, params 4 to 7 keep their initial values and any extra stored axes are ignored.
            for (int index = 0; index < item.AxisParams.Count && index < options.Axis.Count; index++)
            {
                AxisParam param = item.AxisParams[index];
                MotionAxisOptions axis = options.Axis[index];
                // A blank stored name leaves the item's existing name in place.
                if (!string.IsNullOrWhiteSpace(axis.Name))
                {
                    param.Name = axis.Name;
                }

                AxisParamMapping.ApplyOptionsToParam(axis, param);
            }

            // Channel lists follow the same shorter-length rule as the axes.
            CopyDigitalChannels(options.Di, item.DiChannels);
            CopyDigitalChannels(options.Do, item.DoChannels);
            CopyAnalogChannels(options.Ai, item.AiChannels);
            CopyAnalogChannels(options.Ao, item.AoChannels);
            return item;
        }

        private static MotionCardOptions BuildCardOptions(CardCfgItem card)
        {
            // The card key is derived from CardId, so changing the id changes every key this
            // method produces.
            var cardOptions = new MotionCardOptions
            {
                CardType = card.CardType,
                Key = HardwareResourceKeys.Card(card.CardId),
                Name = card.Name,
                CardId = card.CardId,
                IpAddress = card.IpAddress,
                AxisCount = card.AxisCount,
                DiCount = card.DiCount,
                DoCount = card.DoCount,
                AdCount = card.AdCount,
                DaCount = card.DaCount
            };

            // Unlike MapCard, every item param is written, so the item's list length decides how
            // many axis entries the options get.
            for (int index = 0; index < card.AxisParams.Count; index++)
            {
                AxisParam param = card.AxisParams[index];
                var axis = new MotionAxisOptions();
                AxisParamMapping.ApplyParamToOptions(param, axis);
                // Set after ApplyParamToOptions so the position-based key is the one that remains.
                axis.Key = HardwareResourceKeys.Axis(card.CardId, index);
                cardOptions.Axis.Add(axis);
            }

            // The labels DI, DO, AI and AO are passed with the card id and channel number to
            // HardwareResourceKeys.Io to form each channel key.
            foreach (IoChannelCfg channel in card.DiChannels)
                cardOptions.Di.Add(BuildDigitalChannel(card.CardId, "DI", channel));
            foreach (IoChannelCfg channel in card.DoChannels)
                cardOptions.Do.Add(BuildDigitalChannel(card.CardId, "DO", channel));
            foreach (IoChannelCfg channel in card.AiChannels)
                cardOptions.Ai.Add(BuildAnalogChannel(card.CardId, "AI", channel));
            foreach (IoChannelCfg channel in card.AoChannels)
                cardOptions.Ao.Add(BuildAnalogChannel(card.CardId, "AO", channel));

            return cardOptions;
        }

        /// <summary>
        /// IsActiveLow true maps to ActiveLow and false to ActiveHigh; CopyDigitalChannels reverses
        /// this mapping when loading.
        /// </summary>
        private static MotionIoChannelOptions BuildDigitalChannel(
            int cardId,
            string ioType,
            IoChannelCfg channel)
            => new()
            {
                Key = HardwareResourceKeys.Io(ioType, cardId, channel.Channel),
                Name = channel.Name,
                Description = channel.Description,
                Polarity = channel.IsActiveLow ? SignalPolarity.ActiveLow : SignalPolarity.ActiveHigh
            };

        /// <summary>
        /// Analog channels carry resolution, range and unit but no polarity.
        /// </summary>
        private static MotionAnalogChannelOptions BuildAnalogChannel(
            int cardId,
            string ioType,
            IoChannelCfg channel)
            => new()
            {
                Key = HardwareResourceKeys.Io(ioType, cardId, channel.Channel),
                Name = channel.Name,
                Description = channel.Description,
                ResolutionBits = channel.ResolutionBits,
                RangeMin = channel.RangeMin,
                RangeMax = channel.RangeMax,
                Unit = channel.Unit
            };

        private static void CopyDigitalChannels(
            IReadOnlyList<MotionIoChannelOptions> source,
            IReadOnlyList<IoChannelCfg> target)
        {
            // Updates existing target entries by position; no entries are added or removed on
            // either side.
            for (int index = 0; index < source.Count && index < target.Count; index++)
            {
                target[index].Name = source[index].Name;
                target[index].Description = source[index].Description;
                // Any polarity other than ActiveLow reads back as active high.
                target[index].IsActiveLow = source[index].Polarity == SignalPolarity.ActiveLow;
            }
        }

        private static void CopyAnalogChannels(
            IReadOnlyList<MotionAnalogChannelOptions> source,
            IReadOnlyList<IoChannelCfg> target)
        {
            for (int index = 0; index < source.Count && index < target.Count; index++)
            {
                target[index].Name = source[index].Name;
                target[index].Description = source[index].Description;
                target[index].ResolutionBits = source[index].ResolutionBits;
                target[index].RangeMin = source[index].RangeMin;
                target[index].RangeMax = source[index].RangeMax;
                target[index].Unit = source[index].Unit;
            }
        }

        /// <summary>
        /// Copies Success and the counts unchanged; elapsed time and error code reach the UI only
        /// through the message text.
        /// </summary>
        private static MotionCardConnectionTestResult ToUiResult(
            RuntimeConnectionTestResult result,
            string message = "")
            => new()
            {
                Success = result.Success,
                Message = message,
                AxisCount = result.AxisCount,
                DiCount = result.DiCount,
                DoCount = result.DoCount,
                AdCount = result.AdCount,
                DaCount = result.DaCount
            };

        /// <summary>
        /// All three fields must match exactly with ordinal, case-sensitive comparison; a
        /// descriptor that differs in any one keeps its own display name.
        /// </summary>
        private static bool IsFallbackSimulator(MotionCardTypeDescriptor descriptor)
            => string.Equals(descriptor.CardType, "TcpSimulate", StringComparison.Ordinal) &&
               string.Equals(descriptor.Brand, "TcpSimulate", StringComparison.Ordinal) &&
               string.Equals(descriptor.DisplayName, "TcpSimulate", StringComparison.Ordinal);
    }
}
