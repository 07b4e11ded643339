/*
 * Holds a unit's video for binding: asset and picture strings, a duration, an MD5 hash kept as
 * bytes, a sync flag and the owning unit's id.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Milavo.Offline.Shared.Communication.DTO;

public partial class VideoDTO : DTOBase
{
    [ObservableProperty]
    private Guid uid;

    [ObservableProperty]
    private string asset;

    [ObservableProperty]
    private int duration;

    [ObservableProperty]
    private string picture;

    [ObservableProperty]
    private byte[] md5;

    [ObservableProperty]
    private bool sync;

    [ObservableProperty]
    private int unitId;
}
