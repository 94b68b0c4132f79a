// Stand-in for the common image and metadata types (Rendario.Common.Imaging.Interfaces,
// Rendario.Common.Metadata), which no registry serves: the members that FiducialFinder and
// ImageMetrics read, and plain classes with which a caller builds an image with its metadata.
using Rendario.Common.Metadata;
using Rendario.Common.Metadata.Interfaces;
using Rendario.Common.Quantities;
using Rendario.Imaging;

namespace Rendario.Common.Metadata
{
    public enum BeamType { Electron, Ion }

    public class BinaryResult
    {
        public Point<Length>? PixelSize { get; set; }
    }

    public struct StageTilt
    {
        public StageTilt(Angle alpha) { Alpha = alpha; }

        public Angle Alpha { get; }
    }

    public class StagePosition
    {
        public StageTilt? Tilt { get; set; }
    }

    public class StageSettings
    {
        public StagePosition StagePosition { get; set; } = new StagePosition();
    }

    public class Acquisition : IAcquisition
    {
        public BeamType? BeamType { get; set; }
    }

    public class Instrument : IInstrument
    {
        public string InstrumentClass { get; set; }
    }

    public class ImageMetadata
    {
        public BinaryResult BinaryResult { get; set; } = new BinaryResult();
        public StageSettings StageSettings { get; set; } = new StageSettings();
        public IAcquisition Acquisition { get; set; } = new Acquisition();
        public IInstrument Instrument { get; set; } = new Instrument();
    }
}

namespace Rendario.Common.Metadata.Interfaces
{
    public interface IAcquisition
    {
        BeamType? BeamType { get; }
    }

    public interface IInstrument
    {
        string InstrumentClass { get; }
    }
}

namespace Rendario.Common.Imaging.Interfaces
{
    public interface IMicroscopeImageQuantified
    {
        RawImage Image { get; }
        ImageMetadata Metadata { get; }
    }
}

namespace Rendario.Common.Imaging
{
    public class MicroscopeImageQuantified : Interfaces.IMicroscopeImageQuantified
    {
        public MicroscopeImageQuantified(RawImage image, ImageMetadata metadata)
        {
            Image = image;
            Metadata = metadata;
        }

        public RawImage Image { get; }
        public ImageMetadata Metadata { get; }
    }
}
