/*
 * Turns a managed memento into a COM memento. Items are copied one by one into a COM collection.
 * Each section item becomes its own nested collection, filled by the same walk. The finished root
 * collection is passed to a factory that builds the memento.
 */
using Rendario.Imaging.gen;

namespace Rendario.ImageProcessing.RawImageImplementation
{
    class MementoConversions : Rendario.ImageProcessing.Interface.Raw.IMementoConversions
    {
        public Rendario.Imaging.gen.IMemento GetComMemento(Rendario.Imaging.Memento m)
        {
            MementoItemCollection rootColl = new MementoItemCollectionClass();

            foreach (var i in m.Items.Values)
            {
                if (i.Unit == Imaging.MementoItemUnit.Section)
                {
                    MementoItemCollection secColl = new MementoItemCollectionClass();
                    // A fresh collection for each section keeps sibling sections apart, and the
                    // recursion mirrors the source nesting to any depth.
                    rootColl.AddSection(i.Name, CreateMementoCollectionForCom(secColl, (Imaging.MementoItemSection)i.Value));
                }
                else
                {
                    // The unit is cast by numeric value, so the two unit enums must keep matching
                    // values.
                    enMementoItemUnit unit = (enMementoItemUnit)i.Unit;
                    rootColl.AddItem(i.Name, unit, i.Value);
                }
            }

            MementoFactoryClass mf = new MementoFactoryClass();
            return mf.CreateMemento(rootColl);
        }

        private Rendario.Imaging.gen.MementoItemCollection CreateMementoCollectionForCom(Rendario.Imaging.gen.MementoItemCollection coll, Imaging.MementoItemSection mementoItems)
        {
            foreach (var i in mementoItems.Values)
            {
                if (i.Unit == Imaging.MementoItemUnit.Section)
                {
                    MementoItemCollection secColl = new MementoItemCollectionClass();
                    coll.AddSection(i.Name, CreateMementoCollectionForCom(secColl, (Imaging.MementoItemSection)i.Value));
                }
                else
                {
                    enMementoItemUnit unit = (enMementoItemUnit)i.Unit;
                    coll.AddItem(i.Name, unit, i.Value);
                }
            }
            // Returns the collection it was given, now filled, so the caller can add it as a
            // section.
            return coll;
        }
    }
}
