/*
 * Registers the analytics host plugin and ties its OEE service to the application runtime.
 * RegisterTypes collects registrations in a standalone ServiceCollection, copies them into the
 * Prism container through Populate, and then maps the "Analytics.Host" navigation view. Those
 * registrations are the host view model, the OEE service, two view model singletons, a runtime
 * participant and three workspace task definitions. OnInitialized then loads localization
 * resources and logs completion. AnalyticsRuntimeParticipant starts and stops the shared
 * OeeService with the runtime lifecycle.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Prism.Events;
using Prism.Ioc;
using Prism.Modularity;
using SDM.Core.Abstractions;
using SDM.Equipment.Parts;
using Plugin.Platform.Analytics.Wpf.ViewModels;
using Plugin.Platform.Analytics.Wpf.Views;
using SDM.Plugin.SDK;
using SDM.Plugin.SDK.Navigation;
using SDM.Plugin.SDK.Registration;
using SDM.UI.Foundation.Localization;
using SDM.Variable.Abstractions;

namespace Plugin.Platform.Analytics;

/// <summary>
/// 数据分析宿主插件。
/// </summary>
[AutoRegister]
public class AnalyticsModule : IModule
{
    /// <summary>
    /// Resolves the localization and log services from the container, so both must already be
    /// registered by another module or the host.
    /// </summary>
    public void OnInitialized(IContainerProvider containerProvider)
    {
        // 加载 Analytics 前缀的本地化资源。
        containerProvider.Resolve<ILocalizationService>()
            .RegisterResourceProviders("Analytics", typeof(AnalyticsModule).Assembly);

        containerProvider.Resolve<ILogService>().Info("数据分析宿主插件初始化完成");
    }

    /// <summary>
    /// Each call adds its own singleton definition instance. Every task uses ViewId
    /// "Analytics.Host", so all tasks open the same host view and differ only by DefaultIntent,
    /// TextKey and Order.
    /// </summary>
    private static void AddWorkspaceTask(
        IServiceCollection services, string taskId, string workspaceId,
        string defaultIntent, string textKey, int order) =>
        services.AddSingleton(new WorkspaceTaskDefinition
        {
            TaskId = taskId,
            WorkspaceId = workspaceId,
            ViewId = "Analytics.Host",
            TextKey = textKey,
            Icon = "Data",
            Order = order,
            DefaultIntent = defaultIntent,
            ShowInWorkspaceTaskBar = true
        });

    public void RegisterTypes(IContainerRegistry containerRegistry)
    {
        // Registrations go into this local collection first and become visible to Prism only after
        // Populate copies them. The cast assumes the registry also implements IContainerExtension.
        var services = new ServiceCollection();

        // 跨插件构造注入规则：被注入组件必须先在当前 DI 解析链中注册
        // （Prism Populate 桥接后 services 内的 IDevicePartTree/IOeeService/
        // IProductionHistoryQueryService/IProductionRunProjectionSource 可解析）。
        // 宿主 VM 按需解析，构造注入的子 VM 共享同一单例。
        services.AddTransient<AnalyticsHostViewModel>();
        // Runs before Populate so the OEE service, view models, participant and task definitions
        // are part of what gets copied.
        ConfigureManual(services);

        ((IContainerExtension)containerRegistry).Populate(services);
        // Navigation is registered directly on the Prism registry rather than through the service
        // collection.
        ConfigurePrism(containerRegistry);
    }

    private void ConfigureManual(IServiceCollection services)
    {
        // Only ILogService is required, since GetRequiredService throws if it is absent. Every
        // other dependency comes from GetService and is null when not registered.
        services.AddSingleton<OeeService>(ctx =>
            new OeeService(
                ctx.GetRequiredService<ILogService>(),
                ctx.GetService<IPlantClock>(),
                ctx.GetService<IVariableService>(),
                ctx.GetService<IDevicePartTree>(),
                ctx.GetService<IStoragePathService>(),
                ctx.GetService<IJsonStore>(),
                ctx.GetService<IEventAggregator>()));

        services.AddSingletonAlias<IOeeService, OeeService>();

        // Both view model singletons request IOeeService, which the registration above exposes
        // over the same OeeService.
        services.AddSingleton(ctx =>
            new ProductionRecordViewModel(
                ctx.GetService<IDevicePartTree>(),
                ctx.GetService<IOeeService>(),
                ctx.GetRequiredService<ILogService>(),
                ctx.GetService<ILocalizationService>(),
                ctx.GetService<IEventAggregator>(),
                ctx.GetService<IProductionRunProjectionSource>(),
                ctx.GetService<IProductionHistoryQueryService>()));

        services.AddSingleton(ctx =>
            new OeeDashboardViewModel(
                ctx.GetService<IOeeService>(),
                ctx.GetService<ILocalizationService>(),
                ctx.GetService<IEventAggregator>()));

        // The constructor takes the concrete OeeService registered above plus an optional
        // IVariableEditor.
        services.AddSingleton<AnalyticsRuntimeParticipant>();
        services.AddSingletonAlias<ISdmRuntimeParticipant, AnalyticsRuntimeParticipant>();

        // The Records workspace gets two tasks with orders 10 and 20. Diagnose gets one task with
        // order 30.
        AddWorkspaceTask(services, "Diagnose.RealtimeAnalysis",
            "Workspace.Diagnose", "RealtimeAnalysis",
            "Analytics.TaskRealtimeAnalysis", 30);
        AddWorkspaceTask(services, "Records.ProductionRecords",
            "Workspace.Records", "ProductionRecords",
            "Analytics.TabProductionRecord", 10);
        AddWorkspaceTask(services, "Records.OeeRecords",
            "Workspace.Records", "OeeRecords",
            "Analytics.TaskEquipmentEfficiency", 20);
    }

    private void ConfigurePrism(IContainerRegistry containerRegistry)
    {
        containerRegistry.RegisterForNavigation<AnalyticsHostView, AnalyticsHostViewModel>("Analytics.Host");
    }
}

internal sealed class AnalyticsRuntimeParticipant : ISdmRuntimeParticipant
{
    private readonly OeeService _oee;
    private readonly ILogService _logger;
    private readonly IVariableEditor? _variableEditor;

    public AnalyticsRuntimeParticipant(OeeService oee, ILogService logger,
        IVariableEditor? variableEditor = null)
    {
        _oee = oee;
        _logger = logger;
        _variableEditor = variableEditor;
        Descriptor = new RuntimeParticipantDescriptor(
            "Plugin.Platform.Analytics",
            "数据分析宿主",
            RuntimeCriticality.Recoverable,
            null);
    }

    public RuntimeParticipantDescriptor Descriptor { get; }

    public Task InitializeAsync(CancellationToken cancellationToken)
    {
        // With no IVariableEditor injected, the prefix registration is skipped without error.
        _variableEditor?.RegisterPrefix("System/", Descriptor.Id);
        return Task.CompletedTask;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // OeeService starts only here, not when it is constructed, and StopAsync stops it again.
        _oee.Start();
        _logger.Info("数据分析 OEE 服务已启动");
        return Task.CompletedTask;
    }

    /// <summary>
    /// The participant does no work on application ready.
    /// </summary>
    public Task OnApplicationReadyAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    public Task StopAsync(CancellationToken cancellationToken)
    {
        _oee.Stop();
        _logger.Info("数据分析宿主已停止");
        return Task.CompletedTask;
    }
}
