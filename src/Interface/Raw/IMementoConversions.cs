using Rendario.Imaging;
using Rendario.Imaging.gen;

namespace Rendario.ImageProcessing.Interface.Raw
{
    /// <summary>
    /// Interface for conversion between RIPL native and COM-based memento structures.
    /// </summary>
    public interface IMementoConversions
    {
        /// <summary>
        /// Converts a native memento into the COM-based form.
        /// </summary>
        IMemento GetComMemento(Memento memento);
    }
}
