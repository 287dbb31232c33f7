using Plugin.Platform.Motion.Wpf.ViewModels;
using SDM.Core.Cfg.Options;
using SDM.Motion.Abstractions;
using SDM.Motion.Models;

namespace Plugin.Platform.Motion.Services
{
    /// <summary>
    /// 定义运动卡配置列表的读取、保存与连接测试契约。
    /// </summary>
    public interface IMotionCardCfgService
    {
        #region API

        /// <summary>
        /// 获取当前可创建的运动卡类型名称，供对话框驱动类型列表渲染消费。
        /// </summary>
        /// <returns>运动卡类型名称集合。</returns>
        IReadOnlyList<string> GetSupportedCardTypes();

        /// <summary>
        /// 获取含 IsNeed 元数据的类型描述，供 ViewModel 刷新类型下拉列表与 UI 动态显示。
        /// </summary>
        /// <returns>类型描述列表。</returns>
        IReadOnlyList<CardTypeDescriptor> GetCardTypeDescriptors();

        /// <summary>
        /// 从持久化配置加载已保存的卡定义列表，配置为空时返回包含默认条目的列表。
        /// </summary>
        /// <returns>已有配置项列表；来源 cfg/Options/MotionConfig.asset.yaml；保障 Cards 图非空并直接映射运行期选项。</returns>
        IReadOnlyList<CardCfgItem> LoadCardDefinitions();

        /// <summary>
        /// 从已确认的配置选项创建卡定义列表，不依赖 ViewModel 构造过程。
        /// </summary>
        /// <param name="motionOptions">运动配置选项；来源 IOptions&lt;MotionConfig&gt;；保障 Cards 非空并按配置顺序映射。</param>
        /// <returns>卡定义列表；来源仅 motionOptions.Cards；保障逐项映射连接、插卡、轴数、类型运行期参数与四行并行模式。</returns>
        IReadOnlyList<CardCfgItem> CreateCardDefinitions(MotionConfig motionOptions);

        /// <summary>
        /// 将卡定义保存到持久化配置，若存储已过期则先重新加载配置再写入。
        /// </summary>
        /// <param name="cards">待保存的完整卡列表；来源 CardCfgViewModel.Cards；保障各项包含网络连接、插卡与轴参数运行期字段。</param>
        void SaveCardDefinitions(IEnumerable<CardCfgItem> cards);

        /// <summary>
        /// 异步打开单卡进程级网络连接并读取真实轴数量，成功后关闭该次测试句柄。
        /// </summary>
        /// <param name="card">当前选中的卡定义；来源 CardCfgViewModel.SelectedCard；保障已通过合法性参数校验。</param>
        /// <param name="cancellationToken">取消令牌；来源调用方请求上下文；保障取消后返回未成功结果。</param>
        /// <returns>连接测试结果；来源 IMotionCard 聚合轴数查询；保障实际卡数/轴数从驱动查询流程返回。</returns>
        Task<MotionCardConnectionTestResult> TestConnectionAsync(CardCfgItem card, CancellationToken cancellationToken = default);

        /// <summary>
        /// 获取当前类型驱动的默认容量，供 UI 在未知是否有卡时刷新轴容量下拉列表。
        /// </summary>
        /// <param name="cardType">运动卡类型，来自 CardCfgItem.CardType 或 UI 下拉；保障用于查询对应驱动默认容量。</param>
        /// <param name="cardId">运行卡号，来自 CardCfgItem.CardId 或配置；保障原型驱动容量解析可传入独立实例号。</param>
        /// <param name="ipAddress">网络 IP 地址，来自 CardCfgItem.IpAddress；保障原型驱动可基于真实卡号/IP 解析容量。</param>
        /// <returns>测试结果；来源 IMotionCard.DefaultMaximumAxisCount；保障成功时包含驱动默认容量，失败时返回原因。</returns>
        MotionCardConnectionTestResult GetDriverDefaultCapacity(string cardType, int cardId = 0, string? ipAddress = null);

        /// <summary>
        /// 将轴参数选择应用于卡并原子保存整个卡列表，不改写静态选项视图。
        /// </summary>
        /// <param name="cards">完整卡列表；来源 CardCfgViewModel.Cards；保障其他节点原子保留。</param>
        /// <param name="card">当前卡实例；来源 CardCfgViewModel.SelectedCard；保障使用其真实轴数。</param>
        /// <param name="axisParams">轴参数列表；来源 AxisParam.yaml；保障逐轴更新。</param>
        /// <param name="activeCard">当前已连接卡驱动, null 时不执行驱动端写盘；来源启动注入的 IMotionCard；保障存在时先写文件再保存配置。</param>
        void ApplyAxisParamsAndSave(IEnumerable<CardCfgItem> cards, CardCfgItem card, IReadOnlyList<AxisParam> axisParams, IMotionCard? activeCard = null);

        /// <summary>
        /// 由当前插件卡配置创建已注册驱动实例，并应用参数写盘。
        /// </summary>
        /// <returns>当前活动驱动；来源 MotionConfig.Cards；保障按需检测文件参数安全。</returns>
        IMotionCard CreateActiveMotionCard();

        /// <summary>
        /// 由当前配置创建全部已注册驱动实例。
        /// </summary>
        /// <returns>全部活动驱动列表；来源 MotionConfig.Cards；保障协调层每张插卡巡检参数文件。</returns>
        IReadOnlyList<IMotionCard> CreateAllMotionCards();

        #endregion
    }
}
