// Stand-in for the imaging core's COM memento interop types (Rendario.Imaging.gen), which no registry
// serves: collections that keep their entries in order, and a factory whose memento holds one.
using System.Collections.Generic;

namespace Rendario.Imaging.gen
{
    /// <summary>The same members and values as Rendario.Imaging.MementoItemUnit.</summary>
    public enum enMementoItemUnit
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

    /// <summary>One entry; a section's Value is its MementoItemCollection.</summary>
    public class MementoItemEntry
    {
        public string Name { get; set; }
        public enMementoItemUnit Unit { get; set; }
        public object Value { get; set; }
    }

    public interface MementoItemCollection
    {
        void AddItem(string name, enMementoItemUnit unit, object value);
        void AddSection(string name, MementoItemCollection section);
        int Count { get; }
        MementoItemEntry this[int index] { get; }
    }

    public class MementoItemCollectionClass : MementoItemCollection
    {
        private readonly List<MementoItemEntry> entries = new List<MementoItemEntry>();

        public void AddItem(string name, enMementoItemUnit unit, object value)
        {
            entries.Add(new MementoItemEntry { Name = name, Unit = unit, Value = value });
        }

        public void AddSection(string name, MementoItemCollection section)
        {
            entries.Add(new MementoItemEntry { Name = name, Unit = enMementoItemUnit.Section, Value = section });
        }

        public int Count => entries.Count;

        public MementoItemEntry this[int index] => entries[index];
    }

    public interface IMemento
    {
        MementoItemCollection Items { get; }
    }

    public class MementoFactoryClass
    {
        private class ComMemento : IMemento
        {
            public MementoItemCollection Items { get; set; }
        }

        public IMemento CreateMemento(MementoItemCollection items) => new ComMemento { Items = items };
    }
}
