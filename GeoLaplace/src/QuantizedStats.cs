namespace GeoLaplace
{
    /// <summary>
    /// Adaptive counts for one binary event. Both counts start at half an increment, every update
    /// adds a full increment, and once the total passes the limit both are halved, so the model
    /// keeps adapting and P0 + P1 never exceeds Limit + Increment.
    /// </summary>
    class QuantizedStats : IBinaryStats
    {
        private const uint Increment = 32;
        private const uint Limit = 1 << 13;

        private uint p0 = Increment / 2;
        private uint p1 = Increment / 2;

        #region IBinaryStats Members

        public uint P0
        {
            get
            {
                return this.p0;
            }
        }

        public uint P1
        {
            get
            {
                return this.p1;
            }
        }

        public void UpdateBit(bool val)
        {
            if (val)
                p1 += Increment;
            else
                p0 += Increment;

            // Halving rounds up, so a count never drops to zero.
            if (p0 + p1 > Limit)
            {
                p0 = (p0 + 1) / 2;
                p1 = (p1 + 1) / 2;
            }
        }

        public void UpdateValue(int val)
        {
        }

        #endregion
    }
}
