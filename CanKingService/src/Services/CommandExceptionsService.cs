/*
 * Creates the service's typed command exceptions, each with a message looked up in StringsService
 * by key, so callers write throw followed by one of these methods. Missing or invalid input
 * becomes InvalidArgumentException, a duplicated identifier becomes AlreadyExistsException, and
 * measurement-state conflicts become FailedPreconditionException. Methods that take a name pass it
 * as a second indexer argument so it can be placed in the message. Nothing is thrown here; each
 * method only constructs.
 */
using CanKingService.Exceptions;

namespace CanKingService.Services;

public sealed class CommandExceptionsService(StringsService stringsService)
{
    private readonly StringsService _stringsService = stringsService;

    public InvalidArgumentException ChannelNotFound()
    {
        return new InvalidArgumentException(_stringsService["ChannelNotFound"]);
    }

    public InvalidArgumentException IdentifierNotFound()
    {
        return new InvalidArgumentException(_stringsService["IdentifierNotFound"]);
    }

    public InvalidArgumentException PeriodicTransmissionIdentifierNotFound()
    {
        return new InvalidArgumentException(_stringsService["PeriodicTransmissionIdentifierNotFound"]);
    }

    public InvalidArgumentException FileNotFound()
    {
        return new InvalidArgumentException(_stringsService["FileNotFound"]);
    }

    public AlreadyExistsException DuplicatedIdentifier()
    {
        return new AlreadyExistsException(_stringsService["DuplicatedIdentifier"]);
    }

    public InvalidArgumentException InvalidSettings()
    {
        // The lookup key is InvalidNodeSettings, not the method name. DataAnalysisManager raises
        // this for an unmatched log file extension and for a processing step with an unknown
        // settings case.
        return new InvalidArgumentException(_stringsService["InvalidNodeSettings"]);
    }

    public InvalidArgumentException ReadOnlyProperties(string name)
    {
        return new InvalidArgumentException(_stringsService["ReadOnlyProperties", name]);
    }

    public InvalidArgumentException ReadOnlyConnections(string name)
    {
        return new InvalidArgumentException(_stringsService["ReadOnlyConnections", name]);
    }

    public InvalidArgumentException NotDeletable(string name)
    {
        // Uses the RemoveNodeNotAllowed key with the given name.
        return new InvalidArgumentException(_stringsService["RemoveNodeNotAllowed", name]);
    }

    public FailedPreconditionException MeasurementMustBeStoppedWhenEditingSetup()
    {
        return new FailedPreconditionException(_stringsService["StopMeasurementBeforeEditingSetup"]);
    }

    public FailedPreconditionException MeasurementAlreadyStarted()
    {
        return new FailedPreconditionException(_stringsService["MeasurementAlreadyStarted"]);
    }

    public FailedPreconditionException NoMeasurementIsStarted()
    {
        return new FailedPreconditionException(_stringsService["NoMeasurementStarted"]);
    }
}
