/*
 * Extends the general reporters factory with creators for query building, event handling, roles,
 * config groups, triggers and to-do lists. Each of them takes only an optional errors collector
 * and a method name.
 */
using System.Runtime.CompilerServices;
using TelreRex.Enterprise.Domain.EventsHandling;
using TelreRex.Enterprise.Domain.UsersConfig;

namespace TelreRex.Enterprise.Domain.Reporters;

public interface ITestsReportersFactory : IReportersFactory
{
    /// <summary>
    /// Only this creator marks method with CallerMemberName; in the rest of this interface, method
    /// stays empty unless the caller passes it.
    /// </summary>
    IQueryBuilderReporter CreateQueryBuilderReporter(IErrorsCollector? errors = null, [CallerMemberName] string method = "");

    IEventsHandlingHistoryReporter CreateEventsHandlingHistoryReporter(IErrorsCollector? errors = null, string method = "");

    IToDoListWriteOperationReporter CreateToDoListWriteOperationReporter(IErrorsCollector? errors = null, string method = "");

    IAddTriggerReporter CreateAddTriggerReporter(IErrorsCollector? errors = null, string method = "");

    IAddRoleEntryReporter CreateAddRoleEntryReporter(IErrorsCollector? errors = null, string method = "");

    /// <summary>
    /// The method name contains Operation, but it returns IAddConfigGroupReporter, and the web API
    /// factory uses the same naming.
    /// </summary>
    IAddConfigGroupReporter CreateAddConfigGroupOperationReporter(IErrorsCollector? errors = null, string method = "");

    IConfigGroupOperationReporter CreateConfigGroupOperationReporter(IErrorsCollector? errors = null, string method = "");

    ICreateOrUpdateRoleReporter CreateCreateOrUpdateRoleReporter(IErrorsCollector? errors = null, string method = "");

    IRoleEntryOperationReporter CreateRoleEntryOperationReporter(IErrorsCollector? errors = null, string method = "");

    ITriggerOperationReporter CreateTriggerOperationReporter(IErrorsCollector? errors = null, string method = "");

    IRemoveToDoListReporter CreateRemoveToDoListReporter(IErrorsCollector? errors = null, string method = "");
}
