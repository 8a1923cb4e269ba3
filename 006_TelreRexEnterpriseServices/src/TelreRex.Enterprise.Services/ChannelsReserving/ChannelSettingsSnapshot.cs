using TelreRex.Settings;
using TelreRex.Settings.Onvif;

namespace TelreRex.Enterprise.Services.ChannelsReserving;

/// <summary>
/// Настройки канала видеосервера, которые копируются на резервный канал
/// </summary>
public sealed record ChannelSettingsSnapshot(
    ChannelCommonSettings.DTO Common,
    IpCameraPrimarySettingsOnServer.DTO Primary,
    OnvifConnectionSettings.DTO Onvif,
    IReadOnlyList<IpCameraPinSettings.DTO> InPins,
    IReadOnlyList<IpCameraPinSettings.DTO> OutPins,
    OnvifGpioSettingsOnServer.DTO Gpio,
    OnvifPtzSettingsOnServer.DTO Ptz,
    PresetToursTokensOnServer.DTO ToursTokens,
    ChannelWorkingModeSettings.DTO WorkingMode,
    bool IsAudioEnabled,
    bool IsEnabled);
