// Stand-in for the host SDK's SDM.Plugin.SDK contracts (the host SDK is not to be had here): the
// runtime participant, production run and history contracts, workspace tasks and registration
// helpers, with in-memory production sources the host would hand in.
using Microsoft.Extensions.DependencyInjection;

namespace SDM.Plugin.SDK
{
    public enum RuntimeCriticality
    {
        Recoverable
    }

    public sealed record RuntimeParticipantDescriptor(
        string Id, string Name, RuntimeCriticality Criticality, string? Description);

    public interface ISdmRuntimeParticipant
    {
        RuntimeParticipantDescriptor Descriptor { get; }
        Task InitializeAsync(CancellationToken cancellationToken);
        Task StartAsync(CancellationToken cancellationToken);
        Task OnApplicationReadyAsync(CancellationToken cancellationToken);
        Task StopAsync(CancellationToken cancellationToken);
    }

    public sealed record ProductionRunProjection(string JobId, string CorrelationId, string JobStatus);

    public interface IProductionRunProjectionSource
    {
        ProductionRunProjection? Current { get; }
        event EventHandler<ProductionRunProjection>? Changed;
    }

    /// <summary>Runs started in [From, To), matching the lot and the job when given.</summary>
    public sealed record ProductionHistoryQuery(
        DateTimeOffset From, DateTimeOffset To, string? LotId, string? JobId, string? Status, int Limit);

    public sealed record ProductionRunHistorySummary(
        string JobId, string WorkOrderId, string LotId, string ProductName,
        string RecipeName, int RecipeVersionNo,
        int? PlannedQuantity, int? CompletedQuantity, int? GoodQuantity, int? DefectQuantity,
        DateTimeOffset StartedAt, DateTimeOffset? EndedAt, string Status);

    public sealed record ProductionUnitHistoryDetail(
        string LoadPortKey, int SlotNo, DateTimeOffset StartedAt, DateTimeOffset? EndedAt, string Result);

    public interface IProductionHistoryQueryService
    {
        Task<IReadOnlyList<ProductionRunHistorySummary>> QueryRunsAsync(ProductionHistoryQuery query);
        Task<IReadOnlyList<ProductionUnitHistoryDetail>> GetUnitsAsync(string jobId);
    }

    /// <summary>Holds the current run; setting it raises Changed.</summary>
    public sealed class ProductionRunProjectionSource : IProductionRunProjectionSource
    {
        private ProductionRunProjection? _current;

        public event EventHandler<ProductionRunProjection>? Changed;

        public ProductionRunProjection? Current
        {
            get => _current;
            set
            {
                _current = value;
                Changed?.Invoke(this, value!);
            }
        }
    }

    /// <summary>Runs and their units held in memory.</summary>
    public sealed class InMemoryProductionHistory : IProductionHistoryQueryService
    {
        private readonly List<ProductionRunHistorySummary> _runs = new();
        private readonly Dictionary<string, ProductionUnitHistoryDetail[]> _units = new();

        public void Add(ProductionRunHistorySummary run, params ProductionUnitHistoryDetail[] units)
        {
            _runs.Add(run);
            _units[run.JobId] = units;
        }

        public Task<IReadOnlyList<ProductionRunHistorySummary>> QueryRunsAsync(ProductionHistoryQuery query) =>
            Task.FromResult<IReadOnlyList<ProductionRunHistorySummary>>(_runs
                .Where(run => run.StartedAt >= query.From && run.StartedAt < query.To
                    && (query.LotId == null || run.LotId == query.LotId)
                    && (query.JobId == null || run.JobId == query.JobId))
                .Take(query.Limit)
                .ToArray());

        public Task<IReadOnlyList<ProductionUnitHistoryDetail>> GetUnitsAsync(string jobId) =>
            Task.FromResult<IReadOnlyList<ProductionUnitHistoryDetail>>(_units.GetValueOrDefault(jobId) ?? []);
    }
}

namespace SDM.Plugin.SDK.Navigation
{
    public sealed class WorkspaceTaskDefinition
    {
        public string TaskId { get; init; } = string.Empty;
        public string WorkspaceId { get; init; } = string.Empty;
        public string ViewId { get; init; } = string.Empty;
        public string TextKey { get; init; } = string.Empty;
        public string Icon { get; init; } = string.Empty;
        public int Order { get; init; }
        public string DefaultIntent { get; init; } = string.Empty;
        public bool ShowInWorkspaceTaskBar { get; init; }
    }
}

namespace SDM.Plugin.SDK.Registration
{
    /// <summary>Marks a module the host registers by itself.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class AutoRegisterAttribute : Attribute
    {
    }

    /// <summary>Marks a type resolved anew each time.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class TransientAttribute : Attribute
    {
    }

    public static class ServiceCollectionAliasExtensions
    {
        /// <summary>TAlias resolves to the very same TImplementation singleton.</summary>
        public static IServiceCollection AddSingletonAlias<TAlias, TImplementation>(this IServiceCollection services)
            where TAlias : class
            where TImplementation : class, TAlias =>
            services.AddSingleton<TAlias>(provider => provider.GetRequiredService<TImplementation>());
    }
}

namespace SDM.Plugin.SDK.Exps
{
    /// <summary>The equipment object in scope; a blank MostSpecificId means the whole machine.</summary>
    public sealed record EqpObjectCtx(string? MostSpecificId)
    {
        public static EqpObjectCtx Empty { get; } = new(string.Empty);
    }
}
