/*
 * Builds a dependency-injection container holding the services MeasurementManager needs, all as
 * singletons, plus factories for the node properties the graph tests add. Callers own the returned
 * provider and dispose it, which also disposes the disposable singletons it created.
 */
using CanKingService.Services;
using Kvaser.CanKing.Protos.Measurement;
using Microsoft.Extensions.DependencyInjection;

namespace CanKingService.Tests.Service;

/// <summary>
/// The service's managers joined the way the program registers them, on the stand-in device.
/// </summary>
internal static class ServiceHost
{
    public static ServiceProvider Create()
    {
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddLocalization();
        services.AddOptions<CanKingServiceOptions>();
        services.AddSingleton<StringsService>();
        services.AddSingleton<CommandExceptionsService>();
        services.AddSingleton<KvaserSdkDllLoadExceptionService>();
        services.AddSingleton<ITimestampService, CanlibTimestampService>();
        services.AddSingleton<DeviceManager>();
        services.AddSingleton<ExtensionService>();
        services.AddSingleton<MeasurementManager>();
        return services.BuildServiceProvider();
    }

    /// <summary>
    /// A CAN channel source on the given channel number at 500000 bit/s with sample point 80,
    /// opened in Init access mode.
    /// </summary>
    public static SourceNodeProperties CanChannel(string id, int channelNumber) => new()
    {
        BaseNode = new BaseNodeProperties { Identifier = id, Name = id },
        ChannelSettings = new ChannelSettings
        {
            ChannelNumber = channelNumber,
            CanConfiguration = new CanChannelConfiguration
            {
                CanMode = CanMode.Can,
                AccessMode = AccessMode.Init,
                BusParamsBitRate = 500000,
                BusParamsSamplePoint = 80,
            },
        },
    };

    /// <summary>
    /// A filter of type NotMatch over the given standard-id string, passed in as given.
    /// </summary>
    public static DataProcessorNodeProperties Filter(string id, string stdIds) => new()
    {
        BaseNode = new BaseNodeProperties { Identifier = id, Name = id },
        CanMessageFilterSettings = new CanMessageFilterSettings { FilterType = CanMessageFilterType.NotMatch, StdCanIds = stdIds },
    };
}
