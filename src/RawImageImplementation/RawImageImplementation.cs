/*
 * Gives access to each raw-image processing area. Every property getter builds a new instance on
 * each access, so nothing is shared between two reads of the same property.
 */
using Rendario.ImageProcessing.Interface.Raw;

namespace Rendario.ImageProcessing.RawImageImplementation
{
    public class RawImageImplementation : Rendario.ImageProcessing.Interface.Raw.IRawImageProcessing
    {
        public IContrastBrightness ContrastBrightness => new ContrastBrightness();
        public IConversions Conversions => new Conversions();
        public IFeatureAlignment FeatureAlignment => new FeatureAlignment();
        public IMementoConversions MementoConversions => new MementoConversions();
        public ICalibrations Calibrations => new Calibrations();
        public IGeometric Geometric => new Geometric();
        public IImageMetrics ImageMetrics => new ImageMetrics();
        public IMotionDetection MotionDetection => new MotionDetection();
        public ISampleOnProbeDetection SampleOnProbeDetection => new SampleOnProbeDetection();
        public IRawImageTransform RawImageTransform => new RawImageTransform();
        public IFilters Filters => new Filters();
        public IStatistics Statistics => new Statistics();
        /// <summary>
        /// State lives on the returned object, so read ShapeDetector's debug bitmaps from the
        /// instance that ran Run. A second access returns a new detector whose bitmaps are still
        /// null.
        /// </summary>
        public IShapeDetector ShapeDetector => new ShapeDetector();
        public IFiducialFinder FiducialFinder => new FiducialFinder();
    }
}
