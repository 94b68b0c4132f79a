using System;

namespace Rendario.ImageProcessing.Interface.Raw.Enums
{
    /// <summary>
    /// Defines the encoding of RawImage
    /// </summary>
    public enum RawImageEncoding
    {
        Unsigned,               // single valued integer (intensity)
        Signed,                 // single valued integer, signed (intensity)
        Float,                  // single valued float, single precission, unsigned (intensity)
        RGB,                    // 3 channels = red, green & blue 4 channel packing pad
        RGBA,                   // 4 channels = red, green, blue & alhpa (RGB with alpha)
        BGR,                    // 3 channels = blue, green & red 4 channel packing pad (BGR with 4. channel)
        YUV,                    // 3 channels = Y (luminance), U (chrominance) & V (chrominance) 4 channel packing pad (uses 420 subsampling for chrominance channels)
        HSV,                    // 3 channels = Hue, Saturation & Value 4 channel packing pad
        Data,                   // like unsigned integers, but does not go through default color map
        /// <summary>
        /// Members are numbered by position. Reordering or inserting members changes every later
        /// value.
        /// </summary>
        [Obsolete] Complex_Int, // 2 channels = real part & imaginary part
        Complex_Float,          // 2 channels = real part & imaginary part
        Complex_Int_Half,       // 2 channels = half frame width, real part & imaginary part appended to right of image
        Complex_Float_Half,     // 2 channels = half frame width, real part & imaginary part appended to right of image
        /// <summary>
        /// This is an alias with the same value as Complex_Float_Half. BGRA therefore takes the
        /// next number after it.
        /// </summary>
        Complex_Float_Half_Even = Complex_Float_Half,
        BGRA,
        Float_Vector2D,
        Float_Vector3D,
        Float_Vector4D,
        Complex_Float_Half_Odd
    }
}
