using CanKingService.Data;
using CanKingService.DataFlows.Sources;
using CanKingService.DataFlows.Targets;
using CanKingService.Services;
using Kvaser.CanKing.Protos.Measurement;
using Microsoft.Extensions.Logging;


namespace CanKingService.DataFlows.DataProcessors;


/// <summary>
/// Processor node that implements one of the <see cref="IProtocolInterpreter"/> implementations.
/// </summary>
public class InterpreterNode : DataProcessorNode
{
    private readonly ILogger<InterpreterNode> _logger;
    private IProtocolInterpreter _interpreter;


    /// <param name="nodeProperties">
    /// <see cref="DataProcessorNodeProperties"/> can be changed after construction.
    /// </param>
    public InterpreterNode(ILoggerFactory loggerFactory, MeasurementManager measurementManager,
                           DataProcessorNodeProperties nodeProperties) : base(loggerFactory, measurementManager, nodeProperties)
    {
        // The base constructor has already subscribed to events, so a failure must be undone
        // through Dispose.
        try
        {
            InterpreterSettings.SettingsOneofCase protocolCase = nodeProperties.InterpreterSettings.SettingsCase;


            // J1939 is the only interpreter handled. Any other protocol case is rejected as
            // invalid settings.
            if (protocolCase == InterpreterSettings.SettingsOneofCase.J1939Settings)
            {
                _interpreter = new J1939Interpreter(measurementManager, nodeProperties.InterpreterSettings.J1939Settings);
            }
            else
            {
                throw measurementManager.CommandExceptionsService.InvalidSettings();
            }


            _logger = loggerFactory.CreateLogger<InterpreterNode>();


            // Set initial description.
            UpdateDescription();
        }
        catch
        {
            Dispose();
            throw;
        }
    }


    /// <summary>
    /// Sets <see cref="DataProcessorNodeProperties"/>. Throws <see cref="InvalidOperationException"/>
    /// if <paramref name="value"/> has changes that cannot be accepted.
    /// </summary>
    public override DataProcessorNodeProperties DataProcessorNodeProperties
    {
        get => base.DataProcessorNodeProperties;
        set
        {
            if (value.SettingsCase is DataProcessorNodeProperties.SettingsOneofCase.InterpreterSettings &&
                value.BaseNode.Identifier == Identifier)
            {
                InterpreterSettings.SettingsOneofCase protocolCase = value.InterpreterSettings.SettingsCase;


                // A non-J1939 protocol here is ignored silently, unlike in the constructor. Note
                // that _interpreter is rebuilt with the new settings.
                if (protocolCase == InterpreterSettings.SettingsOneofCase.J1939Settings &&
                    !Equals(DataProcessorNodeProperties, value))
                {
                    _interpreter = new J1939Interpreter(MeasurementManager, value.InterpreterSettings.J1939Settings);
                    base.DataProcessorNodeProperties = value;


                    // Set initial description.
                    UpdateDescription();
                }
            }
            else
            {
                throw MeasurementManager.CommandExceptionsService.InvalidSettings();
            }
        }
    }


    /// <summary>
    /// Gets the defined run-time property names.
    /// </summary>
    public override IDictionary<string, string[]> FramePropertyNames => _interpreter.FramePropertyNames;


    /// <summary>
    /// Received and transmitted frames are interpreted the same way.
    /// </summary>
    public override Frame? OnRxFrame(Frame frame)
    {
        return _interpreter.ParseFrame(frame);
    }


    public override Frame? OnTxFrame(Frame frame)
    {
        return _interpreter.ParseFrame(frame);
    }


    public override void UpdateDescription()
    {
        Description = _interpreter.UpdateDescription();
    }


    public override bool ValidateConfiguration(IReadOnlyList<ISourceNode> sources, IReadOnlyList<IDataProcessorNode> dataProcessors, IReadOnlyList<ITargetNode> targets)
    {
        // Base does not have validation logic currently so no need to call base.ValidateConfiguration
        Errors = string.Empty;


        return true;
    }
}
