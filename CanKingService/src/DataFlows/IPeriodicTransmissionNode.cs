using CanKingService.Data;
using Kvaser.CanKing.Protos.Measurement;

namespace CanKingService.DataFlows;



/// <summary>
/// Interface for nodes that supports PeriodicTransmissions.
/// </summary>
public interface IPeriodicTransmissionNode
{
    /// <summary>
    /// Starts a periodic transmission.
    /// </summary>
    /// <param name="periodicTransmissionData">The periodic transmission data.</param>
    /// <returns>The periodic transmission settings id. Empty string if schedule has errors.</returns>
    string StartPeriodicTransmission(PeriodicTransmissionData periodicTransmissionData);

    /// <summary>
    /// Update a specific periodic transmission.
    /// </summary>
    /// <param name="newSettings">PeriodicTransmissionSettings with a new settings.</param>
    /// <param name="periodicTransmissionId">The periodic transmission settings id.</param>
    /// <returns>True on successful update.</returns>
    bool UpdatePeriodicTransmission(PeriodicTransmissionSettings newSettings, string periodicTransmissionId);

    /// <summary>
    /// Stops a specific periodic transmission.
    /// </summary>
    /// <param name="periodicTransmissionId">The periodic transmission settings id.</param>
    /// <returns>True on successful stop.</returns>
    bool StopPeriodicTransmission(string periodicTransmissionId);

    /// <summary>
    /// Stops all periodic transmissions.
    /// </summary>
    void StopAllPeriodicTransmissions();
}
