/*
 * Entry point passing command-line arguments unchanged to GeoLaplace's Decode.
 */
using GeoLaplace;

namespace DormeDex {
    class Program {
        static void Main(string[] args) {
            // Qualified name, since bare Program would bind to this class.
            GeoLaplace.Program.Decode(args);
        }
    }
}
