// Stand-in for the imaging core's complex pixel type (Rendario.Imaging.Math.ComplexFloat): the
// 64-bit pixel of Complex images, float real part then float imaginary part.
namespace Rendario.Imaging.Math
{
    public struct ComplexFloat
    {
        public float Real;
        public float Imaginary;

        public ComplexFloat(float real, float imaginary)
        {
            Real = real;
            Imaginary = imaginary;
        }
    }
}
