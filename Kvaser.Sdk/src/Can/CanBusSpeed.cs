namespace Kvaser.Sdk.Can;

/// <summary>
/// Represents a set of CAN bus speed parameters.
/// </summary>
/// <param name="BitRate">Bitrate in bits per second.</param>
/// <param name="TimeSegment1">Length of time segment 1, expressed in time quanta.</param>
/// <param name="TimeSegment2">Length of time segment 2, expressed in time quanta.</param>
/// <param name="SyncJumpWidth">Maximum number of time quanta the CAN controller is allowed to resynchronize by.</param>
/// <param name="NumberOfSamplePoints">The number of samples (1 or 3) taken per bit.</param>
/// <param name="Prescaler">Parameter that the bit rate is based on.</param>
public sealed record CanBusSpeed(
    int BitRate,
    int TimeSegment1 = 0,
    int TimeSegment2 = 0,
    int SyncJumpWidth = 0,
    int NumberOfSamplePoints = 0,
    int Prescaler = 0);
