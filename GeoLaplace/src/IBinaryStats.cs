/*
 * Exposes two unsigned counts, P0 and P1, fed through UpdateBit or UpdateValue.
 */
namespace GeoLaplace
{
	interface IBinaryStats
	{
        uint P0
        {
            get;
        }

        uint P1
        {
            get;
        }

        void UpdateBit(bool val);

        void UpdateValue(int val);
    }
}
