/*
 * Maps doubles to integer codes and back, and can write and read its own state through a stream.
 */
using System.IO;

namespace GeoLaplace
{
    public interface IQuantizer
    {
        void Serialize(Stream s);
        void Deserialize(Stream s);

        int Quantize(double v);
        double Restore(int q);
    }

}
