/*
 * Single entry point that groups the raw image services: calibrations, contrast, conversions,
 * alignment, geometry, metrics, motion and shape detection, transforms, filters, statistics and
 * fiducial finding. Each is a get-only property, so the implementation chooses which instance it
 * hands out.
 */
using Rendario.Common.Imaging.Interfaces;

namespace Rendario.ImageProcessing.Interface.Raw
{
    public interface IRawImageProcessing
    {
        ICalibrations Calibrations { get; }
        IContrastBrightness ContrastBrightness { get; }
        IConversions Conversions { get; }
        IFeatureAlignment FeatureAlignment { get; }
        IGeometric Geometric { get; }
        IMementoConversions MementoConversions { get; }
        IImageMetrics ImageMetrics { get; }
        IMotionDetection MotionDetection { get; }
        ISampleOnProbeDetection SampleOnProbeDetection { get; }
        IShapeDetector ShapeDetector { get; }
        IRawImageTransform RawImageTransform { get; }
        IFilters Filters { get; }
        IStatistics Statistics { get; }
        IFiducialFinder FiducialFinder { get; }
    }
}
