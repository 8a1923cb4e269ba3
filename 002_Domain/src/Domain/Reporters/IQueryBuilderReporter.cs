/*
 * Repository reporter with one extra callback for query-building failures.
 */
namespace TelreRex.Enterprise.Domain.Reporters;

public interface IQueryBuilderReporter : IRepositoryReporter
{
    void BuildQueryError(string msg);
}
