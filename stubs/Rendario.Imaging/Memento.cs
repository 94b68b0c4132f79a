// Stand-in for the imaging core's native memento (Rendario.Imaging.Memento), which no registry
// serves: named items with a unit and a value; a section's value is a nested MementoItemSection.
using System.Collections.Generic;

namespace Rendario.Imaging
{
    public enum MementoItemUnit
    {
        None = 0,
        Section = 1,
        Meter = 2,
        Second = 3,
        Radian = 4,
        Volt = 5,
        Ampere = 6,
        Pixel = 7
    }

    public class MementoItem
    {
        public MementoItem(string name, MementoItemUnit unit, object value)
        {
            Name = name;
            Unit = unit;
            Value = value;
        }

        public string Name { get; }
        public MementoItemUnit Unit { get; }
        public object Value { get; }
    }

    /// <summary>The items of a memento or section by name.</summary>
    public class MementoItemSection : Dictionary<string, MementoItem>
    {
        public void Add(MementoItem item) => Add(item.Name, item);
    }

    public class Memento
    {
        public MementoItemSection Items { get; } = new MementoItemSection();
    }
}
