/*
 * Wraps one camera descriptor for binding and adds mutable stream state, layout membership and
 * device health. From these it derives status brushes and an effective online flag.
 * UpdateDescriptor swaps in the new descriptor and raises notifications only for fields whose
 * values differ. The state setters re-raise the computed properties that depend on them, because
 * those properties are recalculated on every read.
 */
using SelraRo.Contracts;
using System.Windows.Media;

namespace SelraRo.Client.Models;

public sealed class CameraItemViewModel : ObservableObject
{
    private bool _isInCurrentLayout;
    private bool _deviceOnline;
    private bool _deviceHealthKnown;
    private string _state = "ready";

    public CameraItemViewModel(CameraDescriptor descriptor)
    {
        Descriptor = descriptor;
    }

    public CameraDescriptor Descriptor { get; private set; }

    /// <summary>
    /// Compares each field with the previous descriptor before raising. Doors is compared element
    /// by element with null treated as empty, so a null array and an empty one count as equal.
    /// Descriptor itself is always raised.
    /// </summary>
    public void UpdateDescriptor(CameraDescriptor descriptor)
    {
        CameraDescriptor oldDescriptor = Descriptor;
        Descriptor = descriptor;
        if (oldDescriptor.Name != descriptor.Name)
        {
            Raise(nameof(Name));
        }
        if (oldDescriptor.Group != descriptor.Group)
        {
            Raise(nameof(Group));
        }
        if (oldDescriptor.HasPtz != descriptor.HasPtz)
        {
            Raise(nameof(HasPtz));
        }
        if (!(oldDescriptor.Doors ?? Array.Empty<DoorDescriptor>()).SequenceEqual(descriptor.Doors ?? Array.Empty<DoorDescriptor>()))
        {
            Raise(nameof(Doors));
            Raise(nameof(HasDoors));
        }
        Raise(nameof(Descriptor));
    }

    public int Id => Descriptor.Id;

    public string Name => Descriptor.Name;

    public string Group => Descriptor.Group;

    public bool HasPtz => Descriptor.HasPtz;

    public IReadOnlyList<DoorDescriptor> Doors => Descriptor.Doors ?? Array.Empty<DoorDescriptor>();

    public bool HasDoors => Doors.Count > 0;

    public string State
    {
        get => _state;
        set
        {
            if (Set(ref _state, value))
            {
                Raise(nameof(StateBrush));
                Raise(nameof(DeviceStateBrush));
                Raise(nameof(EffectiveOnline));
            }
        }
    }

    public bool IsInCurrentLayout
    {
        get => _isInCurrentLayout;
        set
        {
            if (Set(ref _isInCurrentLayout, value))
            {
                Raise(nameof(DeviceStateBrush));
                Raise(nameof(EffectiveOnline));
            }
        }
    }

    public bool DeviceOnline
    {
        get => _deviceOnline;
        set
        {
            if (Set(ref _deviceOnline, value))
            {
                Raise(nameof(DeviceStateBrush));
                Raise(nameof(EffectiveOnline));
            }
        }
    }

    public bool DeviceHealthKnown
    {
        get => _deviceHealthKnown;
        set
        {
            if (Set(ref _deviceHealthKnown, value))
            {
                Raise(nameof(DeviceStateBrush));
                Raise(nameof(EffectiveOnline));
            }
        }
    }

    /// <summary>
    /// A camera without a positive DeviceId gets its negated Id, so it counts as its own device.
    /// For example, camera 7 with DeviceId 0 gives key -7, which cannot match a positive device id.
    /// </summary>
    public long DeviceKey => Descriptor.DeviceId > 0 ? Descriptor.DeviceId : -Id;

    /// <summary>
    /// Any other state, including the initial "ready", falls back to a fixed RGB brush that is
    /// created anew on each read.
    /// </summary>
    public Brush StateBrush => State switch
    {
        "live" => Brushes.LimeGreen,
        "reconnecting" => Brushes.Orange,
        "error" => Brushes.IndianRed,
        _ => new SolidColorBrush(Color.FromRgb(0x5d, 0x69, 0x70))
    };

    /// <summary>
    /// A camera counts as online if its device reports online, or if it plays live in the current
    /// layout whatever the device health says.
    /// </summary>
    public bool EffectiveOnline => DeviceOnline || (IsInCurrentLayout && State == "live");

    /// <summary>
    /// Live playback in the current layout wins. Otherwise known health gives green or red, and
    /// unknown health gives the fixed RGB brush whatever DeviceOnline holds.
    /// </summary>
    public Brush DeviceStateBrush => IsInCurrentLayout && State == "live"
        ? Brushes.LimeGreen
        : DeviceHealthKnown ? (DeviceOnline ? Brushes.LimeGreen : Brushes.IndianRed) : new SolidColorBrush(Color.FromRgb(0x5d, 0x69, 0x70));
}
