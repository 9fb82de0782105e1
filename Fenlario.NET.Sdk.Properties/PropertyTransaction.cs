/*
 * Collects property assignments and command executions for one device, then applies them in
 * Commit. Commands not flagged as possibly resetting the device are sent first. Flagged commands
 * are sent only after the device grants config mode, and config mode is ended afterward even if
 * sending them fails. Validation failures are gathered and reported together once every command
 * has been tried, while a NackException or FenlarioException stops the run at once. After Commit
 * begins, Set, Execute and Commit all throw.
 */
using Fenlario.NET.Sdk.Core;
using Fenlario.NET.Sdk.Core.Types;
using Fenlario.NET.Sdk.GNP;
using Fenlario.NET.Sdk.GnProtocol;
using Fenlario.NET.Sdk.Properties.Validation;
using Fenlario.NET.Sdk.ToolsAndHelpers;

namespace Fenlario.NET.Sdk.Properties;

/// <summary>
/// Provides a mechanism to commit a set of changes of properties to a Fenlario device.
/// </summary>
internal class PropertyTransaction : IPropertyTransaction
{
    private readonly IPropertyMap properties;

    /// <summary>
    /// Commands in the order they were added; the same property may appear more than once.
    /// </summary>
    private readonly List<PropertyApplication> commandList = new();
    private readonly List<PropertyApplication> completed   = new();
    /// <summary>
    /// Set at the start of Commit, before anything is sent, so a failed commit cannot be retried on
    /// this instance.
    /// </summary>
    private bool                               isCommitted;

    /// <summary>
    /// A lazy set difference, computed again on each read, so it reflects completed at that moment;
    /// Except also drops repeated entries.
    /// </summary>
    private IEnumerable<PropertyApplication> Uncommitted => commandList.Except(completed);

    /// <summary>
    /// Initializes a new instance of Fenlario.NET.Sdk.Properties.PropertyTransaction for the given properties of a Fenlario.NET.Sdk.Core.Types.iDevice.
    /// </summary>
    /// <param name="properties">Holds properties of a Fenlario.NET.Sdk.Core.Types.iDevice</param>
    public PropertyTransaction(IPropertyMap properties) => this.properties = properties;

    /// <inheritdoc />
    public bool MayResetDevice() => commandList.Any(p => p.MayResetDevice);

    /// <inheritdoc />
    public IPropertyTransaction Set(string propertyName, PropertyValue value)
        => AddCommand(propertyName, property => new PropertyAssignment(property, value));

    /// <inheritdoc />
    public IPropertyTransaction Execute(string propertyName)
        => AddCommand(propertyName, property => new CommandExecution(property));

    /// <inheritdoc />
    public async Task Commit()
    {
        AssertNotCommitted();

        isCommitted = true;

        // Splitting keeps the added order within each group: for A (resetting), B, C (resetting),
        // B is sent first, then A and C inside config mode.
        var nonResettingCmd = commandList.Where(p => !p.MayResetDevice).ToArray();
        var resettingCmd    = commandList.Where(p => p.MayResetDevice).ToArray();

        var validationErrors = new List<PropertyValidationError>();

        // A validation failure does not stop the loop, and errors from both groups go into one
        // list.
        await SendCommands(nonResettingCmd, validationErrors);

        if (resettingCmd.Length != 0)
        {
            // Throws if permission is refused or the read is nacked; then no resetting command is
            // sent and config mode is not ended.
            await EnterConfigMode();

            try
            {
                await SendCommands(resettingCmd, validationErrors);
            }
            finally
            {
                // Placed in finally so the device leaves config mode even when SendCommands
                // throws; an exception from this call replaces the one in flight.
                await EndConfigMode();
            }
        }

        // Reached only when no command aborted the run; Uncommitted here includes the commands
        // that failed validation.
        if (validationErrors.Count != 0)
            throw new PropertyTransactionException(
                "One or more properties could not be applied as the provided value was invalid.",
                Uncommitted,
                validationErrors);
    }

    private async Task SendCommands(IEnumerable<PropertyApplication> propertyApplications, List<PropertyValidationError> validationErrors)
    {
        foreach (var propertyApplication in propertyApplications)
        {
            try
            {
                await propertyApplication.Apply();
                // Recorded only after Apply completes, so a command that throws stays in
                // Uncommitted.
                completed.Add(propertyApplication);
            }
            catch (PropertyValueValidationException exception)
            {
                // Handles validation errors
                validationErrors.Add(new PropertyValidationError(propertyApplication.Property, exception.Error));
            }
            catch (NackException e)
            {
                // The remaining commands are not attempted; the validation errors gathered so far
                // travel with the exception.
                throw new PropertyTransactionException($"Transaction failed while attempting to apply {propertyApplication.Name}. See InnerException for details.", e, Uncommitted, validationErrors);
            }
            catch (FenlarioException e)
            {
                throw new PropertyTransactionException($"Transaction failed while attempting to apply {propertyApplication.Name}. See InnerException for details.", e, Uncommitted, validationErrors);
            }
        }
    }

    private PropertyTransaction AddCommand(string propertyName, Func<IPropertyInternal, PropertyApplication> createPropertyApplication)
    {
        AssertNotCommitted("You must start a new transaction");

        // An unknown name throws SdkUsageException and adds nothing.
        if (!properties.TryGetValue(propertyName, out var property))
            throw new SdkUsageException($"Property not found: {propertyName}");

        // The as cast hands null to the factory when the property is not an IPropertyInternal.
        var command = createPropertyApplication(property as IPropertyInternal);
        commandList.Add(command);

        return this;
    }

    private void AssertNotCommitted(string? messageDetail = null)
    {
        if (isCommitted) throw new PropertyTransactionException("Transaction already committed. " + messageDetail, Uncommitted);
    }

    private async Task EnterConfigMode()
    {
        bool enterConfigModeAllowed;

        try
        {
            // Permission counts as granted only when the reply's first byte is 1; any other value
            // means refused.
            enterConfigModeAllowed = await properties.Device.GetDefaultGnpChannel()
                                                     .Read(DeviceSubcommand.GetConfigModePermission)
                                                     .Deserialize(r => r[0] == 1);
        }
        catch (NackException e)
        {
            throw new PropertyTransactionException("Failed to enter config mode.", e, Uncommitted);
        }

        if (!enterConfigModeAllowed) throw new PropertyTransactionException("Failed to enter config mode. Permission was not granted by the device.", Uncommitted);
    }

    private Task EndConfigMode()
    {
        var gnpChannel = properties.Device.GetDefaultGnpChannel();

        // Sends the end subcommand with an empty payload, bounded by the channel's default
        // timeout.
        return gnpChannel.Write(
            DeviceSubcommand.EndConfigMode,
            PacketData.Empty,
            gnpChannel.DefaultTimeout
        );
    }
}
