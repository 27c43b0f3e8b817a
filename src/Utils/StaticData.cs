/*
 * Holds one process-wide image byte array in a mutable static field.
 */
namespace EdgeDetection.Utils
{
    public class StaticData
    {
        public static byte[] BImage;
    }
}
