/*
 * Checks how reporter calls made through a WebApiReportersFactory land in an ErrorsList, and how
 * BuildResult turns that list into an action result. One failure gives its status code and a
 * one-message list. Several failures keep every message but take the status of the last. No
 * failure gives 204 No Content, and a cancellation gives an empty result.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging.Abstractions;
using TelreRex.Enterprise.Api.Infrastructure;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Localization;
using Xunit;

namespace Backend.Tests.Localization;

public class ReportersTests
{
    private static readonly WebApiReportersFactory<ReportersTests> Factory =
        new(NullLoggerFactory.Instance, new HttpContextAccessor { HttpContext = new DefaultHttpContext() });

    /// <summary>
    /// Unwraps BuildResult for the failure cases: it must be an ObjectResult whose value is the
    /// list of messages, and its status code is returned alongside that list.
    /// </summary>
    private static (int? Status, IReadOnlyList<string> Messages) Result(ErrorsList errors)
    {
        var result = Assert.IsType<ObjectResult>(errors.BuildResult());
        return (result.StatusCode, Assert.IsAssignableFrom<IReadOnlyList<string>>(result.Value));
    }

    [Fact]
    public void ReportedFailure_BecomesStatusAndMessage()
    {
        var notFound = new ErrorsList();
        // The reporter is disposed before the list is read, and the failure it reported is still
        // there afterwards.
        using (var reporter = Factory.CreateServerConfigurationReporter(VideoServerId.Parse("01801019009B54D84DFC46"), notFound))
            reporter.ServerNotFound();
        var (status, messages) = Result(notFound);
        Assert.Equal(404, status);
        Assert.False(string.IsNullOrWhiteSpace(Assert.Single(messages)));

        var conflict = new ErrorsList();
        Factory.CreateCreateOrUpdateRoleReporter(null, conflict).RoleWithTheSameNameAlreadyExist("Operators");
        (status, messages) = Result(conflict);
        Assert.Equal(409, status);
        Assert.Contains("Operators", Assert.Single(messages));

        var badRequest = new ErrorsList();
        Factory.CreateAddConfigGroupOperationReporter(badRequest).InvalidName("");
        Assert.Equal(400, Result(badRequest).Status);
    }

    [Fact]
    public void TwoErrors_AreBothListed_AndTheLastStatusWins()
    {
        var errors = new ErrorsList();
        Factory.CreateServerConfigurationReporter(VideoServerId.Parse("01801019009B54D84DFC46"), errors).ServerNotFound();
        Factory.CreateCreateOrUpdateRoleReporter(null, errors).RoleWithTheSameNameAlreadyExist("Operators");

        var (status, messages) = Result(errors);
        // 404 comes from the first report and 409 from the second: the later status replaces the
        // earlier one, while both messages stay in the list.
        Assert.Equal(409, status);
        Assert.Equal(2, messages.Count);
    }

    [Fact]
    public void NoError_IsNoContent_AndCancellation_IsEmpty()
    {
        Assert.IsType<NoContentResult>(new ErrorsList().BuildResult());

        var canceled = new ErrorsList();
        Factory.CreateRepositoryReporter(canceled).OperationCanceled();
        Assert.IsType<EmptyResult>(canceled.BuildResult());
    }
}
