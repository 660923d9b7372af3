namespace GeoLaplace
{
    /// <summary>
    /// An int kept by reference in the Edgebreaker lists.
    /// </summary>
    public class Integer
    {
        private int value;

        public Integer(int value)
        {
            this.value = value;
        }

        public static implicit operator Integer(int value)
        {
            return new Integer(value);
        }

        public static explicit operator int(Integer i)
        {
            return i.value;
        }
    }
}
