namespace GeoLaplace
{
    /**
     * Context based binary statistics
     */
    class ContextBinaryStats : IBinaryStats
    {
        private QuantizedStats[] stats;
        private int context;
        private int mask;

        /// <summary>
        /// Keeps one adaptive model per history of the last order bits, so 2^order models; order 3
        /// gives 8 models and mask 7.
        /// </summary>
        public ContextBinaryStats(int order)
        {
            // 2^order number of stats
            int tmpHalf = 1 << order;


            this.mask = tmpHalf - 1;
            stats = new QuantizedStats[tmpHalf];
            for (int i = 0; i < tmpHalf; i++)
            {
                stats[i] = new QuantizedStats();
            }
        }

        #region IBinaryStats Members

        public uint P0
        {
            get
            {
                return this.stats[context].P0;
            }
        }

        public uint P1
        {
            get
            {
                return this.stats[context].P1;
            }
        }

        public void UpdateBit(bool val)
        {
            // The model for the current history learns the bit first; the history then shifts
            // left, takes the new bit in the low position and drops bits above order.
            stats[context].UpdateBit(val);
            context *= 2;

            if (val)
                context++;

            context &= mask;
        }

        public void UpdateValue(int val)
        {
        }

        #endregion


    }


    class BinaryStats : IBinaryStats
    {

        /// <summary>
        /// Both counts start at one, so neither symbol ever has zero probability before any bit is
        /// seen.
        /// </summary>
        private uint p0 = 1;
        private uint p1 = 1;



        #region IBinaryStats Members

        public uint P0
        {
            get
            {
                return this.p0;
            }

            set
            {
                this.p0 = value;
            }
        }

        public uint P1
        {
            get
            {
                return this.p1;
            }

            set
            {
                this.p1 = value;
            }
        }

        public void UpdateBit(bool val)
        {
            if (val)
                p1++;
            else
                p0++;
        }

        public void UpdateValue(int val)
        {

        }


        /// <summary>
        /// Targets below p0 map to a zero bit and the rest to one, so the interval is split as [0,
        /// p0) for zero.
        /// </summary>
        public bool getBit(int target)
        {
            if (target < p0)
                return false;
            else
                return true;
        }

        #endregion
    }
}
