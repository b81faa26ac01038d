/*
 * Wraps a MyGroup with a Selected flag that raises change notification through Set.
 */
using RealtorAuto.Core;

namespace RealtorAuto.Desktop;

public sealed class GroupSelection : Notify
{
    private bool selected;
    public GroupSelection(MyGroup group) { Group = group; }
    public MyGroup Group { get; }
    public bool Selected { get => selected; set => Set(ref selected, value); }
}
