using Rendario.ImageProcessing;
using Rendario.ImageProcessing.Interface.Raw;
using Rendario.Imaging;
using Xunit;

namespace Rendario.ImageProcessing.Tests
{
    public class ImageShiftMeasurementTests
    {
        [Fact]
        public void MeasuresTheShiftOfAMovedCopy()
        {
            using (RawImage template = Synthetic.Texture(128, 128, 0, 0))
            using (RawImage moved = Synthetic.Texture(128, 128, 3, -2))
            {
                IImageShiftMeasurement measurer = ImgProc.GetIRawImageProcessing().FeatureAlignment.GetImageShiftMeasurer();
                System.Windows.Point shift = measurer.MeasureImageAlignment(moved, template);
                Assert.Equal(-3, shift.X, 0.2);
                Assert.Equal(2, shift.Y, 0.2);
            }
        }
    }
}
