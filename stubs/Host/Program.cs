// Stand-in for the desktop host program (not to be had here): loads the module into the Prism
// stand-in container with the host service stand-ins, runs the runtime participants and shows the
// view registered for the chosen workspace task. Usage: Host [taskId]
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using Plugin.Platform.Analytics;
using Prism.Events;
using Prism.Ioc;
using Prism.Navigation.Regions;
using SDM.Core.Abstractions;
using SDM.Equipment.Parts;
using SDM.Equipment.States;
using SDM.Plugin.SDK;
using SDM.Plugin.SDK.Exps;
using SDM.Plugin.SDK.Navigation;
using SDM.UI.Foundation.Localization;
using SDM.Variable.Abstractions;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        var taskId = args.FirstOrDefault() ?? "Records.ProductionRecords";
        var app = new Application();

        var bus = new EventAggregator();
        var variables = new InMemoryVariableService();
        var machine = new EquipmentStateMachine(bus);
        var history = new InMemoryProductionHistory();
        var finishedAt = DateTimeOffset.Now.AddHours(-2);
        history.Add(
            new ProductionRunHistorySummary("JOB-0001", "WO-0001", "LOT-0001", "Wafer-A", "Etch", 2,
                2, 2, 1, 1, finishedAt.AddMinutes(-30), finishedAt, "Completed"),
            new ProductionUnitHistoryDetail("lp1", 1, finishedAt.AddMinutes(-30), finishedAt.AddMinutes(-15), "OK"),
            new ProductionUnitHistoryDetail("lp1", 2, finishedAt.AddMinutes(-15), finishedAt, "NG"));
        var localization = new LocalizationService();
        Loc.Service = localization;

        var services = new ServiceCollection()
            .AddSingleton<ILogService>(new ConsoleLogService())
            .AddSingleton<IPlantClock>(new SystemPlantClock())
            .AddSingleton<IVariableService>(variables)
            .AddSingleton<IVariableEditor>(variables)
            .AddSingleton<IStoragePathService>(new StoragePathService())
            .AddSingleton<IJsonStore>(new JsonFileStore())
            .AddSingleton<IEventAggregator>(bus)
            .AddSingleton<IDevicePartTree>(new DevicePartTree { Current = new DevicePart("EQP-01", machine) })
            .AddSingleton<ILocalizationService>(localization)
            .AddSingleton<IProductionRunProjectionSource>(new ProductionRunProjectionSource
            {
                Current = new ProductionRunProjection("JOB-0002", "CORR-0002", "Running")
            })
            .AddSingleton<IProductionHistoryQueryService>(history);
        var container = new ServiceProviderContainer();
        container.Populate(services);

        var module = new AnalyticsModule();
        module.RegisterTypes(container);
        module.OnInitialized(container);

        var participants = container.Resolve<IEnumerable<ISdmRuntimeParticipant>>().ToArray();
        foreach (var participant in participants) participant.InitializeAsync(CancellationToken.None).GetAwaiter().GetResult();
        foreach (var participant in participants) participant.StartAsync(CancellationToken.None).GetAwaiter().GetResult();
        foreach (var participant in participants) participant.OnApplicationReadyAsync(CancellationToken.None).GetAwaiter().GetResult();
        machine.CurrentState = EquipmentState.Running;

        var task = container.Resolve<IEnumerable<WorkspaceTaskDefinition>>().First(t => t.TaskId == taskId);
        var (viewType, viewModelType) = container.Navigation[task.ViewId];
        var viewModel = container.Resolve(viewModelType);
        var view = (FrameworkElement)Activator.CreateInstance(viewType)!;
        view.DataContext = viewModel;
        ((INavigationAware)viewModel).OnNavigatedTo(new NavigationContext(new NavigationParameters
        {
            ["taskId"] = task.TaskId,
            ["intent"] = task.DefaultIntent,
            ["equipmentContext"] = new EqpObjectCtx("EQP-01")
        }));

        var window = new Window { Title = Loc.T(task.TextKey, task.TaskId), Content = view, Width = 1280, Height = 800 };
        window.Closed += (_, _) =>
        {
            foreach (var participant in participants) participant.StopAsync(CancellationToken.None).GetAwaiter().GetResult();
        };
        app.Run(window);
    }
}
