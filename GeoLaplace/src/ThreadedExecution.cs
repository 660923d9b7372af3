using System.Threading.Tasks;

namespace GeoLaplace
{
    /// <summary>
    /// Runs one body over every item of an array on the machine's cores; the results keep the
    /// input order.
    /// </summary>
    public class ThreadedExecution<TIn, TOut>
    {
        public delegate TOut ExecBody(TIn data, params object[] parameters);

        private TIn[] data;
        private ExecBody body;

        public ThreadedExecution(TIn[] data, ExecBody body)
        {
            this.data = data;
            this.body = body;
        }

        public TOut[] Execute()
        {
            TOut[] results = new TOut[data.Length];
            Parallel.For(0, data.Length, i => results[i] = body(data[i]));
            return results;
        }
    }
}
