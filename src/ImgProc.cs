/*
 * Hands out one shared raw image processing object. The first call creates it under a lock, and
 * every later call returns that same instance, cast to IRawImageProcessing.
 */
using Rendario.ImageProcessing.RawImageImplementation;
using Rendario.ImageProcessing.Interface.Raw;


namespace Rendario.ImageProcessing
{
    public static class ImgProc
    {
        public static IRawImageProcessing GetIRawImageProcessing()
        {
            return GetRawImageInstance() as IRawImageProcessing;
        }

        private static object GetRawImageInstance()
        {
            // The null check and the creation both happen inside the lock, so two threads calling
            // at once cannot each create an instance.
            lock (imageProcessingImplInstanceLock)
            {
                if (rawImageImplInstance == null)
                    CreateRawImageImpl();
            }
            return rawImageImplInstance;
        }

        private static void CreateRawImageImpl()
        {
            rawImageImplInstance = new RawImageImplementation.RawImageImplementation();
        }


        private static object rawImageImplInstance;
        private static readonly object imageProcessingImplInstanceLock = new object();
    }
}
