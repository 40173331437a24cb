// Stand-in for the Ixrovik host's layout model (Ixrovik.Content.Layout.Model) and its layout extension point
// (Ixrovik.Extensions.Layout). The content store stand-in keeps compositions, not device layouts, so it
// registers no ILayoutExtension.
using Ixrovik.Content.Contracts;
using Ixrovik.Content.Layout.Model;

namespace Ixrovik.Content.Layout.Model
{
    public enum LayoutKind
    {
        Shared,
        Device
    }

    public sealed class RenderingDataSource
    {
        public Guid? ItemId { get; set; }
        public string Raw { get; set; }
    }

    public sealed class RenderingLayout
    {
        public RenderingDataSource DataSource { get; set; }
    }

    public sealed class DeviceLayout
    {
        public Guid Id { get; set; }
        public IReadOnlyList<RenderingLayout> Renderings { get; set; } = Array.Empty<RenderingLayout>();
    }

    public sealed class ItemLayout
    {
        public bool HasDefinition => Devices.Count > 0;
        public IReadOnlyList<DeviceLayout> Devices { get; set; } = Array.Empty<DeviceLayout>();
        public DeviceLayout GetDevice(Guid id) => Devices.FirstOrDefault(device => device.Id == id);
    }

    public sealed class ComponentContent
    {
        public string StoreId { get; set; }
        public Guid ItemId { get; set; }
    }

    public sealed class PlacedComponent
    {
        public ComponentContent DataSource { get; set; }
    }

    public sealed class CompositionSlot
    {
        public string Key { get; set; }
        public string DisplayName { get; set; }
        public bool? IsShared { get; set; }
        public IReadOnlyList<PlacedComponent> Components { get; set; } = Array.Empty<PlacedComponent>();
    }

    /// <summary>The components a page places, slot by slot.</summary>
    public sealed class CompositionView
    {
        public ContentRef Reference { get; set; }
        public IReadOnlyList<CompositionSlot> Slots { get; set; } = Array.Empty<CompositionSlot>();
        public IEnumerable<PlacedComponent> Placements => Slots.SelectMany(slot => slot.Components);
        public CompositionSlot Slot(string key) => Slots.FirstOrDefault(slot => slot.Key == key);
    }
}

namespace Ixrovik.Extensions.Layout
{
    public interface ILayoutExtension
    {
        ItemLayout LayoutOf(ContentRef item, LayoutKind kind);
        Guid? DefaultDeviceId();
        void InitializeLayout(ContentRef target, ItemLayout layout);
    }
}
